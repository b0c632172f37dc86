namespace Dravonex.Protocols
{
    /// <summary>
    /// Тип протокола
    /// </summary>
    public enum ProtocolType
    {
        /// <summary>
        /// Переменный формат
        /// </summary>
        Variable = -1,

        /// <summary>
        /// Бинарный закрытый формат
        /// </summary>
        BIN = 0,

        /// <summary>
        /// ASCII
        /// </summary>
        ASCII = 1,

        /// <summary>
        /// Протокол ПКУ
        /// </summary>
        ПКУ = 2,

        /// <summary>
        /// Бинарный открытый формат
        /// </summary>
        BIN2 = 3
    }
}
