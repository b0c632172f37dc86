namespace Dravonex.Checksums
{
    /// <summary>
    /// Reflected CRC-8 with polynomial 0x8C, processed least significant bit first.
    /// </summary>
    public class DallasCRC8 : Checksum<byte>
    {

        public DallasCRC8()
            : base()
        { }

        public DallasCRC8(byte initval)
            : base(initval)
        { }

        public DallasCRC8(byte[] array)
            : base(array)
        { }

        public DallasCRC8(byte initval, byte[] array)
            : base(initval, array)
        { }

        /// <summary>
        /// Возвращает заначение по умолчанию для <see cref="Checksum{T}.initial"/>
        /// </summary>
        /// <returns>Значение по умолчанию для <see cref="Checksum{T}.initial"/></returns>
        public override byte getDefaultInitial()
        {
            // Starts at zero, so an empty array gives 0x00.
            return 0x00;
        }

        /// <summary>
        /// Добавляет байт в расчет
        /// </summary>
        /// <param name="value">Байт</param>
        public override void putByte(byte value)
        {
            for (int bit = 0; bit < 8; bit++)
            {
                // Compares the low bits of register and data before both are shifted.
                byte temp = (byte)(crc ^ value);
                crc >>= 1;
                // value is a local copy; shifting it does not touch the caller's data.
                value >>= 1;
                // Polynomial applied only when the bits differed.
                if ((temp & 0x01) != 0)
                    crc ^= 0x8C;
            }
        }

        /// <summary>
        /// Возвращает представление значения контрольной суммы в байтах
        /// </summary>
        /// <returns>Значение контрольной суммы в байтах</returns>
        public override byte[] getResultBytes()
        {
            return new byte[] { crc };
        }
    }
}
