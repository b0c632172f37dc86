namespace Dravonex.Checksums
{
    /// <summary>
    /// Побитовое исключающее ИЛИ
    /// </summary>
    internal class BinCRC : Checksum<byte>
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="initval">Начальное значение</param>
        public BinCRC(byte initval)
            : base(initval)
        { }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="initval">Начальное значение</param>
        /// <param name="data">Массив данных</param>
        public BinCRC(byte initval, byte[] data)
            : base(initval, data)
        { }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="data">Массив данных</param>
        public BinCRC(byte[] data)
            : base(data)
        { }

        /// <summary>
        /// Возвращает заначение по умолчанию для <see cref="Checksum{T}.initial"/>
        /// </summary>
        /// <returns>Значение по умолчанию для <see cref="Checksum{T}.initial"/></returns>
        public override byte getDefaultInitial()
        {
            // A fresh BinCRC starts from 0xFF, so an empty array yields 0xFF, not zero; pass 0 as
            // initval for a plain XOR of the bytes.
            return 0xFF;
        }

        /// <summary>
        /// Добавляет байт в расчет
        /// </summary>
        /// <param name="value">Байт</param>
        public override void putByte(byte value)
        {
            // XOR is order-independent and self-inverse: a byte appearing twice cancels out, so
            // swapped or duplicated pairs go undetected.
            crc ^= value;
        }

        /// <summary>
        /// Возвращает представление значения контрольной суммы в байтах
        /// </summary>
        /// <returns>Значение контрольной суммы в байтах</returns>
        public override byte[] getResultBytes()
        {
            // Single byte, so the packet carries exactly one checksum byte.
            return new byte[] { crc };
        }
    }
}
