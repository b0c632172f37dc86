/*
 * Log viewer window. On load it lists current_log.log from the startup folder, then the *.log
 * files from the logs subfolder newest first, and selects the first entry. Selecting an entry
 * reads that whole file into the read-only text box. Before reading, the server's open log stream
 * is flushed so that buffered lines show up in the view.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace PowerHttpServer
{
    /// <summary>
    ///     Просмотр логов сервера: current_log.log и архив logs\
    /// </summary>
    public class FLogging : Form
    {
        /// <summary>
        /// Stays null unless a designer container is added later; Dispose checks for null before
        /// disposing it.
        /// </summary>
        private IContainer components = null;
        private SplitContainer splitContainer1;
        private ListBox lbFiles;
        private TextBox tbLog;

        public FLogging()
        {
            InitializeComponent();
        }

        private void FLogging_Load(object sender, EventArgs e)
        {
            lbFiles.Items.Clear();
            string current = Path.Combine(Application.StartupPath, "current_log.log");
            if (File.Exists(current))
                lbFiles.Items.Add(current);
            string dir = Path.Combine(Application.StartupPath, "logs");
            // Sorted by LastWriteTime descending, so the latest archive comes right after the
            // current log. Each entry is cast to object because Items.AddRange takes an object
            // array.
            if (Directory.Exists(dir))
                lbFiles.Items.AddRange(new DirectoryInfo(dir).GetFiles("*.log")
                    .OrderByDescending(f => f.LastWriteTime).Select(f => (object)f.FullName).ToArray());
            // Setting SelectedIndex raises SelectedIndexChanged, which loads the first file
            // without a click. With no files, nothing is selected and the text box stays empty.
            if (lbFiles.Items.Count > 0)
                lbFiles.SelectedIndex = 0;
        }

        private void lbFiles_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedItem is null when nothing is selected, so the handler returns without
            // touching the text box.
            string file = lbFiles.SelectedItem as string;
            if (file == null) return;
            // текущий лог открыт сервером на запись
            DravonexPowerHttpServer.log_stream?.Flush();
            // ReadWrite and Delete sharing lets the file open while another handle holds it for
            // writing. A stricter share mode would make the open fail with an IOException.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                tbLog.Text = reader.ReadToEnd();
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
            this.splitContainer1 = new SplitContainer();
            this.lbFiles = new ListBox();
            this.tbLog = new TextBox();
            ((ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = DockStyle.Fill;
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Panel1.Controls.Add(this.lbFiles);
            this.splitContainer1.Panel2.Controls.Add(this.tbLog);
            this.splitContainer1.Size = new Size(784, 461);
            this.splitContainer1.SplitterDistance = 220;
            // 
            // lbFiles
            // 
            this.lbFiles.Dock = DockStyle.Fill;
            this.lbFiles.Name = "lbFiles";
            this.lbFiles.SelectedIndexChanged += new EventHandler(this.lbFiles_SelectedIndexChanged);
            // 
            // tbLog
            // 
            this.tbLog.Dock = DockStyle.Fill;
            this.tbLog.Multiline = true;
            this.tbLog.Name = "tbLog";
            this.tbLog.ReadOnly = true;
            this.tbLog.ScrollBars = ScrollBars.Both;
            this.tbLog.WordWrap = false;
            // 
            // FLogging
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(784, 461);
            this.Controls.Add(this.splitContainer1);
            this.Name = "FLogging";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Просмотр логов";
            this.Load += new EventHandler(this.FLogging_Load);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
