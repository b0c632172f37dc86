/*
 * Encodes and decodes Bin packets laid out as destination address, source address, one code byte,
 * data and one BinCRC byte, with the address width held in _AdrLen. FillBin splits a received,
 * already unstuffed packet into these fields. GetBytes rebuilds the wire form, where ByteStaff and
 * PackCommand append the CRC, run-length encode zero runs and escape 0x1B, and the brackets 1B 01
 * / 1B 00 frame the result. CheckAnswer scans a receive buffer for bracketed frames, decodes them
 * through UnPackCommand and accepts the first parsed packet whose addresses match this request.
 * AdressLength should be set before the address setters, since they truncate to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dravonex.Checksums;

namespace Dravonex.Protocols
{
    /// <summary>
    /// Протокол DRAVONEX.Bin 
    /// </summary>
    public class Bin : IDravonexProtocol
    {
        /// <summary>
        /// Address and data arrays start empty rather than null, so GetBytes and the address
        /// getters work on a fresh packet; an _AdrLen of 0 means no width has been set yet.
        /// </summary>
        private byte[] _ds = new byte[0], _ss = new byte[0], _data = new byte[0];
        private byte _AdrLen = 0;

        public byte[] DS { get { return _ds; } set { _ds = value; } }
        public byte[] SS { get { return _ss; } set { _ss = value; } }
        public byte[] Data { get { return _data; } set { _data = value; } }
        /// <summary>
        /// Returns an all-0xFF address as wide as AdressLength, e.g. width 3 gives FF FF FF; a new
        /// array is built on each read.
        /// </summary>
        public byte[] BroadcastAddress
        {
            get
            {
                byte[] arr = new byte[AdressLength];
                for (int i = 0; i < AdressLength; i++) arr[i] = 0xFF;
                return arr;
            }
        }

        #region Конструкторы
        public Bin()
        {
            _data = new byte[0];
        }
        /// <summary>
        /// создание пакета на основе полного ответа (адрес-код-данные-CRC)
        /// </summary>
        /// <param name="buf">буфер</param>
        public Bin(byte[] buf, byte adrLen)
        {
            _data = new byte[0];
            FillBin(buf, adrLen);
        }
        #endregion


        /// <summary>
        /// Создание пакета на основе полного пакета
        /// </summary>
        /// <param name="buf">Полный пакет в байтах (адрес-код-данные-CRC)</param>
        /// <param name="adrLen">длина адреса</param>
        /// <returns>true - успешно загружен</returns>
        public bool FillBin(byte[] buf, byte adrLen)
        {
            // FullBytes keeps the caller's full array, CRC byte included, because the Array.Resize
            // below replaces only the local reference.
            FullBytes = buf;
            _AdrLen = adrLen;
            if (_AdrLen <= 0 && _AdrLen > 4) { ErrorOnLoad = true; return false; }

            // Expected layout for width n: bytes 0..n-1 are the destination, n..2n-1 the source,
            // 2n the code, then the data, and the last byte is the CRC; the minimum length is
            // 2n+2, with no data.
            _ds = new byte[_AdrLen];
            _ss = new byte[_AdrLen];

            if (buf == null || (_AdrLen * 2 + 2) > buf.Length) { ErrorOnLoad = true; return false; }

            Array.Copy(buf, _ds, _AdrLen);
            Array.Copy(buf, _AdrLen, _ss, 0, _AdrLen);
            Code = buf[_AdrLen * 2];
            CRC = new byte[] { buf[buf.Length - 1] };
            // Dropping the CRC byte leaves 2n+1 header bytes plus data; e.g. n=2 and a 7-byte
            // buffer give the code at index 4, one data byte at index 5 and the CRC at index 6.
            Array.Resize(ref buf, buf.Length - 1);
            if (_AdrLen * 2 + 1 == buf.Length) { Data = new byte[0]; }
            else
            {
                Data = new byte[buf.Length - _AdrLen * 2 - 1];
                Array.Copy(buf, _AdrLen * 2 + 1, Data, 0, Data.Length);
            }
            return true;
        }

        // получение байт-команды из объекта
        /// <summary>
        /// получение байт-команды из объекта
        /// </summary>
        /// <param name="withBrkt">со скобками или нет - 1B-01, 1B-00</param>
        /// <param name="withCRC">с контрольной суммой или нет (при байт-стаффинге она есть всегда)</param>
        /// <param name="byteStaff">включать байт-стаффинг или нет</param>
        /// <returns></returns>
        public byte[] GetBytes(bool withBrkt = false, bool withCRC = false, bool byteStaff = false)
        {
            // Builds the unstuffed body in wire order: destination, source, code, data.
            List<byte> t = new List<byte>();

            t.AddRange(this.DS);
            t.AddRange(this.SS);
            t.Add(this.Code);
            t.AddRange(this.Data);

            // With stuffing, PackCommand appends the BinCRC bytes itself before encoding, so
            // withCRC is not consulted; otherwise withCRC appends one BinCRC byte computed over
            // the body.
            if (byteStaff) t = Utils.BytesToList(ByteStaff(t.ToArray())); // с контрольной суммой
            else if (withCRC)
                t.Add(new BinCRC(t.ToArray()).getResult());

            // Brackets are added after stuffing, so they are never escaped themselves.
            if (withBrkt)
            {
                t.InsertRange(0, new byte[] { 0x1B, 0x01 });
                t.AddRange(new byte[] { 0x1B, 0x00 });
            };

            return t.ToArray();
        }

        // байт-стаффинг
        /// <summary>
        /// байт-стаффинг (сжатие и распаковка)
        /// </summary>
        /// <param name="buf">входящий пакет</param>
        /// <param name="pack">true, если пакуем, false, если распаковываем</param>
        /// <returns>возвращаем массив байт</returns>
        private byte[] ByteStaff(byte[] buf, bool pack = true)
        {
            // Packing runs PackCommand with compression but without brackets, since GetBytes adds
            // them; unpacking expects the brackets still present, because UnPackCommand strips two
            // bytes from each end.
            if (pack) // если пакуем, то byteStaff = true
            {
                return PackCommand(buf, ProtocolType.BIN, true, false);
            }
            else // если распаковываем, то byteStaff = false
            {
                return UnPackCommand(buf, ProtocolType.BIN);
            }
        }

        /// <summary>
        /// Сжатие байт-команды
        /// </summary>
        /// <param name="Comm">байт - команда</param>
        /// <param name="Protokol">тип команды - АРГО или АСП</param>
        /// <param name="Compress">включать байт-стаффинг или нет</param>
        /// <param name="WithBrkts">включать в запакованную команду скобки или нет</param>
        /// <returns></returns>
        private byte[] PackCommand(byte[] Comm, ProtocolType Protokol, bool Compress = true, bool WithBrkts = true)
        {
            // An empty command is returned as is, with no CRC appended.
            if (Comm.Length == 0) return Comm;

            byte[] _data = Comm;

            if (Compress)
            {
                // The CRC is appended before encoding, so the CRC bytes are stuffed along with the
                // body.
                Comm = Utils.ConcatBytes(ref Comm, new BinCRC(Comm).getResultBytes());

                // cnt counts the pending run of zero bytes; it is flushed when a non-zero byte
                // arrives and once more after the loop for a trailing run.
                byte[] cmprbuf = new byte[256];
                int rded = 0;
                byte cnt = 0;
                for (int i = 0; i < Comm.Length; i++)
                    if (Comm[i] == 0)
                    {
                        cnt++;
                        continue;
                    }
                    else
                    {
                        // Runs longer than 2 become 1B followed by the count, e.g. 05 00 00 00 00
                        // 07 encodes as 05 1B 04 07; runs of one or two zeros are written
                        // literally, since an escape pair would not be shorter.
                        if (Compress && cnt > 2)
                        {
                            cmprbuf[rded++] = 0x1B;
                            // A count of 0x1B would produce 1B 1B, which decodes as a literal
                            // 0x1B, so 27 zeros are written as 1B 1A (26 zeros) plus one literal
                            // 00.
                            if (cnt == 0x1B)
                            {
                                cmprbuf[rded++] = 0x1A;
                                cmprbuf[rded++] = 0;
                                cnt = 0;
                            }
                            else
                            {
                                cmprbuf[rded++] = cnt;
                                cnt = 0;
                            }
                        }
                        else
                            if (cnt > 0)
                            {
                                for (int ii = 0; ii < cnt; ii++)
                                    cmprbuf[rded++] = 0;
                                cnt = 0;
                            }

                        // A literal 0x1B is doubled to 1B 1B so the decoder does not read the byte
                        // after it as a zero count.
                        if (Comm[i] == 0x1B)
                        {
                            cmprbuf[rded++] = 0x1B;
                            cmprbuf[rded++] = 0x1B;
                        }
                        else
                        {
                            cmprbuf[rded++] = Comm[i]; ;
                        }
                    }
                // Same flush as inside the loop, for zeros at the very end of the command, such as
                // a zero CRC byte.
                if (Compress && cnt > 2)
                {
                    cmprbuf[rded++] = 0x1B;
                    if (cnt == 0x1B)
                    {
                        cmprbuf[rded++] = 0x1A;
                        cmprbuf[rded++] = 0;
                        cnt = 0;
                    }
                    else
                    {
                        cmprbuf[rded++] = cnt;
                        cnt = 0;
                    }
                }
                else
                    if (cnt > 0)
                    {
                        for (int ii = 0; ii < cnt; ii++)
                            cmprbuf[rded++] = 0;
                        cnt = 0;
                    }
                _data = new byte[rded];
                Array.Copy(cmprbuf, 0, _data, 0, rded);
            }
            else
            {
                _data = Utils.ConcatBytes(ref Comm, new BinCRC(Comm).getResultBytes());
            }

            byte[] brktStart = { 0x1B, 0x01 };
            byte[] brktEnd = { 0x1B, 0x00 };
            if (WithBrkts) _data = Utils.ConcatBytes(ref brktStart, Utils.ConcatBytes(ref _data, brktEnd));

            return _data;
        }

        /// <summary>
        /// Распаковка байт-команды
        /// </summary>
        /// <param name="Comm">байт - команда</param>
        /// <param name="Protokol">тип команды - АРГО или АСП</param>
        /// <param name="Compress">включать байт-стаффинг или нет</param>
        /// <returns></returns>
        private byte[] UnPackCommand(byte[] Comm, ProtocolType Protokol, bool Compress = true)
        {
            // Returns an empty input unchanged.
            if (Comm.Length == 0) return Comm;

            byte[] _data;

            byte brktCounter = 0;

            // For BIN input the first two and last two bytes are taken to be the 1B 01 / 1B 00
            // brackets and are cut off before decoding, so the input must hold at least four
            // bytes.
            if (Protokol == ProtocolType.BIN)
            {
                brktCounter = 2;
                _data = new byte[Comm.Length - brktCounter * 2];
            }
            else
            {
                brktCounter = 0;
                _data = new byte[Comm.Length];
            }

            Array.Copy(Comm, brktCounter, _data, 0, _data.Length);
            Comm = _data;

            _data = Comm;
            if (Compress)
            {
                byte[] dcmprbuf = new byte[256];
                int rded = 0, i = 0;
                // Decoding mirrors PackCommand: 1B 1B yields one 0x1B, 1B n yields n zeros and
                // other bytes are copied, e.g. 05 1B 04 07 becomes 05 00 00 00 00 07.
                while (i < Comm.Length)
                    if (Comm[i] == 0x1B)
                    {
                        // A 1B in the last position has no partner byte; it is dropped and
                        // decoding ends.
                        if (Comm.Length < i + 2) //Резервируем байтик в конце
                            break;
                        if (Comm[i + 1] == 0x1B)
                        {
                            dcmprbuf[rded++] = 0x1B;
                            i += 2;
                        }
                        else
                        {
                            for (int ii = 0; ii < Comm[i + 1]; ii++)
                                dcmprbuf[rded++] = 0;
                            i += 2;
                        }
                    }
                    else
                    {
                        dcmprbuf[rded++] = Comm[i];
                        i++;
                    }
                _data = new byte[rded];
                Array.Copy(dcmprbuf, 0, _data, 0, rded);
            }
            return _data;
        }



        #region IDravonexProtocol
        /// <summary>
        /// Reads the destination bytes into a zeroed 8-byte array and converts them with
        /// BitConverter, so on a little-endian machine DS = 34 12 gives 0x1234.
        /// </summary>
        public ulong DestAddress
        {
            get
            {
                byte[] arr = new byte[8];
                Array.Copy(_ds, arr, _ds.Length);
                return BitConverter.ToUInt64(arr, 0);
            }
            // Keeps only the first _AdrLen bytes of the BitConverter output, so with width 2 the
            // value 0x123456 is stored as 56 34 and the top byte is lost; with width 0 the address
            // becomes empty.
            set
            {
                byte[] arr = BitConverter.GetBytes(value);
                Array.Resize(ref arr, (int)_AdrLen);
                DS = arr;
            }
        }
        public ulong SourceAddress
        {
            get
            {
                byte[] arr = new byte[8];
                Array.Copy(_ss, arr, _ss.Length);
                return BitConverter.ToUInt64(arr, 0);
            }
            set
            {
                byte[] arr = BitConverter.GetBytes(value);
                Array.Resize(ref arr, (int)_AdrLen);
                SS = arr;
            }
        }
        public byte Code { get; set; }
        public byte[] CRC { get; private set; }
        public byte[] FullBytes { get; private set; }
        public ProtocolType Protocol { get { return ProtocolType.BIN; } }
        /// <summary>
        /// Widths outside 1..8 are ignored; a valid width resizes both address arrays, keeping
        /// their leading bytes and zero-filling any new ones.
        /// </summary>
        public byte AdressLength
        {
            get { return this._AdrLen; }
            set // данное свойство ставим одно из первых в запросе
            {
                if (value <= 0 || value >= 9) return;
                this._AdrLen = value;
                Array.Resize(ref _ds, this._AdrLen);
                Array.Resize(ref _ss, this._AdrLen);
            }
        }
        public bool ErrorOnLoad { get; private set; }
        /// <summary>
        /// Re-parses the packet from its own bytes with a freshly computed CRC, so CRC and
        /// FullBytes reflect the current fields.
        /// </summary>
        public void Refresh()
        {
            this.FillBin(this.GetBytes(false, true, false), this._AdrLen);
        }

        /// <summary>
        /// Recomputes BinCRC over the unstuffed destination, source, code and data and compares it
        /// with the received CRC byte.
        /// </summary>
        public bool CheckCrc()
        {
            if (ErrorOnLoad) return false;
            return (new BinCRC(this.GetBytes()).getResult() == this.CRC[0]);
        }

        /// <summary>
        /// Produces the full wire frame: brackets and CRC always, stuffing by default.
        /// </summary>
        public byte[] GetBytes4Send(bool byte_staffing = true)
        {
            return this.GetBytes(true, true, byte_staffing);
        }

        /// <summary>
        /// Returns the first frame in buffer that parses and matches this request; start_index and
        /// length cover that frame including both brackets.
        /// </summary>
        public bool CheckAnswer(byte[] buffer, out int start_index, out int length, out IDravonexProtocol answer, bool AnotherNet = false, int destAdr = -1)
        {
            start_index = length = 0;
            answer = null;
            bool ret = false;

            if (buffer == null) return ret;

            for (int i = 0; i < buffer.Length; )
            {
                int start = 0, end = 0;
                byte prev = 0x00;
                byte curr = 0x00;
                bool brktok = false;
                // Finds the opening 1B 01, and start becomes the index of its 1B; if no opening
                // bracket remains, the search ends with false.
                while (i < buffer.Length)
                {
                    prev = curr;
                    curr = buffer[i];
                    i++;
                    if (prev == 0x1b && curr == 0x01) { brktok = true; break; }
                }
                if (!brktok) return ret;
                brktok = false;
                start = i - 2;

                // Finds the closing 1B 00. After a 1B that is not followed by 00, curr is cleared
                // so the pair is consumed whole; e.g. an escaped 0x1B followed by a literal zero,
                // 1B 1B 00, is not mistaken for a closing bracket.
                while (i < buffer.Length)
                {
                    prev = curr;
                    curr = buffer[i];
                    if (prev == 0x1b && curr == 0x00) { brktok = true; i++; break; }
                    if (prev == 0x1b) curr = 0x00; // пара 1B-xx байт-стаффинга
                    i++;
                }
                if (!brktok) return ret;
                end = i - 1;

                byte[] r = new byte[end - start + 1];
                Array.Copy(buffer, start, r, 0, end - start + 1);

                // The frame is stripped of its brackets, decoded and parsed with this request's
                // address width; frames that fail to load are skipped, and scanning continues
                // after them.
                Bin bin = new Bin(ByteStaff(r, false), this.AdressLength);

                if (bin.ErrorOnLoad) continue;

                // The broadcast value is the all-0xFF address widened to 64 bits, e.g. width 2
                // gives 0xFFFF.
                ulong broadcastAdr,destinationAdr;
                byte[] broadcastAdrArr = new byte[8];
                Array.Copy(BroadcastAddress, broadcastAdrArr,this.AdressLength);
                broadcastAdr = BitConverter.ToUInt64(broadcastAdrArr, 0);

                destinationAdr = DestAddress;
                // A request sent to the broadcast address accepts any reply; otherwise the reply's
                // source must equal the address this request was sent to.
                if (destinationAdr == broadcastAdr || bin.SourceAddress == destinationAdr)
                {
                    answer = bin; start_index = start; length = (end - start + 1); return true;
                }

            }
            return ret;
        }
        #endregion IDravonexProtocol

    }
}
