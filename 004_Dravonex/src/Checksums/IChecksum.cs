namespace Dravonex.Checksums
{
    /// <summary>
    /// Internal, so outside the assembly checksums are used through Checksum&lt;T&gt;.
    /// </summary>
    internal interface IChecksum<T>
    {
        /// <summary>
        /// Возвращает заначение по умолчанию для <see cref="Checksum{T}.initial"/>
        /// </summary>
        /// <returns>Значение по умолчанию для <see cref="Checksum{T}.initial"/></returns>
        T getDefaultInitial();

        /// <summary>
        /// Добавляет байт в расчет
        /// </summary>
        /// <param name="value">Байт</param>
        void putByte(byte value);

        /// <summary>
        /// Добавляет массив байт в расчет
        /// </summary>
        /// <param name="array">Массив байт</param>
        void putBytes(byte[] array);

        /// <summary>
        /// Возвращает результат расчета контрольной суммы
        /// </summary>
        /// <returns>Результат расчета контрольной суммы</returns>
        T getResult();

        /// <summary>
        /// Возвращает представление значения контрольной суммы в байтах
        /// </summary>
        /// <returns>Значение контрольной суммы в байтах</returns>
        byte[] getResultBytes();
    }
}
