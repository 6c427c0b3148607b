/*
 * Builds a serial frame for a command: the command byte, its data, and a CRC-16 stored low byte
 * first. Control bytes are escaped, the whole is wrapped in SOH and EOT, and the result is exposed
 * through MessageData for the messaging interface.
 */
using System.Collections.Generic;
using UsbHid.USB.Classes.Messaging;

namespace _11090306
{
    public class PIC32_Message : IMesage
    {
        #region Class variable
        private const byte SOH = 0x01;
        private const byte EOT = 0x04;
        private const byte DLE = 0x10;
        private const ushort CRC_POLYNOMIAL = 0x1021;

        private readonly byte[] _MessageData;
        #endregion

        public PIC32_Message(byte command, byte[] data, int length)
        {
            List<byte> Frame = new List<byte>();
            List<byte> Tx = new List<byte>();
            ushort Crc;

            Frame.Add(command);
            // Only the first length bytes of data are sent.
            for (int I = 0; I < length; I++)
                Frame.Add(data[I]);
            Crc = CalculateCrc(Frame, Frame.Count);
            Frame.Add((byte)Crc);
            Frame.Add((byte)(Crc >> 8));

            Tx.Add(SOH);
            foreach (byte B in Frame)
            {
                // Any SOH, EOT or DLE value, including CRC bytes, gets a DLE prefix, so frame
                // bytes 0x10 0x05 go out as 01 10 10 05 … 04.
                if (B == SOH || B == EOT || B == DLE)
                    Tx.Add(DLE);    //escape control character
                Tx.Add(B);
            }   //foreach B
            Tx.Add(EOT);

            _MessageData = Tx.ToArray();
        }   //PIC32_Message()

        public byte[] MessageData { get { return _MessageData; } }

        /// <summary>
        /// Uses the 0x1021 polynomial, processes bits most significant first, starts from 0 and
        /// applies no final XOR, over the first length items.
        /// </summary>
        public static ushort CalculateCrc(List<byte> data, int length)
        {
            ushort Crc = 0;
            for (int I = 0; I < length; I++)
            {
                Crc ^= (ushort)(data[I] << 8);
                for (int Bit = 0; Bit < 8; Bit++)
                    Crc = ((Crc & 0x8000) != 0) ? (ushort)((Crc << 1) ^ CRC_POLYNOMIAL) : (ushort)(Crc << 1);
            }   //for I
            return Crc;
        }   //CalculateCrc()
    }
}
