/*
 * Checks framing for the Bin2, Bin, PKU and Ascii protocols byte for byte. It covers how queries
 * are built, how escape bytes are stuffed, and which replies CheckAnswer accepts by checksum,
 * transaction and address. It also covers encrypted Bin2 data, the mapping of device result codes
 * to exceptions, and the reading of meter dates. Expected frames are written as space-separated
 * hex and turned into bytes by Hex.
 */
using System.Linq;
using System.Text;
using Dravonex.Checksums;
using Dravonex.Protocols;
using SmartOnMeter;
using Xunit;

namespace Dravonex.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Expects single spaces between two-digit hex bytes; Convert.ToByte throws on anything
        /// else, which fails the test.
        /// </summary>
        static byte[] Hex(string s) { return s.Split(' ').Select(h => System.Convert.ToByte(h, 16)).ToArray(); }

        [Fact]
        public void Bin2_Frame_IsBuiltStuffedAndParsed()
        {
            Assert.Equal(Hex("1B 01 05 00 01 0A 00 00 21 B0 1B 00"), new Bin2 { DS = 5, Code = 0x0A, Transaction = 1 }.GetByteCommand());

            var reply = new Bin2();
            // The reply's fifth byte 41 is 0x40 | 1, the same form the reply-id test builds with
            // 0x40 | Transaction, so it is read as a reply to transaction 1.
            Assert.True(reply.LoadCommand(Hex("1B 01 00 05 41 00 04 00 56 31 2E 30 D6 DC 1B 00")));
            Assert.True(reply.IsReply);
            Assert.Equal(5, reply.SS);
            Assert.Equal(1, reply.Transaction);
            Assert.Equal("V1.0", Encoding.ASCII.GetString(reply.Data));

            byte[] escaped = new Bin2 { DS = 5, Code = 0x42, Data = Hex("1B 01 1B 53") }.GetByteCommand();
            // Data starts at offset 8, after the header seen in the first frame. Each 1B inside
            // the data goes out followed by 53, and LoadCommand undoes this.
            Assert.Equal(Hex("1B 53 01 1B 53 53"), escaped.Skip(8).Take(6).ToArray());
            var back = new Bin2();
            Assert.True(back.LoadCommand(escaped));
            Assert.Equal(Hex("1B 01 1B 53"), back.Data);
        }

        [Fact]
        public void Bin2_Reply_IsTakenOnlyWithGoodCrcSameTransactionAndAddress()
        {
            var query = new Bin2 { DS = 5, Code = 0x03 };
            // The expected reply id is taken from query.Transaction as it stands after
            // GetBytes4Send.
            query.GetBytes4Send();
            byte id = (byte)(0x40 | query.Transaction);
            byte[] good = Bin2Frame.Encode(0, 5, id, 0, new byte[] { 1, 2, 3, 4 });
            byte[] badCrc = (byte[])good.Clone();
            // Each encoded frame ends with 1B 00, so Length - 3 lands on the last checksum byte,
            // and flipping one bit there must fail the check.
            badCrc[badCrc.Length - 3] ^= 0x01;
            // Masking with 0x3F keeps the neighbouring transaction in six bits, clear of the 0x40
            // flag.
            byte[] otherTransaction = Bin2Frame.Encode(0, 5, (byte)(0x40 | ((query.Transaction + 1) & 0x3F)), 0, new byte[] { 1, 2, 3, 4 });
            byte[] otherMeter = Bin2Frame.Encode(0, 6, id, 0, new byte[] { 1, 2, 3, 4 });

            int start, len;
            IDravonexProtocol answer;
            Assert.False(query.CheckAnswer(badCrc, out start, out len, out answer));
            Assert.False(query.CheckAnswer(otherTransaction, out start, out len, out answer));
            Assert.False(query.CheckAnswer(otherMeter, out start, out len, out answer));
            // CheckAnswer scans past the frame from the wrong meter. start is where the good frame
            // begins and len is its length, so a caller can cut exactly that frame from the
            // buffer.
            Assert.True(query.CheckAnswer(otherMeter.Concat(good).ToArray(), out start, out len, out answer));
            Assert.Equal(otherMeter.Length, start);
            Assert.Equal(good.Length, len);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, answer.Data);
        }

        [Fact]
        public void Bin2_EncryptedData_IsReadBackFromEverySendAndAfterRefresh()
        {
            byte[] plain = Hex("01 02 03 04 05");
            // Data is a clone, so plain stays an untouched copy to compare against. Two sends
            // check that encryption works more than once, and Refresh must bring query.Data back
            // to plain.
            var query = new Bin2 { DS = 5, Code = 0x42, CryptoKey = "01010101", Encrypt = true, Data = (byte[])plain.Clone() };

            foreach (byte[] sent in new[] { query.GetBytes4Send(), query.GetBytes4Send() })
            {
                var received = new Bin2 { CryptoKey = "01010101" };
                Assert.True(received.LoadCommand(sent));
                Assert.True(received.Encrypt);
                Assert.Equal(plain, received.Data);
            }
            query.Refresh();
            Assert.Equal(plain, query.Data);
        }

        [Fact]
        public void Bin2_DeviceErrorCode_Throws()
        {
            // Success must not throw. Assert.Throws checks exact types, so InvalidCommand needs
            // its own subclass, while the other codes must throw the base Bin2Exception with the
            // numeric code in its message.
            Bin2ExceptionFactory.throwByResult((int)Result.Success);
            Assert.Throws<Bin2InvalidCommandException>(() => Bin2ExceptionFactory.throwByResult((int)Result.InvalidCommand));
            foreach (Result error in new[] { Result.InvalidMode, Result.DeviceIsBusy, Result.AccessLevelError })
                Assert.Equal("Ошибка выполнения команды, код " + (int)error,
                    Assert.Throws<Bin2Exception>(() => Bin2ExceptionFactory.throwByResult((int)error)).Message);
        }

        [Fact]
        public void Bin_Frame_IsBuiltAndReplyFromTheAddressedDeviceIsTaken()
        {
            var query = new Bin { AdressLength = 1, DS = new byte[] { 7 }, SS = new byte[] { 0 }, Code = 0x10, Data = new byte[] { 1, 2 } };
            Assert.Equal(Hex("1B 01 07 00 10 01 02 EB 1B 00"), query.GetBytes4Send());

            int start, len;
            IDravonexProtocol answer;
            // The reply from address 8 is refused, and the one from 7, the query's DS, is
            // accepted.
            Assert.False(query.CheckAnswer(Hex("1B 01 00 08 10 05 E2 1B 00"), out start, out len, out answer));
            Assert.True(query.CheckAnswer(Hex("1B 01 00 07 10 05 ED 1B 00"), out start, out len, out answer));
            Assert.Equal(7UL, answer.SourceAddress);
            Assert.Equal(new byte[] { 5 }, answer.Data);
            Assert.True(answer.CheckCrc());

            // Data holding the escape byte and a run of zeros goes out shorter than it is. len 14
            // counts the bytes on the wire, while Data holds the seven decoded bytes.
            query.Data = Hex("1B 00 00 00 00 05");
            Assert.Equal(Hex("1B 01 07 00 10 1B 1B 1B 04 05 F6 1B 00"), query.GetBytes4Send());
            Assert.True(query.CheckAnswer(Hex("1B 01 00 07 10 1B 04 1B 1B 00 05 F6 1B 00"), out start, out len, out answer));
            Assert.Equal(14, len);
            Assert.Equal(Hex("00 00 00 00 1B 00 05"), answer.Data);
            Assert.True(answer.CheckCrc());
        }

        [Fact]
        public void Pku_Frame_IsBuiltAndReplyIsParsed()
        {
            var query = new PKU { AdrLen = 4, DestAddress = 0x12345678, Code = 0x21 };
            byte[] sent = query.GetBytes4Send();
            Assert.Equal(Hex("04 78 56 34 12 02 00 AA 21"), sent.Take(9).ToArray());
            // The tenth byte is a DallasCRC8 over the nine before it, and the address appears
            // lowest byte first.
            Assert.Equal(new DallasCRC8(sent.Take(9).ToArray()).getResult(), sent[9]);

            int start, len;
            IDravonexProtocol answer;
            Assert.True(query.CheckAnswer(Hex("84 78 56 34 12 04 00 AA 21 05 06 4B"), out start, out len, out answer));
            Assert.Equal(12, len);
            Assert.Equal(new byte[] { 5, 6 }, answer.Data);
            Assert.True(answer.CheckCrc());
        }

        [Fact]
        public void Ascii_Frame_IsBuiltAndReplyWithItsChecksumIsTaken()
        {
            var query = new Ascii(null) { DestAddress = 1, SourceAddress = 2, Code = 0x10, Data = new byte[] { 0xAB } };
            Assert.Equal("/010210AB!BE\r\n", Encoding.ASCII.GetString(query.GetBytes4Send()));

            int start, len;
            IDravonexProtocol answer;
            Assert.False(query.CheckAnswer(Encoding.ASCII.GetBytes("/020110CD!E1\r\n"), out start, out len, out answer));
            // The answer with checksum E1 is refused and E0 is accepted; the two leading junk
            // characters give start 2. A frame without the ! checksum part sets ErrorOnLoad.
            Assert.True(query.CheckAnswer(Encoding.ASCII.GetBytes("xx/020110CD!E0\r\n"), out start, out len, out answer));
            Assert.Equal(2, start);
            Assert.Equal(0x10, answer.Code);
            Assert.Equal(new byte[] { 0xCD }, answer.Data);
            Assert.True(new Ascii(Encoding.ASCII.GetBytes("/020110CD\r\n")).ErrorOnLoad);
        }

        [Fact]
        public void MeterDate_IsReadAndADayOutsideItsMonthGivesTheFallback()
        {
            // Each byte's hex digits are read as decimal digits, with a two-digit year. A day past
            // the end of its month, including February 29 outside a leap year, gives one fixed
            // fallback value.
            Assert.Equal(new System.DateTime(2024, 2, 29, 13, 45, 10), Utils.Get_FullDateTime(Hex("24 02 29 13 45 10")));
            Assert.Equal(new System.DateTime(2000, 1, 1), Utils.Get_FullDateTime(Hex("24 04 31 13 45 00")));
            Assert.Equal(new System.DateTime(2000, 1, 1), Utils.Get_FullDateTime(Hex("23 02 29 08 00 00")));
        }
    }
}
