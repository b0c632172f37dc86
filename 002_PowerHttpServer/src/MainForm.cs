/*
 * Runs a tray-only Windows Forms host for the HTTP server: the form stays hidden and is driven
 * through a notify-icon context menu. On load it refuses a second copy of the process, checks that
 * databases and a licence key are available, then creates and starts a DravonexPowerHttpServer
 * unless one was passed in. Stop and Exit ask for a database login first, and the Settings item
 * replaces the running server with a new one. The scheduler, activity and lightness windows are
 * each kept to one instance through fields that their Closing handlers clear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using PowerDeviceNet;
using PowerExt;
using PowerHttpServer.Properties;
using PowerHttpServer.Scheduler;

namespace PowerHttpServer
{
    public class MainForm : Form
    {
        /// <summary>
        /// Stays null until Main_Load creates it, or is set by the service constructor; the menu
        /// handlers and FormClosing rely on it.
        /// </summary>
        private DravonexPowerHttpServer server = null;
        /// <summary>
        /// True only when a server was handed in. Main_Load then skips creating its own server.
        /// </summary>
        private bool service = false;

		private FActivity frmActivity = null;
        private FSchedulerList frmScheduler = null;
        private FLightness frmLightness = null;

        private System.ComponentModel.IContainer components = null;
        private ContextMenuStrip contextMenuStrip;
        private ToolStripMenuItem mActive;
        private ToolStripSeparator mActivity;
        private ToolStripMenuItem mExit;
        private ToolStripMenuItem mLightness;
        private ToolStripMenuItem mRestart;
        private ToolStripMenuItem mScheduler;
        private ToolStripMenuItem mSetttings;
        private ToolStripMenuItem mStart;
        private ToolStripMenuItem mStop;
        private ToolStripMenuItem mUsersAdmin;
        private NotifyIcon notifyIcon;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripMenuItem mLogs;
        private ToolStripMenuItem mAbout;

        /// <summary>
        /// Set once in Main_Load from the distribution info, so it reads null if startup stopped
        /// before that step.
        /// </summary>
        public static string SerialNumber { get; private set; }

        /// <summary>
        /// Only sets the static server configuration and leaves server null, so Main_Load builds
        /// the instance. If no database id equals dbid, FirstOrDefault leaves DbId null.
        /// </summary>
        public MainForm(string url, int port, string dbid)
        {
            InitializeComponent();
            if (url != null) DravonexPowerHttpServer.Url = url;
            DravonexPowerHttpServer.Port = port;
            DBInfo[] infos = DBInfo.enumAvalDBs();
            DravonexPowerHttpServer.DbId = infos.FirstOrDefault(d => d.id == dbid);
        }

        /// <summary>
        /// Passing a server selects service mode; with the default null the form behaves like the
        /// no-service case.
        /// </summary>
        public MainForm(DravonexPowerHttpServer serv = null)
        {
            InitializeComponent();
            Visible = false;
            service = serv != null;
            server = serv;
        }

        /// <summary>
        /// An exception during startup is shown. The tray icon stays only if the server was
        /// created, so Start can retry it; otherwise the form closes.
        /// </summary>
        private void Main_Load(object sender, EventArgs e)
        {
            try
            {
                if (ProgramAlreadyWork())
                {
                    Close();
                    return;
                }

                //Енерго-Ресурс установлен?
                DBInfo[] infos = DBInfo.enumAvalDBs();
                if (infos.Length == 0)
                {
                    MessageBox.Show("Комплекс программ \"Энергоресурсы\" не установлен. Работа сервера невозможна.");
                    Close();
                    return;
                }

                MSSQLDrvDotNet.PowerDistributeInfo info = new MSSQLDrvDotNet.PowerDistributeInfo();
                if (info == null)
                {
                    Close();
                    return;
                }

                SerialNumber = info.SerialNumber;

                // Startup goes on when this lookup returns a component or when the key reports
                // NoSoftLimit.
                MSSQLDrvDotNet.SoftSupportComponents comp = info.Key.IncludedCompsByID(2910);

                if (comp == null && info.Key.NoSoftLimit == false)
                {
                    MessageBox.Show("Модуль не зарегистрирован в ключе Энергоресурсов.");
                    Close();
                    return;
                }

                var srvs = ServiceController.GetServices();
                Process[] processes = Process.GetProcessesByName("ApiServer");

                var sr = srvs.FirstOrDefault(s => s.ServiceName == "DravonexApiServer");

                // Due time zero runs the check at once, then once a day (TimeSpan(1,0,0,0)).
                // Callbacks arrive on a thread-pool thread.
                System.Threading.Timer timer = new System.Threading.Timer(Updatecotrol);
                timer.Change(new TimeSpan(0), new TimeSpan(1, 0, 0, 0));
                // In service mode the supplied server is left as it is. Otherwise a new one is set
                // up in this order: updater, settings, then start.
                if (!service)
                {
                    server = new DravonexPowerHttpServer();
                    server.InitUpdater();
                    server.LoadSettings();
                    server.Start();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ошибка запуска", MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (server == null) Close();
            }
        }

        /// <summary>
        /// Runs on the timer thread, so Invoke moves the NotifyIcon changes onto the UI thread.
        /// When an update exists, the balloon shows its version for 10000 ms, about 10 seconds;
        /// otherwise the balloon text is cleared.
        /// </summary>
        private void Updatecotrol(object state)
        {
            string ver = String.Empty;
            string path = String.Empty;
            DateTime dt;
            if (AboutBox.GetUpdateVersion(out dt, out ver, out path))
                Invoke(new Action(() => 
                {
                    notifyIcon.BalloonTipTitle = "Обновление";
                    notifyIcon.BalloonTipText = "Существует обновление программы: " + ver;
                    notifyIcon.ShowBalloonTip(10000);
                }));
            else
                Invoke(new Action(() =>
                {
                    notifyIcon.BalloonTipTitle = String.Empty;
                    notifyIcon.BalloonTipText = String.Empty;
                }));
        }

        /// <summary>
        /// The count includes this process, so a second running copy with the same name gives a
        /// length of 2 and returns true.
        /// </summary>
        private bool ProgramAlreadyWork()
        {
            Process[] processes =
                Process.GetProcessesByName(
                    Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().ProcessName));

            return processes.Length > 1;
        }

        /// <summary>
        /// Returns true without a prompt when no settings are set or the database is not connected.
        /// Otherwise it asks for a login, prefilled as Administrator. A cancelled dialog returns
        /// false.
        /// </summary>
        private bool checkAuth()
        {
            if (DravonexPowerHttpServer.Stg != null)
            {
                using (PowerExt.dbPowerExtDataContext dc = new PowerExt.dbPowerExtDataContext(DravonexPowerHttpServer.Stg))
                {
                    if (!dc.IsConnected) return true;

                    var frm = new PowerHttpServer.FLogin();
                    frm.Login = "Administrator";
                    if (frm.ShowDialog() != DialogResult.OK) return false;

                    var user = dc.users.QueryInTransaction().FirstOrDefault(u => u.USER_LOGIN == frm.Login);
                    // Fails when no user has that login, or when the passwords differ and at least
                    // one of them is non-empty. An empty password therefore matches only an empty
                    // stored one.
                    if ((user == null) || (!string.IsNullOrEmpty(frm.Password) || !string.IsNullOrEmpty(user.USER_PASSWORD)) && (frm.Password != user.USER_PASSWORD))
                    {
                        // Each outcome builds an api_logging entry on the same context and calls
                        // SubmitChanges before returning.
                        var log1 = new PowerExt.api_logging(dc) { date_send = DateTime.Now, data = "Попытка закрытия/остановки ApiServer с неверной авторизацией отменена." };
                        dc.SubmitChanges();
                        return false;
                    }
                    else
                    {
                        var log = new PowerExt.api_logging(dc) { date_send = DateTime.Now, data = "Закрытие/остановка ApiServer с авторизацией " + user.USER_LOGIN };
                        dc.SubmitChanges();
                    }
                }
            }
            return true;
        }

        private void mExit_Click(object sender, EventArgs e)
        {
            // Close leads to Main_FormClosing, which stops the server.
            if (!checkAuth()) return;
            Close();
        }

        private void contextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The server is still null only if Main_Load closed early. The menu items then keep
            // their current state.
            if (server == null) return;
            mRestart.Enabled = mStop.Enabled = server.IsWorking;
            mStart.Enabled = !server.IsWorking;
        }

        private void mStart_Click(object sender, EventArgs e)
        {
            server.Start();
        }

        private void mStop_Click(object sender, EventArgs e)
        {
            if (checkAuth()) server.Stoping();
        }

        private void mRestart_Click(object sender, EventArgs e)
        {
            server.Stoping();
            server.Start();
        }

        private void mUsersAdmin_Click(object sender, EventArgs e)
        {
            UsersAdmin frm = new UsersAdmin();
            frm.Show();
        }

        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (server != null) server.Stoping();
            Settings.Default.Save();
        }

        private void mSetttings_Click(object sender, EventArgs e)
        {
            SettingsServer frm = new SettingsServer();
            if (frm.ShowDialog() == DialogResult.OK)
            {
                Properties.Settings.Default.Save();
                // Settings are saved before the running server is closed and replaced by a new,
                // started instance.
                server.Close();
                server = new DravonexPowerHttpServer();
                server.LoadSettings();
                server.Start();
                
            }
        }

        private void mScheduler_Click(object sender, EventArgs e)
        {
            // Opens at most one scheduler window; a second click brings it to the front. The field
            // is cleared on Closing so the next click makes a new form.
            if (frmScheduler == null)
            {
                frmScheduler = new FSchedulerList();
                frmScheduler.Closing += FrmScheduerOnClosing;
                frmScheduler.Show(this);
            }
            else
            {
                frmScheduler.Activate();
            }
        }

        private void FrmScheduerOnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            frmScheduler = null;
        }

        private void mActive_Click(object sender, EventArgs e)
		{
			// Same single-instance pattern as the scheduler window, through frmActivity and its
			// Closing handler.
			if (frmActivity == null)
			{
				frmActivity = new FActivity();
				frmActivity.Closing += frmActivity_Closing;
				frmActivity.Show(this);
			}
			else
			{
				frmActivity.Activate();
			}
		}

		private void frmActivity_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			frmActivity = null;
		}

        private void mLightness_Click(object sender, EventArgs e)
        {
            // Same single-instance pattern, through frmLightness and its Closing handler.
            if (frmLightness == null)
            {
                frmLightness = new FLightness();
                frmLightness.Closing += FrmLightnessOnClosing;
                frmLightness.Show(this);
            }
            else
            {
                frmLightness.Activate();
            }
        }

        private void FrmLightnessOnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            frmLightness = null;
        }

        private void mLogs_Click(object sender, EventArgs e)
        {
            FLogging frm = new FLogging();
            frm.ShowDialog();
        }

        private void Main_VisibleChanged(object sender, EventArgs e)
        {

        }

        private void Main_Activated(object sender, EventArgs e)
        {
            // Minimises and hides the form whenever it is activated, so only the tray icon stays
            // visible.
            WindowState = FormWindowState.Minimized;
            Visible = false;
        }

        private void mAbout_Click(object sender, EventArgs e)
        {
            Form frm = new AboutBox();
            frm.ShowDialog();

        }

        /// <summary>
        /// notifyIcon and contextMenuStrip are created with components as their container, so
        /// disposing it also removes the tray icon.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Links the notify icon to the context menu, wires every menu item and form event to the
        /// handlers above, and sets the form to start minimised with no taskbar entry or control
        /// box.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mUsersAdmin = new System.Windows.Forms.ToolStripMenuItem();
            this.mScheduler = new System.Windows.Forms.ToolStripMenuItem();
            this.mActive = new System.Windows.Forms.ToolStripMenuItem();
            this.mLightness = new System.Windows.Forms.ToolStripMenuItem();
            this.mActivity = new System.Windows.Forms.ToolStripSeparator();
            this.mStart = new System.Windows.Forms.ToolStripMenuItem();
            this.mStop = new System.Windows.Forms.ToolStripMenuItem();
            this.mRestart = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.mSetttings = new System.Windows.Forms.ToolStripMenuItem();
            this.mLogs = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.mExit = new System.Windows.Forms.ToolStripMenuItem();
            this.mAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Text = "Dravonex HttpServer";
            this.notifyIcon.Visible = true;
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mUsersAdmin,
            this.mScheduler,
            this.mActive,
            this.mLightness,
            this.mActivity,
            this.mStart,
            this.mStop,
            this.mRestart,
            this.toolStripSeparator3,
            this.mSetttings,
            this.mLogs,
            this.toolStripSeparator2,
            this.mAbout,
            this.mExit});
            this.contextMenuStrip.Name = "contextMenuStrip";
            this.contextMenuStrip.ShowCheckMargin = true;
            this.contextMenuStrip.ShowImageMargin = false;
            this.contextMenuStrip.Size = new System.Drawing.Size(298, 286);
            this.contextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip_Opening);
            // 
            // mUsersAdmin
            // 
            this.mUsersAdmin.Name = "mUsersAdmin";
            this.mUsersAdmin.Size = new System.Drawing.Size(297, 22);
            this.mUsersAdmin.Text = "Управление пользователями";
            this.mUsersAdmin.Click += new System.EventHandler(this.mUsersAdmin_Click);
            // 
            // mScheduler
            // 
            this.mScheduler.Name = "mScheduler";
            this.mScheduler.Size = new System.Drawing.Size(297, 22);
            this.mScheduler.Text = "Периодические задачи";
            this.mScheduler.Click += new System.EventHandler(this.mScheduler_Click);
            // 
            // mActive
            // 
            this.mActive.Name = "mActive";
            this.mActive.Size = new System.Drawing.Size(297, 22);
            this.mActive.Text = "Монитор активности";
            this.mActive.Click += new System.EventHandler(this.mActive_Click);
            // 
            // mLightness
            // 
            this.mLightness.Name = "mLightness";
            this.mLightness.Size = new System.Drawing.Size(297, 22);
            this.mLightness.Text = "Использование датчиков освещенности";
            this.mLightness.Click += new System.EventHandler(this.mLightness_Click);
            // 
            // mActivity
            // 
            this.mActivity.Name = "mActivity";
            this.mActivity.Size = new System.Drawing.Size(294, 6);
            // 
            // mStart
            // 
            this.mStart.Name = "mStart";
            this.mStart.Size = new System.Drawing.Size(297, 22);
            this.mStart.Text = "Запустить";
            this.mStart.Click += new System.EventHandler(this.mStart_Click);
            // 
            // mStop
            // 
            this.mStop.Name = "mStop";
            this.mStop.Size = new System.Drawing.Size(297, 22);
            this.mStop.Text = "Остановить";
            this.mStop.Click += new System.EventHandler(this.mStop_Click);
            // 
            // mRestart
            // 
            this.mRestart.Name = "mRestart";
            this.mRestart.Size = new System.Drawing.Size(297, 22);
            this.mRestart.Text = "Перезапустить";
            this.mRestart.Click += new System.EventHandler(this.mRestart_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(294, 6);
            // 
            // mSetttings
            // 
            this.mSetttings.Name = "mSetttings";
            this.mSetttings.Size = new System.Drawing.Size(297, 22);
            this.mSetttings.Text = "Настройка";
            this.mSetttings.Click += new System.EventHandler(this.mSetttings_Click);
            // 
            // mLogs
            // 
            this.mLogs.Name = "mLogs";
            this.mLogs.Size = new System.Drawing.Size(297, 22);
            this.mLogs.Text = "Просмотр логов";
            this.mLogs.Click += new System.EventHandler(this.mLogs_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(294, 6);
            // 
            // mExit
            // 
            this.mExit.Name = "mExit";
            this.mExit.Size = new System.Drawing.Size(297, 22);
            this.mExit.Text = "Выход";
            this.mExit.Click += new System.EventHandler(this.mExit_Click);
            // 
            // mAbout
            // 
            this.mAbout.Name = "mAbout";
            this.mAbout.Size = new System.Drawing.Size(297, 22);
            this.mAbout.Text = "O программе";
            this.mAbout.Click += new System.EventHandler(this.mAbout_Click);
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.ControlBox = false;
            this.MaximizeBox = false;
            this.Name = "Main";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "DravonexApiServer";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Activated += new System.EventHandler(this.Main_Activated);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Main_FormClosing);
            this.Load += new System.EventHandler(this.Main_Load);
            this.VisibleChanged += new System.EventHandler(this.Main_VisibleChanged);
            this.contextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
