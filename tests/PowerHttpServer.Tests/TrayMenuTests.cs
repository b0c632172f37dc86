/*
 * Tests the tray's main form against the shared running server fixture, each test on its own STA
 * thread through Ui.Run. The first test adds a row to the legacy users table. It then drives the
 * stop command's login window twice through Ui.Modal, checks the server state and the api_logging
 * rows written for the refused and the accepted stop, and finally starts and restarts the server.
 * The second test appends a malformed database section to Power.ini and loads a form that has no
 * server. It expects a message box, a disposed form and a null server field, and restores the ini
 * text afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PowerExt;
using Xunit;

namespace PowerHttpServer.Tests
{
    /// <summary>The tray menu's start / stop / restart, with the login of the legacy users table (Xvfb).</summary>
    [Collection("server")]
    public class TrayMenuTests
    {
        readonly ServerFixture f;
        /// <summary>
        /// Calling EnsureStarted here gives each test a running server, which matters because the
        /// first test stops it.
        /// </summary>
        public TrayMenuTests(ServerFixture f) { this.f = f; f.EnsureStarted(); }

        /// <summary>
        /// Counts the api_logging rows whose data equals the text exactly; earlier runs may have
        /// left rows, so callers compare counts rather than absolute numbers, except for texts made
        /// unique per run.
        /// </summary>
        static int Logged(string data)
        {
            using (var db = dbPowerExtDataContext.PowerExt(DravonexPowerHttpServer.Stg))
                return db.Query<api_logging>().Count(l => l.data == data);
        }

        [Fact]
        public void TrayMenu_StopAsksTheUsersLogin_WrongPasswordIsRefusedAndLogged_StartAndRestartRunTheServer() => Ui.Run(() =>
        {
            // A fresh login per run makes its accepted-stop message unique, so exactly one such
            // row is expected later.
            string login = "tray" + Guid.NewGuid().ToString("N").Substring(0, 8);
            const string refused = "Попытка закрытия/остановки ApiServer с неверной авторизацией отменена.";
            using (var db = dbPowerExtDataContext.PowerExt(DravonexPowerHttpServer.Stg))
            {
                // The next ID is the largest existing one plus one, computed on the client after
                // loading all rows; an empty table gives 0 + 1 = 1.
                short id = (short) (db.Query<users>().ToList().Select(u => (int) u.ID_USER).DefaultIfEmpty(0).Max() + 1);
                new users(db) { ID_USER = id, USER_LOGIN = login, USER_PASSWORD = "tray-pass" };
                db.CommitChanges();
            }
            int refusedBefore = Logged(refused);
            MainForm frm = null;
            // The stop command opens the login window modally; the callback checks the preset
            // login, types this user's credentials and presses OK. frm is captured by the closure
            // and assigned before the first call.
            Action<string> stop = password => Ui.Modal(() => Ui.Call(frm, "mStop_Click", null, EventArgs.Empty), w =>
            {
                Assert.Equal("Administrator", Ui.Get<TextBox>(w, "tbLogin").Text);
                Ui.Get<TextBox>(w, "tbLogin").Text = login;
                Ui.Get<TextBox>(w, "tbPassword").Text = password;
                Ui.Call(w, "bOk_Click", null, EventArgs.Empty);
            });
            try
            {
                using (frm = new MainForm(f.Server))
                {
                    // A wrong password must leave the server running and add exactly one refusal
                    // row.
                    stop("wrong");
                    Assert.True(f.Server.IsWorking);
                    Assert.Equal(refusedBefore + 1, Logged(refused));

                    stop("tray-pass");
                    Assert.False(f.Server.IsWorking);

                    // Mono's WinForms context posts every thread's completions to the thread that first
                    // made it (long gone here): the workers Start runs must complete on the pool, as
                    // on the tray's one UI thread they complete on it.
                    SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());

                    // The start handler runs on the plain context set above, so its workers
                    // complete on the pool.
                    Ui.Call(frm, "mStart_Click", null, EventArgs.Empty);
                    Assert.True(f.Server.IsWorking);
                    Assert.Equal(1, Logged("Закрытие/остановка ApiServer с авторизацией " + login));

                    Ui.Call(frm, "mRestart_Click", null, EventArgs.Empty);
                    Assert.True(f.Server.IsWorking);
                    // After restart the fixture can still obtain an admin token, so the restarted
                    // server accepts logins.
                    Assert.NotNull(f.AdminToken);
                }
            }
            finally { SynchronizationContext.SetSynchronizationContext(new SynchronizationContext()); f.EnsureStarted(); }
        });

        [Fact]
        public void TrayStart_AnErrorBeforeTheServerIsCreatedIsShown_AndTheTrayCloses() => Ui.Run(() =>
        {
            // The file is read in code page 1251 so that the restore in finally writes back the
            // same bytes.
            string ini = Path.Combine(f.InstallDir, "Config", "Power.ini");
            string kept = File.ReadAllText(ini, Encoding.GetEncoding(1251));
            using (new SavedSettings(f))
            try
            {
                // a database entry whose CLSID is no GUID: DBInfo.enumAvalDBs throws
                File.AppendAllText(ini, "[{bad}]\r\nName_Database=bad\r\nCLSID=bad\r\n", Encoding.GetEncoding(1251));
                // With a null server, Main_Load has to build the server itself, and the bad ini
                // entry makes it fail before the server exists.
                using (var form = new MainForm((DravonexPowerHttpServer) null))
                {
                    // With no onWindow callback, Modal closes each window that opens and returns
                    // the message-box text.
                    string text = Ui.Modal(() => Ui.Call(form, "Main_Load", form, EventArgs.Empty));
                    Assert.False(string.IsNullOrEmpty(text));
                    Assert.True(form.IsDisposed);
                    Assert.Null(Ui.Get<DravonexPowerHttpServer>(form, "server"));
                }
            }
            finally { File.WriteAllText(ini, kept, Encoding.GetEncoding(1251)); }
        });
    }
}
