// Stand-in for UsbHidDevice of the UsbHid library (a Windows-only hid.dll/SetupAPI wrapper that no registry serves
// and that cannot run here). It reaches no USB device: its other end is the stand-in machine in Airmove2Machine.cs.
// Connect events and answers are raised on the device's own receive thread, after the call returns, as the
// library's USB reader raises them. None is raised once the device is disposed.
using System;
using System.Collections.Concurrent;
using System.Threading;
using UsbHid.USB.Classes.Messaging;

namespace UsbHid
{
    public class UsbHidDevice : IDisposable
    {
        private readonly int VendorId;
        private readonly int ProductId;
        private readonly BlockingCollection<Action> Received = new BlockingCollection<Action>();
        private bool Connected = false;
        private volatile bool Disposed = false;

        public event Action OnConnected;
        public event Action OnDisConnected;
        public event Action<byte[]> DataReceived;

        public UsbHidDevice(int vendorId, int productId)
        {
            VendorId = vendorId;
            ProductId = productId;
            new Thread(Receive) { IsBackground = true, Name = "UsbHid receive" }.Start();
        }   //UsbHidDevice()

        private void Receive()
        {
            foreach (Action Raise in Received.GetConsumingEnumerable())
                if (!Disposed)
                    Raise();
        }   //Receive()

        public void Connect()
        {
            if (Connected || !Airmove2Machine.PluggedIn || VendorId != Airmove2Machine.VENDOR_ID || ProductId != Airmove2Machine.PRODUCT_ID)
                return;
            Connected = true;
            Received.Add(() => OnConnected?.Invoke());
        }   //Connect()

        public void Disconnect()
        {
            if (!Connected)
                return;
            Connected = false;
            Received.Add(() => OnDisConnected?.Invoke());
        }   //Disconnect()

        public void Dispose()
        {
            Connected = false;
            Disposed = true;
            Received.CompleteAdding();
        }   //Dispose()

        public void SendMessage(IMesage message)
        {
            if (!Connected)
                return;
            byte[] Answer = Airmove2Machine.Answer(message.MessageData);
            if (Answer != null)
                Received.Add(() => DataReceived?.Invoke(Answer));
        }   //SendMessage()
    }
}
