/*
 * Checks the protocol pieces without the form: PIC32_Message framing and CRC, and HexManager's
 * record-by-record reading and its verify range and CRC.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace _11090306.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void MessageIsFramedWithCrcAndEscapes()
        {
            // Length 2 frames only 0x04 and 0x55. 0x04 equals EOT, so DLE 0x10 precedes it, and
            // the CRC 0xDCA7 follows low byte first.
            PIC32_Message Message = new PIC32_Message(0x13, new byte[] { 0x04, 0x55, 0x99 }, 2);
            Assert.Equal(new byte[] { 0x01, 0x13, 0x10, 0x04, 0x55, 0xA7, 0xDC, 0x04 }, Message.MessageData);
        }

        [Fact]
        public void CrcIsXmodemAndIgnoresLeadingZero()
        {
            List<byte> Check = Encoding.ASCII.GetBytes("123456789").ToList();
            // 0x31C3 is the CRC-16/XMODEM check value of these digits. With a zero start value, a
            // leading 0x00 leaves the register at zero.
            Assert.Equal(0x31C3, PIC32_Message.CalculateCrc(Check, Check.Count));
            Check.Insert(0, 0x00);
            Assert.Equal(0x31C3, PIC32_Message.CalculateCrc(Check, Check.Count));
        }

        [Fact]
        public void HexRecordsAreReadInOrderAndOneThatDoesNotFitWaits()
        {
            HexManager Hex = new HexManager();
            byte[] Buffer = new byte[100];
            Hex.LoadHexFile();

            // This is the extended linear address record as 7 binary bytes. Its checksum 0xDD is
            // 0x100 minus 0x02+0x04+0x1D.
            Assert.Equal(7, Hex.GetNextHexRecord(ref Buffer, 3, 100));
            Assert.Equal(new byte[] { 0x02, 0x00, 0x00, 0x04, 0x1D, 0x00, 0xDD }, Buffer.Skip(3).Take(7));
            // The 16-byte data record needs 21 bytes, so from offset 10 it fits only with limit
            // 31. At 30 nothing is written and the record waits.
            Assert.Equal(0, Hex.GetNextHexRecord(ref Buffer, 10, 30));
            Assert.Equal(21, Hex.GetNextHexRecord(ref Buffer, 10, 31));
            Assert.Equal(new byte[] { 0x10, 0x00, 0x00, 0x00, 0x00, 0x01 }, Buffer.Skip(10).Take(6));

            // Counting starts at 2 for the two records already read.
            int Records = 2;
            while (Hex.GetNextHexRecord(ref Buffer, 0, 100) > 0)
                Records++;
            Assert.Equal(42, Records);
            Assert.Equal(0x01, Buffer[3]);  //the last one is the end-of-file record

            Hex.LoadHexFile();
            Assert.Equal(7, Hex.GetNextHexRecord(ref Buffer, 0, 100));
        }

        [Fact]
        public void VerifyFlashCoversTheImageWithGapsErased()
        {
            HexManager Hex = new HexManager();
            byte[] Buffer = new byte[100];
            uint Start = 0, End = 0;
            ushort Crc = 0;
            Hex.LoadHexFile();
            Hex.GetNextHexRecord(ref Buffer, 0, 100);

            // End is one past the last image byte, 0x1D000400 + 0x80. The CRC counts the gap as
            // 0xFF, as the machine's verify does.
            Hex.VerifyFlash(ref Start, ref End, ref Crc);
            Assert.Equal(0x1D000000u, Start);
            Assert.Equal(0x1D000480u, End);
            Assert.Equal(0x2EF0, Crc);
        }
    }
}
