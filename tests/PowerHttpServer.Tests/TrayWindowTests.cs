/*
 * Tests each tray window by calling its private event handlers through reflection, and supplies
 * the Ui helpers these tests share with TrayMenuTests. Ui.Run gives each test its own STA thread
 * and rethrows its failure on the test runner's thread. Ui.Modal starts a WinForms timer before
 * invoking a handler that shows a dialog. The dialog's modal loop pumps messages, so the timer
 * fires meanwhile and hands each newly shown window to a callback, or closes it. Results are
 * checked in database rows, in the server's static settings, and in the fixture's fake LoRa
 * downlinks. SavedSettings wraps the tests that change settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using PowerExt;
using PowerHttpServer.Properties;
using PowerHttpServer.Scheduler;
using Xunit;

namespace PowerHttpServer.Tests
{
    /// <summary>The tray menu's windows, driven through their own handlers (Xvfb).</summary>
    [Collection("server")]
    public class TrayWindowTests
    {
        readonly ServerFixture f;
        public TrayWindowTests(ServerFixture f) { this.f = f; f.EnsureStarted(); }

        /// <summary>
        /// Returns the prefix followed by six upper-case hex digits, e.g. "0C" + "1A2B3C" gives
        /// "0C1A2B3C".
        /// </summary>
        static string NewAddr(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper();

        /// <summary>
        /// Each query opens its own data context, which is disposed once ToList has materialized
        /// the rows.
        /// </summary>
        static List<T> All<T>()
        {
            using (var db = dbPowerExtDataContext.PowerExt(DravonexPowerHttpServer.Stg))
                return db.Query<T>().ToList();
        }

        /// <summary>
        /// Makes the single row whose bound item matches the current row, by selecting its first
        /// visible cell; Single throws when no row or more than one row matches.
        /// </summary>
        static void Focus(DataGridView grid, Func<object, bool> row) =>
            grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => r.DataBoundItem != null && row(r.DataBoundItem)).Cells.Cast<DataGridViewCell>().First(c => c.Visible);

        [Fact]
        public void SchedulerWindow_AddedJobIsStored_RunNowSendsIt_DeleteRemovesIt() => Ui.Run(() =>
        {
            // The device address and the job name are unique per run, so the stored job and its
            // downlink can be found.
            string dev = NewAddr("0C"), name = "job " + dev;
            try
            {
                using (var list = new FSchedulerList())
                {
                    list.Show();
                    Ui.Modal(() => Ui.Call(list, "mAdd_ItemClick", null, null), w =>
                    {
                        Ui.Get<ComboBoxEdit>(w, "cbJobType").EditValue = schedule_type.lamp_on;
                        Ui.Get<TextEdit>(w, "teName").Text = name;
                        Ui.Get<RadioButton>(w, "rbDayly").Checked = true;
                        Ui.Get<TimeSpanEdit>(w, "timePeriod").EditValue = new TimeSpan(20, 0, 0);
                        Ui.Get<TextBox>(w, "tbDevAddr").Text = dev;
                        Ui.Call(w, "bOk_Click", null, EventArgs.Empty);
                    });
                    // Single also proves the job was stored exactly once.
                    api_Scheduler job = All<api_Scheduler>().Single(j => j.name == name);
                    Assert.Equal((byte) schedule_type.lamp_on, job.job_type);
                    Assert.Equal((short) JobPeriodicType.Dayly, job.periodic_type);
                    Assert.Equal(new TimeSpan(20, 0, 0), job.exec_time.TimeOfDay);

                    // The run-now and delete handlers act on the grid's current row, selected
                    // here.
                    Focus(Ui.Get<DataGridView>(list, "gridShedule"), r => ((Schedule) r).Name == name);
                    Ui.Call(list, "mRunNow_ItemClick", null, null);
                    // Run-now is confirmed by polling the fake LoRa server until a downlink to
                    // this device appears.
                    Assert.True(Ui.WaitFor(() => f.Lora.Downlinks.Any(d => (string) d["devaddr"] == dev)));
                    Ui.Call(list, "mDelete_ItemClick", null, null);
                    Assert.DoesNotContain(All<api_Scheduler>(), j => j.name == name);
                }
            }
            finally { lock (f.Server.LockObj) DravonexPowerHttpServer.CurrentQueue.RemoveAll(q => q.DevAddr == dev); }
        });

        [Fact]
        public void SettingsDialog_CheckReportsRefusedPassword_SaveSetsTheServersSettings() => Ui.Run(() =>
        {
            using (new SavedSettings(f))
            using (var frm = new SettingsServer())
            {
                // Set to 5 beforehand so the last assertion can show the save left it untouched.
                DravonexPowerHttpServer.DefinitionStartValueId = 5;
                frm.Show();
                Ui.Get<TextBox>(frm, "tbPass").Text = "wrong";
                // The check button's caption reports the result: "Ошибка" for the wrong password,
                // "Ok" for the right one.
                Ui.Call(frm, "bControlDB_Click", null, EventArgs.Empty);
                Assert.Equal("Ошибка", Ui.Get<Button>(frm, "bControlDB").Text);
                Ui.Get<TextBox>(frm, "tbPass").Text = "power";
                Ui.Call(frm, "bControlDB_Click", null, EventArgs.Empty);
                Assert.Equal("Ok", Ui.Get<Button>(frm, "bControlDB").Text);

                // The port is set to one more than the fixture's, so a change is visible both in
                // the static field and in Settings.Default.
                Ui.Get<NumericUpDown>(frm, "numPort").Value = f.Port + 1;
                Ui.Get<NumericUpDown>(frm, "numWanCounts").Value = 5;
                Ui.Call(frm, "bSave_Click", null, EventArgs.Empty);
                Assert.Equal(DialogResult.OK, frm.DialogResult);
                Assert.Equal(f.Port + 1, DravonexPowerHttpServer.Port);
                Assert.Equal(5, DravonexPowerHttpServer.WanCounts);
                Assert.Equal(f.Port + 1, Settings.Default.Port);
                Assert.Equal(5, DravonexPowerHttpServer.DefinitionStartValueId);     // the definitions tab was not opened
            }
        });

        [Fact]
        public void UsersWindow_PasswordChangeIsStoredAsTheLoginChecksIt() => Ui.Run(() =>
        {
            // The empty prefix leaves "user" plus six hex digits.
            string login = "user" + NewAddr("");
            using (var db = dbPowerExtDataContext.PowerExt(DravonexPowerHttpServer.Stg))
            {
                // Created with no password, so only the dialog under test sets it.
                new user_accounts(db) { Login = login, account_type = 2 };
                db.CommitChanges();
            }
            using (var frm = new UsersAdmin())
            {
                frm.Show();
                Focus(Ui.Get<DataGridView>(frm, "gridUsers"), u => ((user_accounts) u).Login == login);
                Ui.Modal(() => Ui.Call(frm, "bPassword_Click", null, EventArgs.Empty), w =>
                {
                    // The chained assignment fills both password boxes with the same value, as a
                    // matching confirmation requires.
                    Ui.Get<TextBox>(w, "tbNewPass").Text = Ui.Get<TextBox>(w, "tbNewPass1").Text = "new-pass";
                    Ui.Call(w, "bOk_Click", null, EventArgs.Empty);
                });
            }
            // A token from the fixture's login with the new password shows the dialog stores it in
            // the form the login checks.
            Assert.NotNull(f.Login(login, "new-pass"));
        });

        [Fact]
        public void LightSensorsWindow_SavesTheDimmingBandsAndSensors() => Ui.Run(() =>
        {
            using (new SavedSettings(f))
            using (var frm = new FLightness())
            {
                frm.Show();
                // The values go to the min, max and dimming columns, giving the band 0 to 100 at
                // dimming 40.
                Ui.Get<DataGridView>(frm, "gridDimming").Rows.Add(0, 100, 40);
                // The MAC is typed in lower case and read back under an upper-case key; the sensor
                // cell is split at ';' into two entries.
                Ui.Get<DataGridView>(frm, "gridMac").Rows.Add("aabbccdd", "0011;0022");
                Ui.Get<CheckBox>(frm, "cbUseBS").Checked = true;
                Ui.Call(frm, "bSave_Click", null, EventArgs.Empty);

                Assert.Contains(DravonexPowerHttpServer.SetLightnessDimming, d => d.Min == 0 && d.Max == 100 && d.Dimming == 40);
                Assert.Equal(new[] { "0011", "0022" }, DravonexPowerHttpServer.LightnessMAC["AABBCCDD"]);
                Assert.True(DravonexPowerHttpServer.UseLightnessBS);
                // Settings keep the bands as JSON text, so the serialized property is looked for.
                Assert.Contains("\"Dimming\":40", Settings.Default.LightnessDimming);
            }
        });

        [Fact]
        public void LogWindow_ShowsTheServerLog() => Ui.Run(() =>
        {
            string line = "log line " + Guid.NewGuid();
            // A GUID makes the line unique, so finding it proves the window shows this log.
            DravonexPowerHttpServer.AddLog(line);
            using (var frm = new FLogging())
            {
                frm.Show();
                Assert.Contains(line, Ui.Get<TextBox>(frm, "tbLog").Text);
            }
        });

        [Fact]
        public void AboutBox_ShowsProductAndVersion_AndTheUpdatersNewerVersion() => Ui.Run(() =>
        {
            using (var about = new AboutBox())
            {
                about.Show();
                // DoEvents lets messages queued by showing the box run before the labels are read.
                Application.DoEvents();
                Assert.Equal("PowerHttpServer", Ui.Get<Label>(about, "lProduct").Text);
                Assert.Contains(typeof(AboutBox).Assembly.GetName().Version.ToString(), Ui.Get<Label>(about, "lVersion").Text);
                // With no updater type set, the update label shows the no-updates text.
                Assert.Equal("Обновлений нет", Ui.Get<Label>(about, "lUpdate").Text);
            }
            try
            {
                // AboutBox.GetUpdateVersion is pointed at the Updater class below; it returns
                // 99.0, which gives true, and after Version is changed, 1.0 gives false.
                DravonexPowerHttpServer.Updater = typeof(Updater);
                Assert.True(AboutBox.GetUpdateVersion(out DateTime date, out string version, out string url));
                Assert.Equal("99.0", version);
                Updater.Version = "1.0";
                Assert.False(AboutBox.GetUpdateVersion(out date, out version, out url));
            }
            finally { DravonexPowerHttpServer.Updater = null; }
        });

        /// <summary>The updater's answer as AboutBox reads it from updater.exe.</summary>
        public static class Updater
        {
            /// <summary>
            /// Mutable, so a test can change the version the updater reports.
            /// </summary>
            public static string Version = "99.0";
            /// <summary>
            /// Always returns true, with today's date, the current Version and a local URL ending
            /// in the product name.
            /// </summary>
            public static bool GetUpdateVersion(string product, out DateTime date, out string version, out string url)
            {
                date = DateTime.Today;
                version = Version;
                url = "http://127.0.0.1/" + product;
                return true;
            }
        }

        [Fact]
        public void ActivityMonitor_ShowsTheQueueAndTheRadioTraffic() => Ui.Run(() =>
        {
            string dev = NewAddr("0D");
            using (var frm = new FActivity())
            {
                frm.Show();
                var activity = Ui.Get<DataGridView>(frm, "gridActivity");
                var queue = Ui.Get<DataGridView>(frm, "gridQueue");
                // Counts the rows in which any cell equals the device address.
                Func<DataGridView, int> rows = g => g.Rows.Cast<DataGridViewRow>().Count(r => r.Cells.Cast<DataGridViewCell>().Any(c => dev.Equals(c.Value)));

                PowerHttpServer.Controllers.Ixlavia_DeviceController.SendMode(dev, 1, false);
                Assert.True(Ui.WaitFor(() => rows(queue) == 1 && rows(activity) == 1));      // sent, waiting for the answer
                // The uplink is posted on the pool while WaitFor keeps pumping this thread's
                // messages, so the grids can refresh while the answer is being handled.
                Task answer = Task.Run(() => f.Lora.PostUplink(dev, 3, "070A0501"));
                Assert.True(Ui.WaitFor(() => answer.IsCompleted && rows(queue) == 0 && rows(activity) == 2));
                frm.Close();
            }

            // Connects to port 1 with a 1000 ms timeout; only the terminal window is checked, not
            // the connection.
            var io = new Dravonex.IOStream(Dravonex.ConnectionType.Socket, "127.0.0.1", 1, 1000);
            io.ShowTerminal();
            Assert.Contains(Application.OpenForms.Cast<Form>(), w => w.GetType().Name == "Terminal" && w.Visible);
            io.CloseTerminal();
        });
    }

    /// <summary>
    /// Reflection and message-pump helpers for tests that drive WinForms windows on their own
    /// thread.
    /// </summary>
    static class Ui
    {
        /// <summary>
        /// Lets the helpers reach private handlers and fields as well as public ones.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Runs a test's windows on a thread of their own, as the tray does: WinForms leaves its
        /// SynchronizationContext on the thread, which xunit's own thread must not get.
        /// </summary>
        public static void Run(Action test)
        {
            Exception error = null;
            // The exception is caught on the worker thread and rethrown after Join, wrapped, so
            // the inner stack trace is kept.
            var t = new Thread(() => { try { test(); } catch (Exception e) { error = e; } });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            if (error != null) throw new AggregateException(error);
        }

        /// <summary>
        /// Looks the method up by name alone, so an overloaded name makes GetMethod throw.
        /// </summary>
        public static object Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, Any).Invoke(o, args);

        /// <summary>
        /// Reads a field, usually a designer control, by name and casts it to T.
        /// </summary>
        public static T Get<T>(object o, string field) => (T) o.GetType().GetField(field, Any).GetValue(o);

        /// <summary>
        /// Runs action, which opens modal windows: each one that opens meanwhile goes to onWindow, a
        /// MessageBox is closed; the last MessageBox text is returned.
        /// </summary>
        public static string Modal(Action action, Action<Form> onWindow = null)
        {
            string text = null;
            Exception error = null;
            // Windows already open are marked as seen, so only those opened by the action are
            // handled.
            var seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // seen.Add is false for known windows, so each window is handled once; ToList
                // copies the list first, because Close changes OpenForms during the loop.
                foreach (Form w in Application.OpenForms.Cast<Form>().Where(w => w.Visible && seen.Add(w)).ToList())
                {
                    FieldInfo msg = w.GetType().GetField("msgbox_text", Any);
                    // A form with a msgbox_text field counts as a message box, and with no
                    // callback every window counts as one: its text is kept and it is closed.
                    // Otherwise the callback runs, and if it throws, the window is closed so the
                    // modal loop ends and the error can be rethrown.
                    if (msg != null || onWindow == null)
                    {
                        text = (string) msg?.GetValue(w);
                        w.Close();
                    }
                    else
                        try { onWindow(w); }
                        catch (Exception ex) { error = ex; w.Close(); }
                }
            };
            // The timer ticks only while this thread pumps messages, which the modal loop inside
            // the action does.
            timer.Start();
            try { action(); }
            finally { timer.Dispose(); }
            // A callback's failure surfaces only after the action has returned.
            if (error != null) throw error;
            return text;
        }

        /// <summary>Pumps the window messages until condition holds or seconds pass.</summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            // Each 50 ms pass runs DoEvents, so grids and handlers on this UI thread keep updating
            // while waiting; returns false after the timeout.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
