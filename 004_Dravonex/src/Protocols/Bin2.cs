/*
 * Builds and parses Bin2 packets: destination, source, an ID byte packing a 6-bit transaction
 * number with reply and encryption flags, a code byte, a 2-byte data length, the data and a Modbus
 * CRC16. GetByteCommand encrypts the data when flagged, appends the CRC, stuffs the bytes and adds
 * brackets; LoadCommand reverses this, checking length and CRC before decrypting. The static
 * transact value is shared by all instances: new and cleared packets take their transaction from
 * it, and every Transaction assignment updates it. CheckAnswer uses the transaction and
 * _AnswerCount stored by GetBytes4Send to pick the matching reply out of a receive buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Dravonex.Checksums;

namespace Dravonex.Protocols
{
    /// <summary>
    /// Протокол DRAVONEX.Bin2
    /// </summary>
    public class Bin2 : IDravonexProtocol
    {
        #region Поля префикса команды
        /// <summary>
        /// Адрес получателя. Адрес FF задаёт широковещательную передачу.
        /// </summary>
        private byte _ds;
        public byte DS { get { return _ds; } set { _ds = value; } }
        /// <summary>
        /// Адрес отправителя
        /// </summary>
        private byte _ss;
        public byte SS { get { return _ss; } set { _ss = value; } }
        /// <summary>
        /// Hex string whose first eight digits give the 4 bytes mixed into the per-packet
        /// encryption key; it is read only when data is encrypted or decrypted.
        /// </summary>
        private string _cryptokey;
        public string CryptoKey { get { return _cryptokey; } set { _cryptokey = value; } }

        /// <summary>
        /// номер транзакции - 6 бит
        /// </summary>
        private byte _id; //длина поля ID - 8 бит 
        /// <summary>
        /// Last assigned transaction number, shared across all Bin2 instances; the constructor and
        /// Clear seed _id from it, which leaves the reply and encryption bits clear because it only
        /// ever holds 6 bits.
        /// </summary>
        private static byte transact = 0x00;
        public byte Transaction
        {
            get { return (byte)(_id & 0x3F); }
            // Preserves the two flag bits and replaces the low six, e.g. _id 0xC5 set to 0x41
            // becomes 0xC1 with transaction 1; values wrap at 64, so 0x3F + 1 stores 0.
            set
            {
                _id &= 0xC0;
                byte bvalue = (byte)(value & 0x3F);
                transact = bvalue;
                _id |= bvalue;
            }
        }
        /// <summary>
        /// бит ответа
        /// </summary>
        public bool IsReply
        {
            // Bit 6 marks a reply; GetByteCommand clears it on every build.
            get { return ((_id & 0x40) > 0); }
            set { if (value) _id |= 0x40; else _id &= 0xBF; }
        }
        /// <summary>
        /// бит шифрования
        /// </summary>
        public bool Encrypt
        {
            get { return ((_id & 0x80) > 0); }
            set { if (value) _id |= 0x80; else _id &= 0x7F; }
        }

        private byte _code;
        /// <summary>
        /// Код команды
        /// </summary>
        public byte Code { get { return _code; } set { _code = value; } }

        /// <summary>
        /// _len holds the length field as parsed, while the Len property reports the current data
        /// array length; setting Len resizes the data and keeps its leading bytes.
        /// </summary>
        private ushort _len;
        /// <summary>
        /// Длина поля данных
        /// </summary>
        public ushort Len { get { return (ushort)(_data == null ? 0 : _data.Length); } set { _len = value; if (_data == null || _len == 0) _data = new byte[_len]; else Array.Resize(ref _data, _len); } }
        /// <summary>
        /// Контрольная сумма пакета
        /// </summary>
        public ushort Crc { get { return _crc; } }
        private ushort _crc;

        /// <summary>
        /// How many consecutive transaction numbers CheckAnswer accepts, starting at this packet's
        /// own; it is set by GetBytes4Send.
        /// </summary>
        private byte _AnswerCount = 1;
        #endregion

        #region Поля информации команды
        private byte[] _data = new byte[0];
        /// <summary>
        /// Тело команды. Поле определяется во всех командах, кроме кодов операции. 
        /// Имеет формат, определяемый соответствующими кодами операции.
        /// </summary>
        public byte[] Data { get { return _data; } set { _data = value; } }
        #endregion

        /// <summary>
        /// создаёт пустой пакет
        /// </summary>
        public Bin2()
        {
            _id = transact;
        }

        /// <summary>
        /// With On set, a 0x53 is inserted after any 0x1B that precedes a byte below 0x03 or a
        /// 0x53, so 1B 00, 1B 01 and 1B 02 cannot appear inside the body and be taken for brackets;
        /// e.g. 1B 01 becomes 1B 53 01, and 1B 53 becomes 1B 53 53. The test looks at the previous
        /// input byte, not at the inserted 0x53.
        /// </summary>
        private byte[] ByteStaff(byte[] buffer, bool On = false)
        {
            List<byte> buff = new List<byte>();

            if (On)
            {
                int i = 0;
                byte byte1 = 0x00, byte2 = 0x00;
                while (i < buffer.Length)
                {
                    byte2 = byte1;
                    byte1 = buffer[i++];
                    if (byte2 == 0x1b)
                        if (byte1 < 0x03 || byte1 == 0x53)
                            buff.Add(0x53);
                    buff.Add(byte1);
                }
            }
            else
            {
                // Unstuffing drops a 0x53 that follows 0x1B and takes the next byte literally,
                // e.g. 1B 1B 53 01 returns to 1B 1B 01; bracket pairs pass through unchanged
                // because their second bytes are not 0x53.
                int i2 = 0;
                byte byte1 = 0x00, byte2 = 0x00;
                while (i2 < buffer.Length)
                {
                    byte2 = byte1;
                    byte1 = buffer[i2++];
                    if (byte2 == 0x1b)
                        if (byte1 == 0x53)
                            byte1 = buffer[i2++];
                    buff.Add(byte1);
                }
            }

            return buff.ToArray();
        }
        /// <summary>
        /// Resets header fields, data, CRC and answer count, and reseeds the ID from the shared
        /// transaction counter.
        /// </summary>
        public void Clear()
        {
            this._code = this._ss = this._ds = 0x00;
            this._len = 0; this._crc = 0;
            this._data = new byte[0];
            this._id = transact;
            _AnswerCount = 1;
        }
        /// <summary>
        /// Создание пакета из полного байтового ответа - (1B-01....ххxx - 1B-00) [или без байт 1B-01, 1B-00]
        /// </summary>
        /// <param name="buffer">буфер</param>
        /// <returns>true - успешно, false - ошибка</returns>
        public bool LoadCommand(byte[] buffer)
        {
            Clear();
            try
            {
                if (buffer == null) { ErrorOnLoad = true; return false; }
                // Stuffing is undone on the whole input first, brackets included; FullBytes then
                // keeps this unstuffed form.
                byte[] buf = ByteStaff(buffer, false);

                FullBytes = buf;
                
                int index = 0;
                // A leading 1B 01 or 1B 02 is treated as framing: two bytes are cut from the front
                // and two from the end, the latter taken to be 1B 00.
                if (buf.Length > 4 && buf[0] == 0x1B && (buf[1] == 0x01 || buf[1] == 0x02) )
                {
                    index = 2;
                    byte[] newbuf = new byte[buf.Length - 4];
                    Array.Resize(ref buf, buf.Length - 2);
                    Array.Copy(buf, index, newbuf, 0, buf.Length - 2);
                    buf = newbuf;
                    index = 0;
                }

                // Eight bytes is the smallest packet: six header bytes and the two CRC bytes, with
                // no data.
                if (buf.Length < 8) { ErrorOnLoad = true; return false; }

                _ds = buf[index++];
                _ss = buf[index++];
                _id = buf[index++];
                _code = buf[index++];

                if (buf.Length < index + 2) { ErrorOnLoad = true; return false; }
                _len = BitConverter.ToUInt16(buf, index);
                index += 2;
                // The length field must account exactly for the rest of the buffer, i.e. _len data
                // bytes and the two CRC bytes; e.g. _len 3 requires 11 bytes in all.
                if (buf.Length - index - _len != 2) { ErrorOnLoad = true; return false; }

                _data = new byte[_len];
                if (_len > 0)
                {
                    Array.Copy(buf, index, _data, 0, _len);
                }
                index += _len;

                // The CRC is computed over the data as received, still encrypted, so it must be
                // taken before decryption replaces _data.
                UInt16 tmp_crc = GetCrc();
                if (buf.Length < index + 2) { _crc = 0; ErrorOnLoad = true; return false; }
                _crc = System.BitConverter.ToUInt16(buf, index);

                if (_crc != tmp_crc) { ErrorOnLoad = true; return false; }
                // Decryption removes the 4-byte key prefix, so _len ends up 4 less than the length
                // field.
                if (Encrypt)
                {
                    _data = deCoder(_data);
                }
                _len = (ushort)_data.Length;
                return true;
            }
            catch { return false; }
        }

        // Рассчёт контрольной суммы - возвращает Crc16
        /// <summary>
        /// Возвращает контрольную сумму пакета (Modbus CRC16).
        /// </summary>
        /// <returns>контрольная сумма</returns>
        public ushort GetCrc()
        {
            // Covers destination, source, ID, code, the current data length as two BitConverter
            // bytes, and then the data; LoadCommand calls it while _data still holds the received
            // bytes.
            ModbusCRC16 ID = new ModbusCRC16();
            ID.putByte(_ds);
            ID.putByte(_ss);
            ID.putByte(this._id);
            ID.putByte(this._code);
            ID.putBytes(BitConverter.GetBytes(Len));

            if (_data != null)
                ID.putBytes(_data);
            return ID.getResult();
        }

        /// <summary>
        /// Получение байт-команды
        /// </summary>
        /// <param name="withBrkt">включать 0x1B 0x01 и 0x1B 0x00</param>
        /// <param name="withCRC">включать контрольную сумму</param>
        /// <param name="withoutAnswer">не ждать ответа</param>
        /// <returns></returns>
        public byte[] GetByteCommand(bool withBrkt = true, bool withCRC = true, bool withoutAnswer = false)
        {
            List<byte> ret = new List<byte>();
            // A built command always goes out as a request, so the reply bit is cleared.
            this.IsReply = false;
            ret.Add(_ds);
            ret.Add(_ss);
            ret.Add(_id);
            ret.Add(_code);
            if (_data != null && _data.Length != 0)
            {
                // Encryption works on a copy so _data keeps the plain text; the length field then
                // counts the 4-byte key prefix that coder adds.
                byte[] data = this.Encrypt ? coder((byte[])_data.Clone()) : _data;
                ret.AddRange(BitConverter.GetBytes((ushort)data.Length));
                ret.AddRange(data);
            }
            else
                ret.AddRange(BitConverter.GetBytes(Len));
            // The CRC is taken over the unstuffed bytes and then stuffed together with them;
            // brackets come last so they stay unescaped, and 1B 02 opens a command that expects no
            // answer.
            if (withCRC) ret.AddRange(BitConverter.GetBytes(new ModbusCRC16(ret.ToArray()).getResult()));
            ret = new List<byte>(ByteStaff(ret.ToArray(), true));
            if (withBrkt) 
            {
                if (withoutAnswer) ret.InsertRange(0,new byte[] {0x1B,0x02});
                else ret.InsertRange(0,new byte[] {0x1B,0x01});
                ret.AddRange(new byte[]{0x1B,0x00});
            }
            return ret.ToArray();
        }

        #region IDravonexProtocol
        public ulong DestAddress { get { return (UInt64)DS; } set { DS = (byte)value; } }
        public ulong SourceAddress { get { return (UInt64)SS; } set { SS = (byte)value; } }
        public byte[] CRC { get { return BitConverter.GetBytes(this.Crc); } }
        private byte[] _bytes;
        public byte[] FullBytes { get { return _bytes; } private set { _bytes = value; } }
        public ProtocolType Protocol { get { return ProtocolType.BIN2; } }
        public byte AdressLength { get { return 1; } }
        public bool ErrorOnLoad { get; private set; }
        /// <summary>
        /// Rebuilds the wire form and loads it back; with Encrypt set, each rebuild draws a new
        /// random key, and IsReply ends up cleared.
        /// </summary>
        public void Refresh()
        {
            this.LoadCommand( this.GetByteCommand(true,true,false ));
        }
        /// <summary>
        /// Compares the CRC stored at load time with one recomputed from the current fields.
        /// </summary>
        public bool CheckCrc()
        {
            return (this.Crc == this.GetCrc());
        }

        /// <summary>
        /// Stores how many replies are expected and advances the transaction number, which also
        /// updates the shared counter, before building the framed command; stuffing is always
        /// applied by GetByteCommand.
        /// </summary>
        public byte[] GetBytes4Send(bool byte_staffing = true, int answer_count = 1, bool withoutAnswer = false)
        {
            this._AnswerCount = (byte)answer_count;
            Transaction += (byte)0x01;
            return this.GetByteCommand(true, true, withoutAnswer);
        }
        public byte[] GetBytes4Send(bool byte_staffing = true) { return GetBytes4Send(byte_staffing, 1, false); }
        public byte[] GetBytes4Send() { return GetBytes4Send(true, 1, false); }

        /// <summary>
        /// Looks for frames opened by 1B 01 or 1B 02 and closed by 1B 00; since stuffing keeps
        /// those pairs out of the body, no escape tracking is needed while searching for the end.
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
                while (i < buffer.Length)
                {
                    prev = curr;
                    curr = buffer[i];
                    i++;
                    if (prev == 0x1b && ( curr == 0x01 || curr == 0x02) ) { brktok = true; break; }
                }
                if (!brktok) return ret;
                brktok = false;
                start = i - 2;

                while (i < buffer.Length)
                {
                    prev = curr;
                    curr = buffer[i];
                    if (prev == 0x1b && curr == 0x00) { brktok = true; i++; break; }
                    i++;
                }
                if (!brktok) return ret;
                end = i - 1;

                byte[] r = new byte[end - start + 1];
                Array.Copy(buffer, start, r, 0, end - start + 1);

                // The candidate gets this packet's key so an encrypted reply can be decrypted
                // during the load; frames that fail to load are skipped.
                Bin2 rsp = new Bin2();
                rsp.CryptoKey = this.CryptoKey;
                rsp.LoadCommand(r);

                if (rsp.ErrorOnLoad) continue;
                // A reply is accepted when its transaction lies in [Transaction, Transaction +
                // _AnswerCount), e.g. 5 to 7 for transaction 5 and a count of 3, and either this
                // request was broadcast to 0xFF, the reply came from the address it was sent to,
                // or AnotherNet is set and destAdr is negative or equals the reply's source.
                if (rsp.IsReply) if (
                    (rsp.Transaction >= this.Transaction) && (rsp.Transaction < this.Transaction + this._AnswerCount) && //транзакция совпала
                    (
                     (this.DS == 0xFF) || // посылалось широковещательное сообщение
                     (rsp.SS == this.DS) || (AnotherNet && (destAdr < 0 || destAdr == rsp.SS))
                    ))
                    { answer = rsp; start_index = start; length = (end - start + 1); return true; }
            }
            return ret;
        }

        /// <summary>
        /// Returns false for the five listed command codes and true for every other code.
        /// </summary>
        private Boolean NeedCryptoCom( Byte def_command )
        {
          Byte[] noNeedCommands = { 0xA1, 0x03, 0x04, 0x0A, 0x44 };
          return ( Array.IndexOf( noNeedCommands, def_command ) == -1 );
        }
        #endregion IDravonexProtocol

        #region encoder
        /// <summary>
        /// Parses CryptoKey as hex byte pairs, then hashes the 4 packet-key bytes followed by the
        /// first four key bytes in reverse order; CryptoKey must hold at least eight hex digits.
        /// </summary>
        private Byte[] pjw_32( Byte[] key )//хеш PJW от ключа пакета и ключа шифрования
        {
            Byte[] key2 = new Byte[ 0 ];
            Byte[] kData = new Byte[ 0 ];
            Int32 i2 = 0;
            Byte[] tt22 = new Byte[ this.CryptoKey.Length / 2 ];
            for ( Int32 i = 0; i < tt22.Length; i++ )
            {
                tt22[ i2 ] = Convert.ToByte( this.CryptoKey.Substring( i * 2, 2 ), 16 );
                i2++;
            }
            key2 = tt22;
            kData = new Byte[] { key[ 0 ],key[ 1 ],key[ 2 ],key[ 3 ],
                                key2[ 3 ],key2[ 2 ],key2[ 1 ],key2[ 0 ]};
            UInt32 result = 0x00000000;
            Int32 _byw32 = 32;
            // Each step rotates the 32-bit result left by 9 and adds the next byte; e.g. 01
            // followed by seven zeros ends at 0x80000000, since the total rotation of 63 bits
            // equals 31.
            for ( Int32 i = 0; i < kData.Length; i++ ) result = kData[ i ] + ( ( result << 9 ) | ( result >> ( _byw32 - 9 ) ) );
            return BitConverter.GetBytes( result );
        }

        public Byte[] Get2( Byte[] k )
        {
          return pjw_32( k );
        }

        /// <summary>
        /// The first four bytes are the per-packet key written by coder, and the rest is XORed with
        /// the keystream; input shorter than four bytes throws.
        /// </summary>
        private Byte[] deCoder( Byte[] fullDat )// декодирование RC4
        {
            Byte[] key = new Byte[] { fullDat[0], fullDat[1], fullDat[2], fullDat[3] };
            Byte[] dat = new Byte[fullDat.Length - 4];

            for (Int32 i = 4; i < fullDat.Length; i++) dat[i - 4] = fullDat[i];

            Byte[] K = pjw_32(key);

            Byte[] S = new Byte[256];
            int I = 0;
            int J = 0;

            // Key schedule: S starts as the identity permutation and is shuffled using the 4-byte
            // hash, which repeats as needed.
            for (int i = 0; i < 256; i++) { S[i] = (byte)i; }

            for (int i = 0; i < 256; i++)
            {
                J = (K[I] + S[i] + J) % 256;
                Byte[] temp = swap_byte(S[i], S[J]);
                S[J] = temp[1];
                S[i] = temp[0];
                I = (I + 1) % K.Length;
            }

            int i2 = 0;
            int j = 0;
            int k = 0;

            // Each step swaps two S entries and XORs the data byte with the entry they index;
            // coder runs the same steps, so decoding is the same operation.
            for (Int32 i = 0; i < dat.Length; i++)
            {
                j = (j + 1) % 256;
                k = (S[j] + k) % 256;
                Byte[] temp = swap_byte(S[j], S[k]);
                S[j] = temp[0];
                S[k] = temp[1];
                i2 = (S[j] + S[k]) % 256;
                dat[i] ^= S[i2];
            }

            return dat;
        }

        /// <summary>
        /// Draws a fresh random 4-byte key for each packet, encrypts dat in place and returns the
        /// key followed by the ciphertext, 4 bytes longer than the input.
        /// </summary>
        private Byte[] coder(Byte[] dat)//кодирование RC4
        {
            Byte[] key = new Byte[4];
            using (RandomNumberGenerator rand = RandomNumberGenerator.Create())
                rand.GetBytes(key);

            Byte[] K = pjw_32(key);

            byte[] S = new byte[256];
            int I = 0;
            int J = 0;

            for (int i = 0; i < 256; i++) { S[i] = (byte)i; }

            for (int i = 0; i < 256; i++)
            {
                J = (K[I] + S[i] + J) % 256;
                byte[] temp = swap_byte(S[i], S[J]);
                S[J] = temp[1];
                S[i] = temp[0];
                I = (I + 1) % K.Length;
            }

            int i2 = 0;
            int j = 0;
            int k = 0;

            for (Int32 i = 0; i < dat.Length; i++)
            {
                j = (j + 1) % 256;
                k = (S[j] + k) % 256;
                Byte[] temp = swap_byte(S[j], S[k]);
                S[j] = temp[0];
                S[k] = temp[1];
                i2 = (S[j] + S[k]) % 256;
                dat[i] ^= S[i2];
            }

            Byte[] fullDat = new Byte[key.Length + dat.Length];
            for (Int32 i = 0; i < fullDat.Length; i++)
            {
                if (i < 4) fullDat[i] = key[i];
                else fullDat[i] = dat[i - 4];
            }

            return fullDat;
        }
        /// <summary>
        /// Returns the two bytes in swapped order, b then a; callers write them back into S.
        /// </summary>
        internal static Byte[] swap_byte(Byte a, Byte b)
        {
            Byte temp = a; a = b; b = temp;
            return new Byte[] { a, b };
        }

        #endregion encoder
    }
}
