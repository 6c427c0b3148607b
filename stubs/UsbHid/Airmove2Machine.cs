// Stand-in for an Airmove 2 machine (a device that cannot be had here) in its PIC32 bootloader, at the other end of
// the UsbHidDevice stand-in. It keeps a flash image and answers the bootloader commands of the Firmware Loader:
// 0x6F read value, 0x02 bootloader version, 0x11 erase, 0x12 program, 0x13 verify (CRC), 0x20 start (no answer).
using System;
using System.Collections.Generic;
using _11090306;

namespace UsbHid
{
    public static class Airmove2Machine
    {
        #region Class variable
        public const int VENDOR_ID = 0x2D4E;
        public const int PRODUCT_ID = 0x0101;

        private const byte SOH = 0x01;
        private const byte EOT = 0x04;
        private const byte DLE = 0x10;
        private const byte HID_REPORT_ID = 0x00;

        public static bool PluggedIn = true;
        public static uint FirmwareVersion = 1106247680;
        public static uint BootloaderVersion = 0x0102;

        public static readonly Dictionary<uint, byte> Flash = new Dictionary<uint, byte>();   //programmed bytes; absent is erased (0xFF)
        private static uint BaseAddress = 0;    //set by the last extended linear address record
        #endregion

        public static byte[] Answer(byte[] message)
        {
            List<byte> Rx = Unstuff(message);
            if (Rx == null || Rx.Count < 3 || PIC32_Message.CalculateCrc(Rx, Rx.Count - 2) != BitConverter.ToUInt16(Rx.ToArray(), Rx.Count - 2))
                return null;    //bad frame: no answer

            byte[] Data = Rx.GetRange(1, Rx.Count - 3).ToArray();
            switch (Rx[0])
            {
                case 0x6F:  //read value
                    return Reply(0xEF, new byte[] { Data[0], Data[1], Data[2] }, BitConverter.GetBytes(FirmwareVersion));
                case 0x02:  //bootloader version
                    return Reply(0x82, BitConverter.GetBytes(BootloaderVersion));
                case 0x11:  //erase
                    Flash.Clear();
                    return Reply(0x91);
                case 0x12:  //program
                    Program(Data);
                    return Reply(0x92);
                case 0x13:  //verify
                    {
                        uint StartAddress = BitConverter.ToUInt32(Data, 0);
                        uint EndAddress = BitConverter.ToUInt32(Data, 4);
                        List<byte> Image = new List<byte>();
                        for (uint Address = StartAddress; Address < EndAddress; Address++)
                            Image.Add(Flash.ContainsKey(Address) ? Flash[Address] : (byte)0xFF);
                        return Reply(0x93, BitConverter.GetBytes(PIC32_Message.CalculateCrc(Image, Image.Count)));
                    }
                default:    //0x20 starts the application: no answer
                    return null;
            }
        }   //Answer()

        private static List<byte> Unstuff(byte[] message)
        {
            List<byte> Rx = new List<byte>();
            int I = Array.IndexOf(message, SOH) + 1;
            if (I == 0)
                return null;
            for (; I < message.Length; I++)
            {
                if (message[I] == EOT)
                    return Rx;
                if (message[I] == DLE && ++I == message.Length)
                    return null;
                Rx.Add(message[I]);
            }
            return null;    //no end of frame
        }   //Unstuff()

        private static void Program(byte[] records)
        {
            for (int I = 0; I + 4 <= records.Length; I += 5 + records[I])
            {
                int Address = (records[I + 1] << 8) | records[I + 2];
                if (records[I + 3] == 0x04)     //extended linear address
                    BaseAddress = (uint)((records[I + 4] << 24) | (records[I + 5] << 16));
                else if (records[I + 3] == 0x00)    //data
                    for (int N = 0; N < records[I]; N++)
                        Flash[BaseAddress + (uint)(Address + N)] = records[I + 4 + N];
            }
        }   //Program()

        private static byte[] Reply(byte command, params byte[][] parts)
        {
            List<byte> Data = new List<byte>();
            foreach (byte[] Part in parts)
                Data.AddRange(Part);
            List<byte> Frame = new List<byte> { HID_REPORT_ID };
            Frame.AddRange(new PIC32_Message(command, Data.ToArray(), Data.Count).MessageData);
            return Frame.ToArray();
        }   //Reply()
    }
}
