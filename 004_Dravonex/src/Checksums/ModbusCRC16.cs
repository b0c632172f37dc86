using System;
using System.Text;

namespace Dravonex.Checksums
{
    /// <summary>
    /// Reflected CRC-16 with polynomial 0xA001, initial 0xFFFF, no final XOR.
    /// </summary>
    public class ModbusCRC16 : Checksum<UInt16>
    {
        public ModbusCRC16()
            : base()
        { }

        public ModbusCRC16(UInt16 initval)
            : base(initval)
        { }

        public ModbusCRC16(byte[] array)
            : base(array)
        { }

        public ModbusCRC16(UInt16 initval, byte[] array)
            : base(initval, array)
        { }

        /// <summary>
        /// Возвращает заначение по умолчанию для <see cref="Checksum{T}.initial"/>
        /// </summary>
        /// <returns>Значение по умолчанию для <see cref="Checksum{T}.initial"/></returns>
        public override UInt16 getDefaultInitial()
        {
            return 0xFFFF;
        }

        /// <summary>
        /// Добавляет байт в расчет
        /// </summary>
        /// <param name="value">Байт</param>
        public override void putByte(byte value)
        {
            // The byte enters the low half because bits leave from bit 0.
            crc = (UInt16)(crc ^ value);
            for (int i = 0; i < 8; i++)
            {
                if ((crc & 0x001) == 0)
                    crc >>= 1;
                else
                {
                    // Shift comes first, then the polynomial; the reverse order gives a different
                    // result.
                    crc >>= 1;
                    crc = (UInt16)(crc ^ 0xA001);
                }
            }

        }

        /// <summary>
        /// Возвращает представление значения контрольной суммы в байтах
        /// </summary>
        /// <returns>Значение контрольной суммы в байтах</returns>
        public override byte[] getResultBytes()
        {
            // On little-endian hosts the low byte comes first, as Modbus frames send it.
            return BitConverter.GetBytes(crc);
        }
    }
}
