// Stand-in for the registration API server: console host of RegistrationApiServer (see RegistrationApiServer.cs).
using System;
using System.Threading;

namespace RegistrationApi
{
    static class Program
    {
        /// <summary>RegistrationApiServer.exe [--port 8090] --user U --password P</summary>
        static int Main(string[] args)
        {
            string port = "8090", user = null, password = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
                switch (args[i])
                {
                    case "--port": port = args[i + 1]; break;
                    case "--user": user = args[i + 1]; break;
                    case "--password": password = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine("Неизвестный параметр " + args[i]);
                        return 1;
                }
            if (user == null || password == null)
            {
                Console.Error.WriteLine("Нужны --user и --password");
                return 1;
            }
            var server = new RegistrationApiServer(int.Parse(port), user, password);
            server.Log += text => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + text);
            server.Start();
            Console.WriteLine("Сервер регистрации (имитатор): http://{0}, пользователь {1}", server.Address, user);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
