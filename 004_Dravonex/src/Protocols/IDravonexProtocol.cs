namespace Dravonex.Protocols
{
    /// <summary>
    /// Описывает способ реализации протоколов устройств
    /// </summary>
    public interface IDravonexProtocol
    {
        /// <summary>
        /// Адрес назначения
        /// </summary>
        ulong DestAddress { get; }

        /// <summary>
        /// Адрес источника
        /// </summary>
        ulong SourceAddress { get; }

        /// <summary>
        /// Код поля
        /// </summary>
        byte Code { get; set; }

        /// <summary>
        /// Данные
        /// </summary>
        byte[] Data { get; set; }

        /// <summary>
        /// Контрольная сумма пакета
        /// </summary>
        byte[] CRC { get; }

        /// <summary>
        /// Весь пакет
        /// </summary>
        byte[] FullBytes { get; }

        /// <summary>
        /// Тип протокола
        /// </summary>
        ProtocolType Protocol { get; }

        /// <summary>
        /// Длина адресов в протоколе
        /// </summary>
        byte AdressLength { get; }

        /// <summary>
        /// Был ли пакет загружен с ошибкой
        /// </summary>
        bool ErrorOnLoad { get; }

        /// <summary>
        /// Обновляет контрольную сумму
        /// </summary>
        void Refresh();

        /// <summary>
        /// Проверяет контрольную сумму
        /// </summary>
        bool CheckCrc();

        /// <summary>
        /// Проверяет ответ
        /// </summary>
        bool CheckAnswer(byte[] buffer, out int start_index, out int length, out IDravonexProtocol answer, bool AnotherNet = false, int destAdr = -1);

        /// <summary>
        /// Возвращает массив байт для отправки
        /// </summary>
        /// <param name="byte_staffing">Применять ли байт-стаффинг</param>
        /// <returns>Массив байт для отправки</returns>
        byte[] GetBytes4Send(bool byte_staffing = true);
    }
}
