using System;
using System.Text;

namespace Dravonex.Checksums
{
    /// <summary>
    /// CRC16-CCITT
    /// </summary>
    public class Crc16_CCITT : Checksum<UInt16>
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="array">Массив, по которому выполняется расчет</param>
        public Crc16_CCITT(byte[] array)
            : base(array)
        { }

        /// <summary>
        /// Возвращает заначение по умолчанию для <see cref="Checksum{T}.initial"/>
        /// </summary>
        /// <returns>Значение по умолчанию для <see cref="Checksum{T}.initial"/></returns>
        public override UInt16 getDefaultInitial()
        {
            // Initial 0xFFFF with polynomial 0x1021, MSB-first, no final XOR.
            return 0xFFFF;
        }

        /// <summary>
        /// Возвращает представление значения контрольной суммы в байтах
        /// </summary>
        /// <returns>Значение контрольной суммы в байтах</returns>
        public override byte[] getResultBytes()
        {
            // BitConverter follows machine endianness, little-endian on Windows, so the low byte
            // comes first in the array.
            return BitConverter.GetBytes(crc);
        }

        /// <summary>
        /// Добавляет байт в расчет
        /// </summary>
        /// <param name="value">Байт</param>
        public override void putByte(byte value)
        {
            // The byte enters the high half because bits are shifted out from bit 15.
            crc ^= (UInt16)(value << 8);
            for (int i = 0; i < 8; i++)
                if ((crc & 0x8000) > 0)
                    crc = (UInt16)((crc << 1) ^ 0x1021);
                else
                    crc = (UInt16)(crc << 1);
        }

    }
}
