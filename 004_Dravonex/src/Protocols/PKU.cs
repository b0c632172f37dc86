/*
 * Builds and parses PKU packets: a first byte holding the direction flag in bit 7 and the address
 * width in its low five bits, that many address bytes, a 2-byte length covering ID, code and data,
 * then the ID, the code, the data and a DallasCRC8 byte over everything before it. One address
 * field serves both DestAddress and SourceAddress. FillPKU parses a received packet and verifies
 * its CRC by rebuilding it through GetBytes; CheckAnswer scans a receive buffer for an incoming
 * frame with this packet's width, address and ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dravonex.Checksums;

namespace Dravonex.Protocols
{
    public class PKU : IDravonexProtocol
    {
        #region Поля
        private byte _adrLen = 0x00;
        public byte AdrLen { get { return this._adrLen; } set { this._adrLen = value; } }

        private UInt32 _len = 0x00;
        /// <summary>
        /// Counts the ID and code bytes plus the data, e.g. 3 data bytes give 5.
        /// </summary>
        public UInt16 Len { get { return (UInt16)(2 + Data.Length); } }

        private UInt64 _adr = 0x00000000;
        /// <summary>
        /// получатель пакета (при приёме) и отправитель (при отправке)
        /// </summary>
        public UInt64 DestAddress { get { return this._adr; } set { this._adr = value; } }
        /// <summary>
        /// отправитель пакета (при отправке)
        /// </summary>
        public UInt64 SourceAddress { get { return this._adr; } set { this._adr = value; } }
        /// <summary>
        /// Widens an all-0xFF address of AdressLength bytes to 64 bits, e.g. width 2 gives 0xFFFF;
        /// width 0 gives 0.
        /// </summary>
        public UInt64 Broadcast
        {
            get
            {
                if (AdressLength == 0) return 0;
                byte[] b = new byte[8];
                for (int i = 0; i < this.AdressLength; i++)
                    b[i] = 0xFF;
                return BitConverter.ToUInt64(b, 0);
            }
        }

        private byte _code = 0x00;
        public byte Code { get { return this._code; } set { this._code = value; } }
        private byte _id = 0xAA;
        public byte Id { get { return this._id; } set { this._id = value; } }

        private byte[] _data = new byte[0x00];
        public byte[] Data { get { return this._data; } set { this._data = value; } }

        private byte _crc = 0x00;
        public byte Crc { get { return this._crc; } set { this._crc = value; } }
        #endregion

        #region Конструкторы
        public PKU() { }

        /// <summary>
        /// Создает пакет по полному пакету, включая контрольную сумму
        /// </summary>
        /// <param name="buf">полный пакет</param>
        public PKU(byte[] buf) { FillPKU(buf); }
        #endregion

        /// <summary>
        /// Создает пакет по полному пакету, включая контрольную сумму
        /// </summary>
        /// <param name="buf">полный пакет</param>
        public bool FillPKU(byte[] buf, bool isAnswer=true)
        {
            FullBytes = buf;

            if (buf == null || buf.Length == 0) { ErrorOnLoad = true; return false; }

            int index = 0; 
            // Bit 7 set marks an incoming packet; the flag is kept so the CRC check rebuilds the
            // first byte exactly as received.
            bool isOutput = (buf[0] & 0x80) != 0x80;
            isAnswer = (buf[0] & 0x80) == 0x80;
            AdrLen = (byte)(buf[index++] & 0x1F);
            // The shortest packet is 6 + width bytes: flag byte, address, length field, ID, code
            // and CRC, with no data.
            if (buf.Length < 6 + AdrLen) { ErrorOnLoad = true; return false; }
            try
            {
                // Address bytes are copied into a zeroed 8-byte array; widths above 8, or a length
                // field running past the buffer, throw and are reported as a load error.
                byte[] tmp = new byte[8];
                Array.Copy(buf, index, tmp, 0, AdrLen);
                index += AdrLen;
                _adr = BitConverter.ToUInt64(tmp, 0);
                UInt16 len = BitConverter.ToUInt16(buf, index);
                index += 2;
                Id = buf[index++];
                Code = buf[index++];
                if (len > 2)
                {
                    Data = new byte[len - 2];
                    Array.Copy(buf, index, Data, 0, len - 2);
                }
                else Data = new byte[0];
            }
            catch { ErrorOnLoad = true; return false; }
            // The CRC is read from the last byte of the buffer, not from the position the length
            // field implies.
            Crc = buf[buf.Length - 1];

            return CheckCRC(isOutput);
        }

        public bool CheckCrc()
        {
            if (ErrorOnLoad) return false;
            return CheckCRC(false);
        }

        /// <summary>
        /// Rebuilds the packet with the given direction flag and compares the computed last byte
        /// with the stored CRC.
        /// </summary>
        public bool CheckCRC(bool output)
        {
            byte[] buf = this.GetBytes(output);
            return (this.Crc == buf[buf.Length - 1]);
        }

        /// <summary>
        /// получить полный пакет как byte[]
        /// </summary>
        /// <param name="output">входящий или исходящий</param>
        public byte[] GetBytes(bool output = true)
        {
            List<byte> bytes = new List<byte>();
            // Outgoing packets carry the bare width, and incoming ones have 0x80 added, e.g. width
            // 2 gives 02 or 82.
            if (output) bytes.Add(this.AdrLen);
            else bytes.Add((byte)(0x80 | this.AdrLen));
            
            // Only the low AdrLen bytes of the address are written, in BitConverter order; e.g. on
            // a little-endian machine, width 2, address 0x1234, ID 0xAA, code 05 and no data give
            // 02 34 12 02 00 AA 05 followed by the CRC.
            byte[] adr = BitConverter.GetBytes(_adr);
            for (int i = 0; i < AdrLen;i++)
            {
                bytes.Add(adr[i]);
            }

            bytes.AddRange(BitConverter.GetBytes(this.Len));
            bytes.Add(this.Id);
            bytes.Add(this.Code);
            if (this.Data.Length != 0) bytes.AddRange(this.Data);
            bytes.Add(new DallasCRC8(bytes.ToArray()).getResult());
            return bytes.ToArray();
        }

        #region IArgoproteocol
        public byte[] FullBytes { get; private set; }
        public byte[] CRC { get { return new byte[] { this.Crc }; } set { if (value != null && value.Length != 0) this._crc = value[0]; } }
        public ProtocolType Protocol { get { return ProtocolType.ПКУ; } }
        public byte AdressLength { get { return this.AdrLen; } }
        public bool ErrorOnLoad { get; private set; }
        /// <summary>
        /// Rebuilds the outgoing form and parses it again, which also refreshes FullBytes and the
        /// CRC.
        /// </summary>
        public void Refresh()
        {
            this.FillPKU(this.GetBytes(true), true);
        }

        public byte[] GetBytes4Send(bool byte_staffing = true)
        {
            return GetBytes(true);
        }


        public bool CheckAnswer(byte[] buffer, out int start_index, out int length, out IDravonexProtocol answer, bool AnotherNet = false, int destAdr = -1)
        {
            bool ret = false;
            start_index = length = 0;
            answer = null;
            if (buffer == null || buffer.Length == 0) return false;
            for (int i = 0; i < buffer.Length; )
            {
                int start = 0, end = 0;
                // Only bytes with bit 7 set can start an incoming frame; other bytes are skipped
                // one at a time.
                if ((buffer[i] & 0x80) == 0x00)
                {
                    i++;
                    continue;
                }
                start = i;
                int adrLen = (byte)(buffer[i] & 0x1F);
                i++;

                // A frame of a different width is skipped, and scanning resumes at the byte after
                // its first byte.
                if (adrLen != this.AdrLen) continue;
                // If too few bytes remain for a minimal frame, the search ends with false.
                if (buffer.Length < start + 6 + this.AdrLen) return ret;

                byte[] temp = new byte[8];
                Array.Copy(buffer, i, temp, 0, this.AdrLen);
                // Unless this packet's address is the broadcast value, the frame must carry
                // exactly this address.
                if (this._adr != this.Broadcast)
                    if (this._adr != BitConverter.ToUInt64(temp,0)) continue;
                i += AdrLen;

                ushort len = BitConverter.ToUInt16(buffer, i);
                // A frame spans 4 + width + len bytes: flag, address, length field, len bytes of
                // ID, code and data, and the CRC; e.g. width 2 and len 2 give 8.
                if (buffer.Length < start + 4 + AdrLen + len) return ret;
                i += 2;
                // On an ID mismatch, i is wound back to two bytes past the frame start, and
                // scanning continues from there.
                if (buffer[i++] != this.Id) { i -= (2+AdrLen); continue; }
                i++;
                i += len - 2;

                i++;

                end = i;

                temp = new byte[end - start];
                Array.Copy(buffer, start, temp, 0, end - start);

                // The matched bytes are parsed into a new packet; start_index and length give the
                // frame's position inside buffer.
                PKU pack = new PKU(temp);

                answer = pack; start_index = start; length = end - start; return true;
            }
            return ret;
        }
        #endregion
    }
}
