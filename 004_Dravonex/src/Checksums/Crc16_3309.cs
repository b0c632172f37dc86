using System;
using System.Text;

namespace Dravonex.Checksums
{
    /// <summary>
    /// Контрольная сумма CRC16
    /// </summary>
    public class Crc16_3309 : Checksum<UInt16>
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public Crc16_3309()
            : base()
        { }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="array">Массив, по которому производится расчет</param>
        public Crc16_3309(byte[] array)
            : base(array)
        {
            // Final XOR applies only in this constructor; the parameterless one plus putBytes
            // gives the un-inverted value.
            crc = (ushort)(crc ^ 0xFFFF);
        }

        /// <summary>
        /// Возвращает заначение по умолчанию для <see cref="Checksum{T}.initial"/>
        /// </summary>
        /// <returns>Значение по умолчанию для <see cref="Checksum{T}.initial"/></returns>
        public override UInt16 getDefaultInitial()
        {
            // Register starts all ones; together with the final inversion an empty array gives
            // 0x0000.
            return 0xFFFF;
        }

        /// <summary>
        /// Добавляет байт в расчет
        /// </summary>
        /// <param name="value">Байт</param>
        public override void putByte(byte value)
        {
            // Byte-wise reflected update without a table, each byte mixed with the low half of the
            // register.
            byte data = (byte)(value ^ (byte)(crc & 0x00FF));
            data = (byte)(data ^ (data << 4));
            // The shifts combine the data byte at offsets 3, 8 and -4 with the old high byte;
            // intermediate casts keep the result 16-bit.
            crc = (ushort)(((ushort)(data << 3) ^ (ushort)(data << 8) ^ (ushort)(crc >> 8)) ^ (ushort)(data >> 4));
        }

        /// <summary>
        /// Возвращает представление значения контрольной суммы в байтах
        /// </summary>
        /// <returns>Значение контрольной суммы в байтах</returns>
        public override byte[] getResultBytes()
        {
            // Low byte first on little-endian hosts, matching the reflected register.
            return BitConverter.GetBytes(crc);
        }
    }
}
