// Stand-in for the message interface of the UsbHid library (a Windows-only hid.dll/SetupAPI wrapper that no
// registry serves and that cannot run here). Only the member that the UsbHidDevice stand-in reads is here.
namespace UsbHid.USB.Classes.Messaging
{
    public interface IMesage
    {
        byte[] MessageData { get; }
    }
}
