// Example: a session with a SmartOn meter over TCP through the SmartOn driver.
// SmartOnExample.exe [host=127.0.0.1] [port=4001] [address=5] [password=01010101]
using System;
using Dravonex;
using Dravonex.Devices.SmartOn;

/// <summary>
/// Opens a socket stream to a meter, identifies it, prints its identity and a fixed set of current
/// readings, then sets its clock and closes the stream. The four positional arguments (host, port,
/// address, password) each fall back to a default when absent. The exit code is 0 only when the
/// readings came back and the clock was set.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        string host = args.Length > 0 ? args[0] : "127.0.0.1";
        int port = args.Length > 1 ? int.Parse(args[1]) : 4001;
        var io = new IOStream(ConnectionType.Socket, host, port, 3000);
        var meter = new SmartOn
        {
            NetAdress = args.Length > 2 ? byte.Parse(args[2]) : (byte)5,
            DefPass = args.Length > 3 ? args[3] : "01010101",
            AccType = SmartOn.AccessType.Пользователь
        };
        try
        {
            string msg;
            // InitMeter runs only when OpenConnect succeeded. When OpenExchange is set, the meter
            // was not recognised, so the stream's ErrorMessage is shown instead of the connect
            // message.
            if (!meter.OpenConnect(io, out msg) || !meter.InitMeter(io))
            {
                Console.WriteLine("Ошибка: " + (meter.OpenExchange ? "счётчик не опознан " + io.ErrorMessage : msg));
                return 1;
            }
            Console.WriteLine("{0}; версия: {1}, ревизия {2}, серийный номер {3}, исполнение {4}",
                msg, meter.Version, meter.Revision, meter.Serial, meter.Kind);
            var readings = meter.ActualReadings(io, ActualReadings.Apl, ActualReadings.A1pl, ActualReadings.A2pl,
                ActualReadings.Rpl, ActualReadings.U, ActualReadings.I, ActualReadings.F, ActualReadings.A,
                ActualReadings.kS, ActualReadings.tariff);
            if (readings == null)
                Console.WriteLine("Показания не прочитаны");
            else
                foreach (var r in readings)
                    Console.WriteLine("  {0,-6} = {1}", r.Key, r.Value);
            DateTime? set = meter.SetDateTime(io);
            Console.WriteLine(set.HasValue ? "Часы счётчика установлены: " + set.Value.ToString("dd.MM.yyyy HH:mm:ss") : "Часы не установлены");
            return readings != null && set.HasValue ? 0 : 1;
        }
        finally
        {
            // Runs on the early failure return, on the normal return and on any exception inside
            // the try.
            io.Close();
        }
    }
}
