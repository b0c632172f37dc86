namespace Dravonex.Protocols
{
    /// <summary>
    /// Результат
    /// </summary>
    public enum Result
    {
        /// <summary>
        /// Успешно
        /// </summary>
        Success = 0,

        /// <summary>
        /// Неверная команда (код поля)
        /// </summary>
        InvalidCommand = 1,

        /// <summary>
        /// Неверные данные
        /// </summary>
        InvalidData = 2,

        /// <summary>
        /// Неверный режим
        /// </summary>
        InvalidMode = 3,

        /// <summary>
        /// Данные отсутствуют
        /// </summary>
        NoData = 4,

        /// <summary>
        /// Устройство занято
        /// </summary>
        DeviceIsBusy = 5,

        /// <summary>
        /// Устройство недоступно
        /// </summary>
        DeviceIsBroken = 6,

        /// <summary>
        /// Неверный формат данных
        /// </summary>
        InvalidFormat = 7,

        /// <summary>
        /// Отказано в доступе
        /// </summary>
        AccessLevelError = 8,

        /// <summary>
        /// Недоступная команда
        /// </summary>
        NotImplemented = 9
    }
}
