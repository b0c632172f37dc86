using System;
namespace Dravonex.Checksums
{
    /// <summary>
    /// Один байт контрольной суммы
    /// </summary>
    public class CS1 : Checksum<byte>
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="data">Массив данных</param>
        public CS1(byte[] data)
            : base(data)
        { }

        /// <summary>
        /// Возвращает заначение по умолчанию для <see cref="Checksum{T}.initial"/>
        /// </summary>
        /// <returns>Значение по умолчанию для <see cref="Checksum{T}.initial"/></returns>
        public override Byte getDefaultInitial()
        {
            // Starts at zero, so an empty array sums to 0.
            return 0;
        }

        /// <summary>
        /// Добавляет байт в расчет
        /// </summary>
        /// <param name="value">Байт</param>
        public override void putByte(byte value)
        {
            // Byte addition wraps modulo 256: 0xF0 + 0x20 gives 0x10, the carry is discarded.
            crc += value;
        }

        /// <summary>
        /// Возвращает представление значения контрольной суммы в байтах
        /// </summary>
        /// <returns>Значение контрольной суммы в байтах</returns>
        public override byte[] getResultBytes()
        {
            // One byte, the low 8 bits of the plain sum.
            return new byte[] { crc };
        }
    }
}
