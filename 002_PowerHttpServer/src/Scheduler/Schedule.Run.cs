/*
 * Runs a scheduler job that sets lamp mode. Run maps the job type to mode 1 (on), 0 (off) or 2
 * (auto). For any other type it reads the csv file, works out on or off from today's times and
 * copies the file to CurrentScheduleFile. It then resolves target addresses and sends the mode to
 * each one on a background worker. Last_Execute is set and saved as soon as the worker starts, not
 * when sending ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Xpo;
using Newtonsoft.Json.Linq;
using PowerExt;
using PowerHttpServer.Controllers;

namespace PowerHttpServer.Scheduler
{
    public partial class Schedule
    {
        /// <summary>
        ///     Файл расписания, который отдаёт api/ixlavia_device/sheduler
        /// </summary>
        public const string CurrentScheduleFile = "current_scheduler.csv";

        private BackgroundWorker backWork;

        /// <summary>
        ///     Параметры задания из Request: {"all":bool,"devaddr":"...","file":"...","devices":[id,...]}
        /// </summary>
        public JObject Parameters
        {
            // Request is parsed again on every access, so changes to the returned object are not
            // kept. Invalid JSON throws here.
            get { return string.IsNullOrEmpty(Request) ? new JObject() : JObject.Parse(Request); }
        }

        /// <summary>
        ///     Запуск задания: режим светильников (0 - выкл, 1 - вкл, 2 - авто) ставится в очередь
        ///     каждому адресу задания. false - задание не выполнено (предыдущий запуск не закончен,
        ///     нет Lora-сервера, нет адресов или расписания).
        /// </summary>
        public bool Run()
        {
            // One worker per job instance: a run is refused while the previous send loop is still
            // busy.
            if (backWork != null && backWork.IsBusy) return false;
            if (DravonexPowerHttpServer.digest == null) return false;

            JObject prm = Parameters;
            byte mode;
            switch (ScheduleType)
            {
                case schedule_type.lamp_on:
                    mode = 1;
                    break;
                case schedule_type.lamp_off:
                    mode = 0;
                    break;
                case schedule_type.lamp_auto:
                    mode = 2;
                    break;
                // Every type not listed above is treated as a schedule file. A missing path or
                // file makes Run return false before anything is sent.
                default:
                    string file = (string)prm["file"];
                    if (string.IsNullOrEmpty(file) || !File.Exists(file)) return false;
                    string[] csv = File.ReadAllLines(file);
                    var sched = new schedule_ixlavia(csv);
                    TimeSpan now = DateTime.Now.TimeOfDay;
                    TimeSpan? off = sched.Off(DateTime.Today);
                    TimeSpan? on = sched.On(DateTime.Today);
                    // до утреннего выключения или после вечернего включения светильник горит
                    mode = (byte)((off.HasValue && now < off.Value) || (on.HasValue && now >= on.Value) ? 1 : 0);
                    // Overwrites the copy in the startup folder on each file-based run, before any
                    // address check.
                    File.WriteAllLines(Path.Combine(Application.StartupPath, CurrentScheduleFile), csv);
                    break;
            }

            string[] addrs = Addresses(prm);
            // With no addresses, Run returns false before a worker is created, and Last_Execute
            // stays unchanged.
            if (addrs.Length == 0) return false;

            backWork = new BackgroundWorker();
            // The loop captures addrs and mode. An exception from SendMode ends the loop, and the
            // remaining addresses are skipped.
            backWork.DoWork += (s, e) =>
            {
                foreach (string devaddr in addrs)
                    Ixlavia_DeviceController.SendMode(devaddr, mode, false);
            };
            backWork.RunWorkerCompleted += (s, e) =>
            {
                // Worker errors are reported through Feedback, because an exception in DoWork is
                // not rethrown to Run.
                if (e.Error != null) DravonexPowerHttpServer.Feedback(e.Error);
            };
            backWork.RunWorkerAsync();

            Last_Execute = DateTime.Now;
            Save();
            return true;
        }

        /// <summary>
        ///     Адреса задания: указанный DevAddr, иначе все устройства ("all") или отмеченные
        /// </summary>
        private string[] Addresses(JObject prm)
        {
            // A non-empty devaddr takes precedence and ignores both "all" and "devices".
            string devaddr = ((string)prm["devaddr"] ?? "").Trim();
            if (devaddr != "") return new[] { devaddr };

            // All devices are loaded, then filtered in memory by the saved id set unless "all" is
            // true.
            IEnumerable<acc_RealDevice> devices = _scheduler.Session.Query<acc_RealDevice>().ToList();
            if (!((bool?)prm["all"] ?? false))
            {
                var ids = new HashSet<int>((prm["devices"] ?? new JArray()).Select(t => (int)t));
                devices = devices.Where(d => ids.Contains(d.Id_RealDevice));
            }
            // A device's code is used as its address. Empty codes are dropped and duplicate codes
            // are sent once.
            return devices.Select(d => d.code).Where(c => !string.IsNullOrEmpty(c)).Distinct().ToArray();
        }
    }
}
