// Stand-in for the LoRa network server: console host of LoraNetworkServer (see LoraNetworkServer.cs).
using System;
using System.Threading;

namespace LoraNetwork
{
    static class Program
    {
        /// <summary>
        /// LoraNetworkServer.exe [--port 8080] [--user U --password P] [--uplink http://127.0.0.1:8000/uplink] [--uplink-format thingpark]
        /// Without --user the API is served without auth (protocol DravonexApi). For ER-Telecom (protocol ERTelecom) the
        /// token's client_id is "ertelecom-api/"+U and its secret P; uplinks go as ThingPark JSON with --uplink-format thingpark.
        /// </summary>
        static int Main(string[] args)
        {
            string port = "8080", user = null, password = null, uplink = null, format = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
                switch (args[i])
                {
                    case "--port": port = args[i + 1]; break;
                    case "--user": user = args[i + 1]; break;
                    case "--password": password = args[i + 1]; break;
                    case "--uplink": uplink = args[i + 1]; break;
                    case "--uplink-format": format = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine("Неизвестный параметр " + args[i]);
                        return 1;
                }
            var server = new LoraNetworkServer(int.Parse(port), user, password, uplink) { UplinkFormat = format };
            server.Log += text => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + text);
            server.Start();
            Console.WriteLine("LoRa-сервер (имитатор): {0}, {1}, uplink -> {2} {3}", server.Url,
                string.IsNullOrEmpty(user) ? "без авторизации" : "Digest и ThingPark, пользователь " + user, uplink ?? "не задан", format);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
