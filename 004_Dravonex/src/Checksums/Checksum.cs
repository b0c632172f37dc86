namespace Dravonex.Checksums
{
    /// <summary>
    /// Контрольная сумма
    /// </summary>
    /// <typeparam name="T">Тип контрольной суммы</typeparam>
    public abstract class Checksum<T> : IChecksum<T>
    {
        #region Protected members

        /// <summary>
        /// Начальное значение
        /// </summary>
        protected T initial;

        /// <summary>
        /// Рассчитанное значение контрольной суммы
        /// </summary>
        protected T crc;

        /// <summary>
        /// Добавляет байт в расчет
        /// </summary>
        /// <param name="value">Байт</param>
        public abstract void putByte(byte value);

        /// <summary>
        /// Возвращает представление значения контрольной суммы в байтах
        /// </summary>
        /// <returns>Значение контрольной суммы в байтах</returns>
        public abstract byte[] getResultBytes();

        #endregion

        #region Constructors

        /// <summary>
        /// Конструктор
        /// </summary>
        public Checksum()
        {
            // getDefaultInitial is virtual and runs here before the derived constructor body, so
            // overrides must not depend on derived fields.
            initial = getDefaultInitial();
            reset();
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="initval">Начальное значение</param>
        public Checksum(T initval)
        {
            // The caller's initval replaces the default, so reset always returns to this value,
            // not to getDefaultInitial.
            initial = initval;
            reset();
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="array">Массив, по которому выполняется расчет</param>
        public Checksum(byte[] array)
        {
            // Bytes are fed only after crc is set to initial; reversing these steps would start
            // the sum from the type's zero.
            initial = getDefaultInitial();
            reset();
            // A null array throws from the foreach; an empty array leaves crc equal to initial.
            putBytes(array);
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="initval">Начальное значение</param>
        /// <param name="array">Массив, по которому выполняется расчет</param>
        public Checksum(T initval, byte[] array)
        {
            initial = initval;
            reset();
            putBytes(array);
        }

        #endregion

        #region Public members

        /// <summary>
        /// Возвращает заначение по умолчанию для <see cref="initial"/>
        /// </summary>
        /// <returns>Значение по умолчанию для <see cref="initial"/></returns>
        public abstract T getDefaultInitial();

        /// <summary>
        /// Устанавливает crc равной initial
        /// </summary>
        public void reset()
        {
            // Call between packets; otherwise the next bytes accumulate onto the previous result.
            crc = initial;
        }

        /// <summary>
        /// Добавляет массив байт в расчет
        /// </summary>
        /// <param name="array">Массив байт</param>
        public void putBytes(byte[] array)
        {
            // Bytes are processed in array order; every algorithm here depends on that order
            // except the XOR and additive sums.
            foreach (byte value in array)
                putByte(value);
        }

        /// <summary>
        /// Возвращает результат расчета контрольной суммы
        /// </summary>
        /// <returns>Результат расчета контрольной суммы</returns>
        public T getResult()
        {
            // Returns the running value, so it can be read mid-calculation and is not final-XORed
            // here.
            return crc;
        }

        #endregion
    }
}
