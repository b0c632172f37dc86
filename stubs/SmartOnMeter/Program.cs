// Stand-in for a SmartOn electricity meter on a TCP line: console host of Meter (see Meter.cs).
using System;
using System.Threading;

namespace SmartOnMeter
{
    static class Program
    {
        /// <summary>SmartOnMeter.exe [port=4001] [address=5] [serial=12345678]</summary>
        static void Main(string[] args)
        {
            var meter = new Meter(args.Length > 0 ? int.Parse(args[0]) : 4001);
            if (args.Length > 1) meter.Address = byte.Parse(args[1]);
            if (args.Length > 2) meter.Serial = uint.Parse(args[2]);
            meter.Log += text => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + text);
            meter.Start();
            Console.WriteLine("Счётчик SmartOn (имитатор): 127.0.0.1:{0}, адрес {1}, серийный номер {2}, пароль пользователя {3}",
                meter.Port, meter.Address, meter.Serial, meter.UserPass);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
