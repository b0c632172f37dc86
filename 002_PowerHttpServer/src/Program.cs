using System;
#if DEBUG
using System.Windows.Forms;
#else
using System.ServiceProcess;
#endif

namespace PowerHttpServer
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                if(args[0].ToLower() == "install")
                {

                }
                else if (args[0].ToLower() == "uninstall")
                {
                }
                else
                {
                    string selfurl = null;
                    int port = 80;
                    string dbId = null;

                    for (int i = 0; i < args.Length; i++)
                    {
                        string s = args[i];

                        if (s.StartsWith("/url:"))
                            selfurl =  s.Substring("/url:".Length);
                        else if (s.StartsWith("/port:"))
                        {
                            s = s.Substring("/port:".Length);
                            int p;
                            if (int.TryParse(s, out p))
                                port = p;
                        }
                        else if (s.StartsWith("/dbid:"))
                            dbId = s.Substring("/dbid:".Length);
                    }
#if DEBUG
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                        Application.Run(new MainForm(selfurl, port, dbId));
#else
                    ServiceBase[] ServicesToRun;
                    ServicesToRun = new ServiceBase[] 
                    { 
                        new DravonexPowerHttpServer(selfurl, port, dbId),
                    };
                    ServiceBase.Run(ServicesToRun);
#endif
                }
            }
            else
            {
#if DEBUG
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm((DravonexPowerHttpServer)null));
#else
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] 
                { 
                    new DravonexPowerHttpServer(),
                };
                ServiceBase.Run(ServicesToRun);
#endif
            }
        }
    }
}
