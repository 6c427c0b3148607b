// Stand-in for UsbHidDevice of the UsbHid library (a Windows-only hid.dll/SetupAPI wrapper that no registry serves
// and that cannot run here). It reaches no USB device: its other end is the stand-in machine in Airmove2Machine.cs.
// Connect events and answers are posted to the SynchronizationContext that created the device, after the call
// returns, as the library's USB reader hands them over.
using System;
using System.Threading;
using UsbHid.USB.Classes.Messaging;

namespace UsbHid
{
    public class UsbHidDevice : IDisposable
    {
        private readonly int VendorId;
        private readonly int ProductId;
        private readonly SynchronizationContext Context;
        private bool Connected = false;

        public event Action OnConnected;
        public event Action OnDisConnected;
        public event Action<byte[]> DataReceived;

        public UsbHidDevice(int vendorId, int productId)
        {
            VendorId = vendorId;
            ProductId = productId;
            Context = SynchronizationContext.Current ?? new SynchronizationContext();
        }   //UsbHidDevice()

        public void Connect()
        {
            if (Connected || !Airmove2Machine.PluggedIn || VendorId != Airmove2Machine.VENDOR_ID || ProductId != Airmove2Machine.PRODUCT_ID)
                return;
            Connected = true;
            Context.Post(State => OnConnected?.Invoke(), null);
        }   //Connect()

        public void Disconnect()
        {
            if (!Connected)
                return;
            Connected = false;
            Context.Post(State => OnDisConnected?.Invoke(), null);
        }   //Disconnect()

        public void Dispose()
        {
            Disconnect();
        }   //Dispose()

        public void SendMessage(IMesage message)
        {
            if (!Connected)
                return;
            byte[] Answer = Airmove2Machine.Answer(message.MessageData);
            if (Answer != null)
                Context.Post(State => DataReceived?.Invoke(Answer), null);
        }   //SendMessage()
    }
}
