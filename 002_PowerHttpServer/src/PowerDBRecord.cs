using System;

namespace PowerHttpServer
{
    /// <summary>
    ///     Запись архива: время и значения запрошенных параметров
    /// </summary>
    public struct PowerDBRecord
    {
        public DateTime datetime;
        public double[] data;
    }
}
