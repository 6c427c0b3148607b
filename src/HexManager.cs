/*
 * Reads an Intel HEX firmware image embedded as a resource, keeps its record lines, and hands them
 * out one at a time into a caller's transmit buffer. It also rebuilds the flat memory image from
 * the same records to get the address range and CRC used for verification. LoadHexFile must be
 * called first, since it refills the record list and resets the cursor that GetNextHexRecord
 * advances and VerifyFlash reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace _11090306
{
    public class HexManager
    {
        #region Class variable
        private const string HEXFILE_EXTENSION = ".hex";    //the one firmware image embedded in the loader
        private const byte DATA_RECORD = 0x00;
        private const byte EXTENDED_LINEAR_ADDRESS_RECORD = 0x04;
        private const byte ERASED_FLASH = 0xFF;

        private List<string> HexRecords = new List<string>();
        private int RecordPosition = 0;
        #endregion

        public void LoadHexFile()
        {
            Assembly Loader = Assembly.GetExecutingAssembly();
            // First throws InvalidOperationException if no resource name ends with the extension.
            string ResourceName = Loader.GetManifestResourceNames().First(Name => Name.EndsWith(HEXFILE_EXTENSION));
            string Line;

            HexRecords.Clear();
            using (StreamReader Reader = new StreamReader(Loader.GetManifestResourceStream(ResourceName)))
            {
                while ((Line = Reader.ReadLine()) != null)
                {
                    // Only lines beginning with a colon count as records, so blank or other lines
                    // are dropped.
                    if (Line.StartsWith(":"))
                        HexRecords.Add(Line.Trim());
                }
            }
            RecordPosition = 0;
        }   //LoadHexFile()

        /// <summary>
        /// Returns the number of bytes copied, and 0 both when no records remain and when the
        /// record would overrun bufferLength. In the second case the cursor does not move, so the
        /// same record is offered again. Example: a record with 16 data bytes is 21 bytes long, so
        /// at position 50 with bufferLength 64 it returns 0.
        /// </summary>
        public int GetNextHexRecord(ref byte[] buffer, int position, uint bufferLength)
        {
            byte[] Record;

            if (RecordPosition >= HexRecords.Count)
                return 0;   //no more records

            Record = ToBytes(HexRecords[RecordPosition]);
            if (position + Record.Length > bufferLength)
                return 0;   //does not fit: next message takes it

            Record.CopyTo(buffer, position);
            RecordPosition++;
            return Record.Length;
        }   //GetNextHexRecord()

        /// <summary>
        /// Sets startAddress to the lowest data address and endAddress to one past the highest.
        /// Gaps in between count as 0xFF bytes in the CRC.
        /// </summary>
        public void VerifyFlash(ref uint startAddress, ref uint endAddress, ref ushort crc)
        {
            Dictionary<uint, byte> Image = new Dictionary<uint, byte>();
            List<byte> Flash = new List<byte>();
            uint BaseAddress = 0;
            uint Address;

            foreach (string Line in HexRecords)
            {
                byte[] Record = ToBytes(Line);
                switch (Record[3])
                {
                    case EXTENDED_LINEAR_ADDRESS_RECORD:
                        // Sets the upper 16 address bits for the data records that follow, e.g.
                        // bytes 0x12 0x34 give base 0x12340000.
                        BaseAddress = (uint)((Record[4] << 24) | (Record[5] << 16));
                        break;
                    case DATA_RECORD:
                        Address = BaseAddress + (uint)((Record[1] << 8) | Record[2]);
                        // Record[0] is the data byte count; a later record for the same address
                        // overwrites the earlier byte.
                        for (int I = 0; I < Record[0]; I++)
                            Image[Address + (uint)I] = Record[4 + I];
                        break;
                }
            }   //foreach Line

            // Min and Max throw if the records held no data bytes.
            startAddress = Image.Keys.Min();
            endAddress = Image.Keys.Max() + 1;
            for (Address = startAddress; Address < endAddress; Address++)
                Flash.Add(Image.TryGetValue(Address, out byte Value) ? Value : ERASED_FLASH);
            crc = PIC32_Message.CalculateCrc(Flash, Flash.Count);
        }   //VerifyFlash()

        private static byte[] ToBytes(string record)
        {   //ASCII hex record ":LLAAAATT..CC" to its bytes
            // The leading colon is skipped and each pair of hex digits becomes one byte, so a
            // 43-character line gives 21 bytes.
            byte[] Bytes = new byte[(record.Length - 1) / 2];
            for (int I = 0; I < Bytes.Length; I++)
                Bytes[I] = Convert.ToByte(record.Substring(1 + 2 * I, 2), 16);
            return Bytes;
        }   //ToBytes()
    }
}
