namespace PowerHttpServer.Scheduler
{
    /// <summary>
    ///     Тип периодического задания (хранится байтом в api_Scheduler.job_type)
    /// </summary>
    public enum schedule_type : byte
    {
        /// <summary>
        ///     Включение/выключение светильников по расписанию из csv-файла
        /// </summary>
        lamp_schedule = 0,

        /// <summary>
        ///     Включить светильники
        /// </summary>
        lamp_on = 1,

        /// <summary>
        ///     Выключить светильники
        /// </summary>
        lamp_off = 2,

        /// <summary>
        ///     Перевести светильники в автоматический режим
        /// </summary>
        lamp_auto = 3
    }

    /// <summary>
    ///     Периодичность задания (хранится в api_Scheduler.periodic_type)
    /// </summary>
    public enum JobPeriodicType : short
    {
        Periodic = 0,
        Dayly = 1
    }
}
