/*
 * Checks each checksum class against the well-known check string "123456789". Every algorithm gets
 * the same ASCII bytes, and its getResult value is compared with a fixed expected number.
 */
using Dravonex.Checksums;
using Xunit;

namespace Dravonex.Tests
{
    public class ChecksumTests
    {
        [Fact]
        public void ModbusCrc16_OfStandardCheckString_Is4B37()
        {
            var crc = new ModbusCRC16(System.Text.Encoding.ASCII.GetBytes("123456789"));
            // The cast to int lets the result compare with an int literal, whatever width
            // getResult returns.
            Assert.Equal(0x4B37, (int)crc.getResult());
        }

        [Fact]
        public void OtherChecksums_OfStandardCheckString_GiveTheirCheckValues()
        {
            byte[] check = System.Text.Encoding.ASCII.GetBytes("123456789");
            Assert.Equal(0xA1, new DallasCRC8(check).getResult());
            Assert.Equal(0xC7, new DravonexCRC8(check).getResult());
            Assert.Equal(0x29B1, new Crc16_CCITT(check).getResult());
            Assert.Equal(0x906E, new Crc16_3309(check).getResult());
            Assert.Equal(0xDD, new CS1(check).getResult());
        }
    }
}
