using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace PowerHttpServer
{
    /// <summary>
    ///     О программе: продукт, версия, наличие обновления
    /// </summary>
    public class AboutBox : Form
    {
        private IContainer components = null;
        private Label lProduct;
        private Label lVersion;
        private Label lCopyright;
        private Label lUpdate;
        private Button bOk;

        /// <summary>
        /// InitializeComponent must run first, because the labels it creates are filled right after
        /// it; a missing attribute leaves the label text null.
        /// </summary>
        public AboutBox()
        {
            InitializeComponent();
            Assembly asm = Assembly.GetExecutingAssembly();
            lProduct.Text = asm.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            lVersion.Text = "Версия " + asm.GetName().Version;
            lCopyright.Text = asm.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
        }

        /// <summary>
        /// The update check runs on Shown rather than in the constructor, so the dialog appears
        /// before the updater is queried.
        /// </summary>
        private void AboutBox_Shown(object sender, EventArgs e)
        {
            DateTime date;
            string version, url;
            lUpdate.Text = GetUpdateVersion(out date, out version, out url)
                ? string.Format("Существует обновление программы: {0} от {1:d}", version, date)
                : "Обновлений нет";
        }

        /// <summary>
        ///     Последняя версия программы по данным обновлятора (Updater.GetUpdateVersion из updater.exe,
        ///     загруженного InitUpdater). true - версия новее текущей; url - откуда её брать.
        /// </summary>
        public static bool GetUpdateVersion(out DateTime date, out string version, out string url)
        {
            date = DateTime.MinValue;
            version = url = null;
            // A null Updater type or a missing public static method makes the check report no
            // update.
            MethodInfo method = DravonexPowerHttpServer.Updater?.GetMethod("GetUpdateVersion", BindingFlags.Static | BindingFlags.Public);
            if (method == null) return false;

            // The first slot is the product name; slots 1 to 3 receive the method's out values
            // after Invoke.
            var args = new object[] { "PowerHttpServer", null, null, null };
            // A result that is not a bool true means nothing was found, and the out values stay at
            // their defaults.
            if (!(method.Invoke(null, args) is bool found) || !found) return false;
            date = (DateTime)args[1];
            version = (string)args[2];
            url = (string)args[3];

            Version last;
            return Version.TryParse(version, out last) && last > Assembly.GetExecutingAssembly().GetName().Version;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lProduct = new Label();
            this.lVersion = new Label();
            this.lCopyright = new Label();
            this.lUpdate = new Label();
            this.bOk = new Button();
            this.SuspendLayout();
            // 
            // lProduct
            // 
            this.lProduct.AutoSize = true;
            this.lProduct.Font = new Font(this.Font, FontStyle.Bold);
            this.lProduct.Location = new Point(12, 12);
            this.lProduct.Name = "lProduct";
            // 
            // lVersion
            // 
            this.lVersion.AutoSize = true;
            this.lVersion.Location = new Point(12, 38);
            this.lVersion.Name = "lVersion";
            // 
            // lCopyright
            // 
            this.lCopyright.AutoSize = true;
            this.lCopyright.Location = new Point(12, 60);
            this.lCopyright.Name = "lCopyright";
            // 
            // lUpdate
            // 
            this.lUpdate.AutoSize = true;
            this.lUpdate.Location = new Point(12, 86);
            this.lUpdate.Name = "lUpdate";
            // 
            // bOk
            // 
            this.bOk.DialogResult = DialogResult.OK;
            this.bOk.Location = new Point(247, 116);
            this.bOk.Name = "bOk";
            this.bOk.Size = new Size(75, 23);
            this.bOk.Text = "OK";
            // 
            // AboutBox
            // 
            this.AcceptButton = this.bOk;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(334, 151);
            this.Controls.AddRange(new Control[] { this.lProduct, this.lVersion, this.lCopyright, this.lUpdate, this.bOk });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutBox";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "О программе";
            this.Shown += new EventHandler(this.AboutBox_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
