/*
 * Tests the server lifecycle, the licence refusal on the service and tray starts, settings
 * persistence and the scheduler worker. Every test uses the one server held by the collection
 * fixture. A test that stops it restarts it in finally through EnsureStarted, so later tests find
 * it running. SavedSettings snapshots Settings.Default, config.cfg and UseLightnessBS when it is
 * constructed and writes them back on Dispose, so tests that call Save leave the stored settings
 * as they found them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using PowerExt;
using PowerHttpServer.Properties;
using PowerHttpServer.Scheduler;
using Xunit;

namespace PowerHttpServer.Tests
{
    /// <summary>The server's start and stop, licence refusal, saved settings, scheduler worker.</summary>
    [Collection("server")]
    public class ServerCoreTests
    {
        readonly ServerFixture f;
        public ServerCoreTests(ServerFixture f) { this.f = f; f.EnsureStarted(); }

        /// <summary>
        /// Counts log rows whose text equals the given text exactly. All rows are loaded first and
        /// counted in memory. Tests compare counts before and after, because the table keeps rows
        /// from earlier starts.
        /// </summary>
        internal static int Logged(dbPowerExtDataContext db, string text) => db.Query<api_logging>().ToList().Count(l => l.data == text);

        [Fact]
        public void Start_ConnectsCreatesRootAndAdminOnceLogsAndListens_StopEndsWorkersAndListener()
        {
            // The texts must match the server's log messages character for character, or Logged
            // counts nothing.
            const string started = "Cервер запущен.", stopped = "Сервер остановлен.";
            int startedBefore, stoppedBefore;
            // The counts are taken before stopping, while Stg is still set; after the stop it is
            // null, as asserted below.
            using (var db = dbPowerExtDataContext.PowerExt(DravonexPowerHttpServer.Stg))
            {
                startedBefore = Logged(db, started);
                stoppedBefore = Logged(db, stopped);
            }
            // Ui.Get reads the server's private queueWorker field, so the test can watch the
            // worker end and begin again.
            var queue = Ui.Get<BackgroundWorker>(f.Server, "queueWorker");
            Assert.True(queue.IsBusy);
            // The finally restarts the shared server whatever fails here.
            try
            {
                // Stopping must clear Stg, close the listener so a connect is refused, and let the
                // queue worker finish within 20 s.
                Ui.Run(f.Server.Stoping);
                Assert.False(f.Server.IsWorking);
                Assert.Null(DravonexPowerHttpServer.Stg);
                Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, f.Port));
                Assert.True(SpinWait.SpinUntil(() => !queue.IsBusy, 20000));

                // After a second start, Root (type 3) and Admin (type 1) must each exist once, so
                // starting again does not create the accounts twice.
                Ui.Run(f.Server.Start);
                Assert.True(f.Server.IsWorking);
                Assert.True(queue.IsBusy);
                Assert.Equal(HttpStatusCode.OK, f.Send(HttpMethod.Get, "api/admin/state", f.AdminToken).StatusCode);
                using (var db = dbPowerExtDataContext.PowerExt(DravonexPowerHttpServer.Stg))
                {
                    List<user_accounts> users = db.Query<user_accounts>().ToList();
                    Assert.Single(users, u => u.Login == "Root" && u.account_type == 3);
                    Assert.Single(users, u => u.Login == "Admin" && u.account_type == 1);
                    // This test caused exactly one start and one stop, so each count grows by one.
                    Assert.Equal(startedBefore + 1, Logged(db, started));
                    Assert.Equal(stoppedBefore + 1, Logged(db, stopped));
                    Assert.NotEqual(0, Logged(db, "Lora-сервер подключен."));
                }

                // the settings dialog sets another protocol on the running server, then stops it
                using (new SavedSettings(f))
                {
                    // The protocol change is undone by SavedSettings on dispose. The server is
                    // stopped inside the block, and the finally starts it again.
                    DravonexPowerHttpServer.WanProtokol = LoraWanProtokol.ERTelecom;
                    Ui.Run(f.Server.Stoping);
                    Assert.False(f.Server.IsWorking);
                }
            }
            finally { Ui.Run(f.EnsureStarted); }
        }

        [Fact]
        public void LicenceRefusal_StopsTheServiceStartWithItsMessage()
        {
            // OnStart is invoked by reflection, so its exception arrives wrapped in
            // TargetInvocationException. The finally points the static This back at the fixture's
            // server, which the other tests reach through it.
            var service = new DravonexPowerHttpServer();
            try
            {
                var e = Assert.Throws<TargetInvocationException>(() => Ui.Call(service, "OnStart", new object[] { new string[0] }));
                Assert.Equal("Модуль не зарегистрирован в ключе Энергоресурсов.", e.InnerException.Message);
                Assert.False(service.IsWorking);
            }
            finally { DravonexPowerHttpServer.This = f.Server; }
        }

        [Fact]
        public void LicenceRefusal_StopsTheTrayStartWithItsMessage() => Ui.Run(() =>
        {
            using (new SavedSettings(f))
            using (var form = new MainForm((DravonexPowerHttpServer) null))
            {
                string text = Ui.Modal(() => Ui.Call(form, "Main_Load", form, EventArgs.Empty));
                Assert.Equal("Модуль не зарегистрирован в ключе Энергоресурсов.", text);
                Assert.Null(Ui.Get<DravonexPowerHttpServer>(form, "server"));
                Assert.Same(f.Server, DravonexPowerHttpServer.This);
            }
        });

        [Fact]
        public void SettingsSaved_AreTheSettingsLoadedOnTheNextStart()
        {
            using (new SavedSettings(f))
            {
                // Values are saved, then overwritten in memory. Reload and LoadSettings must bring
                // the saved ones back. TimeQueueFrom is compared by time of day only.
                DravonexPowerHttpServer.WanCounts = 7;
                DravonexPowerHttpServer.TimeQueueFrom = new DateTime(2000, 1, 1, 17, 30, 0);
                DravonexPowerHttpServer.TwitchGroups = new List<int> { 3, 5 };
                DravonexPowerHttpServer.UseLightnessBS = true;     // this and LightnessMAC are kept in config.cfg only
                DravonexPowerHttpServer.LightnessMAC = new Dictionary<string, List<string>> { ["AABBCCDD"] = new List<string> { "0011", "0022" } };
                Settings.Default.Save();

                DravonexPowerHttpServer.WanCounts = 1;
                DravonexPowerHttpServer.TwitchGroups = new List<int>();
                DravonexPowerHttpServer.UseLightnessBS = false;
                DravonexPowerHttpServer.LightnessMAC = new Dictionary<string, List<string>>();
                // Reload rereads the stored settings and drops the in-memory changes. LoadSettings
                // then copies them into the server's statics.
                Settings.Default.Reload();
                f.Server.LoadSettings();

                Assert.Equal(7, DravonexPowerHttpServer.WanCounts);
                Assert.Equal(new TimeSpan(17, 30, 0), DravonexPowerHttpServer.TimeQueueFrom.TimeOfDay);
                Assert.Equal(new[] { 3, 5 }, DravonexPowerHttpServer.TwitchGroups);
                Assert.True(DravonexPowerHttpServer.UseLightnessBS);
                Assert.Equal(new[] { "0011", "0022" }, DravonexPowerHttpServer.LightnessMAC["AABBCCDD"]);
            }
        }

        [Fact]
        public void SettingsSaved_AreReadByTheNextProcessOnTheProgramsConfig()
        {
            // each process of the program: an application domain on the program's config file that has run
            // its Main ("install" does nothing), so the settings are kept for the program as in its own process
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PowerHttpServer.exe");
            // Each call makes an application domain that reads the program's own exe.config and
            // runs its Main with "install".
            Func<AppDomain> process = () =>
            {
                AppDomain d = AppDomain.CreateDomain("PowerHttpServer", null, new AppDomainSetup
                    { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = exe + ".config" });
                d.ExecuteAssembly(exe, new[] { "install" });
                return d;
            };
            // Both domains exist before the save, so the read in next shows what first stored, not
            // what next loaded at creation.
            AppDomain first = process(), next = process();
            try
            {
                first.DoCallBack(SavePortAndBands);
                next.DoCallBack(ReadAndResetPortAndBands);
                // The expected text is the port, a space, then the stored JSON, as
                // ReadAndResetPortAndBands joins them.
                Assert.Equal("8123 [{\"Dimming\":40,\"Min\":0,\"Max\":30}]", next.GetData("read"));
            }
            finally
            {
                // Unloads both domains even when an assertion fails.
                AppDomain.Unload(first);
                AppDomain.Unload(next);
            }
        }

        /// <summary>
        /// Runs inside the first domain through DoCallBack, so it changes that domain's
        /// Settings.Default and not the test's own. It is static because DoCallBack takes no
        /// captured state.
        /// </summary>
        static void SavePortAndBands()
        {
            Settings.Default.Port = 8123;
            Settings.Default.LightnessDimming = "[{\"Dimming\":40,\"Min\":0,\"Max\":30}]";
            Settings.Default.Save();
        }

        /// <summary>
        /// Hands the values back through domain data read by GetData. Reset then returns the stored
        /// settings to their defaults, so the port does not stay saved for the program.
        /// </summary>
        static void ReadAndResetPortAndBands()
        {
            AppDomain.CurrentDomain.SetData("read", Settings.Default.Port + " " + Settings.Default.LightnessDimming);
            Settings.Default.Reset();
        }

        [Fact]
        public void SchedulerWorker_RunsTheDueJob_LampOnReachesTheDevice() => Ui.Run(() =>
        {
            string dev = "0B" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper();
            using (var db = dbPowerExtDataContext.PowerExt(DravonexPowerHttpServer.Stg))
            {
                var job = new Schedule(new api_Scheduler(db) { name = "job " + dev })
                {
                    ScheduleType = schedule_type.lamp_on, Periodic = JobPeriodicType.Periodic, ExecTime = TimeSpan.FromSeconds(2),
                    Enable = true, Request = new JObject { ["devaddr"] = dev }.ToString()
                };
                job.Save();
                try
                {
                    // RunScheduler starts the worker, and scheduleIsWork shows it running. The job
                    // is due 2 s later and must reach the LoRa server as a downlink for dev.
                    f.Server.RunScheduler();
                    Assert.True(Ui.WaitFor(() => DravonexPowerHttpServer.scheduleIsWork));
                    Assert.True(Ui.WaitFor(() => f.Lora.Downlinks.Any(d => (string) d["devaddr"] == dev)));
                    Assert.StartsWith("070A0501", (string) f.Lora.Downlinks.First(d => (string) d["devaddr"] == dev)["body"]["data"]);
                    job.Refresh();
                    // Last_Execute within the last minute shows that the run was recorded on the
                    // job row.
                    Assert.True(job.Last_Execute > DateTime.Now.AddMinutes(-1));
                    f.Server.StopScheduler();
                    Assert.False(DravonexPowerHttpServer.scheduleIsWork);
                }
                finally
                {
                    // The job is disabled and saved before the worker stops, so it is not run
                    // again. Queue entries for dev are removed under LockObj, the lock held around
                    // CurrentQueue.
                    job.Enable = false;
                    job.Save();
                    f.Server.StopScheduler();
                    job.Remove();
                    lock (f.Server.LockObj) DravonexPowerHttpServer.CurrentQueue.RemoveAll(q => q.DevAddr == dev);
                }
            }
        });
    }

    /// <summary>Puts back what Settings.Default.Save() in a test changes: the settings, the server's statics, config.cfg.</summary>
    sealed class SavedSettings : IDisposable
    {
        /// <summary>
        /// config.cfg lives under the common application data folder. UseLightnessBS and
        /// LightnessMAC are kept there and not in Settings.
        /// </summary>
        internal static readonly string Cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Northbridge Labs", "APIServer", "config.cfg");
        readonly ServerFixture f;
        /// <summary>
        /// Snapshots every setting by name when the object is constructed, before the test changes
        /// anything.
        /// </summary>
        readonly Dictionary<string, object> values = Settings.Default.Properties.Cast<SettingsProperty>().ToDictionary(p => p.Name, p => Settings.Default[p.Name]);
        /// <summary>
        /// null records that the file did not exist, so Dispose deletes it instead of writing it.
        /// </summary>
        readonly string cfg = File.Exists(Cfg) ? File.ReadAllText(Cfg) : null;
        readonly bool bs = DravonexPowerHttpServer.UseLightnessBS;

        public SavedSettings(ServerFixture f) { this.f = f; }

        public void Dispose()
        {
            // The values are written back and saved, and LoadSettings copies them into the
            // statics. UseLightnessBS is restored last, from its own snapshot.
            foreach (KeyValuePair<string, object> v in values) Settings.Default[v.Key] = v.Value;
            Settings.Default.Save();
            if (cfg == null) File.Delete(Cfg); else File.WriteAllText(Cfg, cfg);
            f.Server.LoadSettings();
            DravonexPowerHttpServer.UseLightnessBS = bs;
        }
    }
}
