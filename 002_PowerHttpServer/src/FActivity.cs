/*
 * Runs a live monitor window with two grids: the upper one lists queued requests that have no
 * response content yet, and the lower one lists recent activity events, newest first. On Load the
 * form subscribes to the server's OnActivityChange and OnQueueChange events, and on FormClosing it
 * unsubscribes. The handlers use Invoke, so grid updates run on the thread that owns the form.
 * Every read or change of CurrentQueue is done while holding the server's LockObj.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PowerHttpServer.Queue;

namespace PowerHttpServer {
    public class FActivity : Form {
        private DataGridViewTextBoxColumn Column1;
        private DataGridViewTextBoxColumn Column2;
        private DataGridViewTextBoxColumn Column3;
        private DataGridViewTextBoxColumn Column4;
        private DataGridViewTextBoxColumn Column5;
        private DataGridViewTextBoxColumn Column6;
        private DataGridViewImageColumn Column7;
        private DataGridViewTextBoxColumn Column8;
        private DataGridView gridActivity;
        private DataGridView gridQueue;
        private ImageList images;
        private SplitContainer splitContainer1;
        private ToolStripContainer toolStripContainer1;
        private ToolStrip toolStrip1;
        private ToolStripButton bEraseQueye;
        private IContainer components = null;

        public FActivity() {
            InitializeComponent();
        }

        /// <summary>
        /// Invoke blocks the thread that raised the event until RefreshQueue has finished on the UI
        /// thread.
        /// </summary>
        private void This_OnQueueChange(object sender, EventArgs e) {
            Invoke( new Action(RefreshQueue));
        }

        private void ThisOnOnActivityChange(object sender, ActivityEventArgs e) {
            Invoke( new Action<ActivityEventArgs>(AddRow), e );
        }

        /// <summary>
        /// The new row goes in at index 0, so the newest event is on top. Dir is cast to an index
        /// into images, where index 0 is keyed Upload.ico and index 1 is keyed Download.ico.
        /// </summary>
        void AddRow(ActivityEventArgs e) {
            gridActivity.Rows.Insert(0,
                new object[] {
                    images.Images[(int) e.Dir],
                    e.Time.ToString(),
                    e.DevAddr,
                    e.Port,
                    e.Data
                });

            // This keeps at most 200 rows: inserting a 201st row pushes the oldest to index 200,
            // which is then removed.
            while(gridActivity.RowCount > 200) {
                gridActivity.Rows.RemoveAt( 200 );
            }
        }

        /// <summary>
        /// The grid is rebuilt from scratch on every call rather than updated in place.
        /// </summary>
        public void RefreshQueue() {
            gridQueue.Rows.Clear();

            List<QueueItem> items;
            // ToList copies the matching items while the lock is held, so the grid is filled from
            // that copy after the lock is released. Only items whose ResponseContent is null or
            // empty are shown.
            lock(DravonexPowerHttpServer.This.LockObj)
                items = DravonexPowerHttpServer.CurrentQueue.Where( q => string.IsNullOrEmpty(q.ResponseContent) ).ToList();

            foreach(QueueItem queueItem in items) {
                var idx = gridQueue.Rows.Add( queueItem.DevAddr, queueItem.Port, queueItem.RequestData );
                DataGridViewRow row = gridQueue.Rows[idx];
                // The row keeps its QueueItem in Tag so the Delete key can remove that exact
                // object from the queue.
                row.Tag = queueItem;
            }
        }


        private void FActivity_FormClosing(object sender, FormClosingEventArgs e) {
            DravonexPowerHttpServer.This.OnActivityChange -= ThisOnOnActivityChange;
            DravonexPowerHttpServer.This.OnQueueChange -= This_OnQueueChange;
        }

        private void FActivity_Load(object sender, EventArgs e) {
            DravonexPowerHttpServer.This.OnActivityChange += ThisOnOnActivityChange;
            DravonexPowerHttpServer.This.OnQueueChange += This_OnQueueChange;
        }

        /// <summary>
        /// Pressing Delete removes the current row's item from the server queue; this handler does
        /// not remove the grid row itself.
        /// </summary>
        private void gridQueue_KeyDown(object sender, KeyEventArgs e) {
            if(e.KeyCode == Keys.Delete) { //del
                if (gridQueue.CurrentRow != null) {
                    lock(DravonexPowerHttpServer.This.LockObj) {
                        if(gridQueue.CurrentRow.Tag is QueueItem)
                            DravonexPowerHttpServer.CurrentQueue.Remove( gridQueue.CurrentRow.Tag as QueueItem );
                    }
                }
            }
        }

        /// <summary>
        /// Clear empties the whole queue, including answered items that the grid does not show.
        /// </summary>
        private void bEraseQueye_Click(object sender, EventArgs e) {
            lock(DravonexPowerHttpServer.This.LockObj)
                DravonexPowerHttpServer.CurrentQueue.Clear();
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The queue grid sits in the top panel (splitter at 120) and the activity grid in the
        /// bottom panel, both inside a tool strip container with one erase button.
        /// </summary>
        private void InitializeComponent() {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FActivity));
            this.gridQueue = new DataGridView();
            this.Column1 = new DataGridViewTextBoxColumn();
            this.Column2 = new DataGridViewTextBoxColumn();
            this.Column3 = new DataGridViewTextBoxColumn();
            this.gridActivity = new DataGridView();
            this.Column7 = new DataGridViewImageColumn();
            this.Column8 = new DataGridViewTextBoxColumn();
            this.Column4 = new DataGridViewTextBoxColumn();
            this.Column5 = new DataGridViewTextBoxColumn();
            this.Column6 = new DataGridViewTextBoxColumn();
            this.splitContainer1 = new SplitContainer();
            this.images = new ImageList(this.components);
            this.toolStripContainer1 = new ToolStripContainer();
            this.toolStrip1 = new ToolStrip();
            this.bEraseQueye = new ToolStripButton();
            ((ISupportInitialize)(this.gridQueue)).BeginInit();
            ((ISupportInitialize)(this.gridActivity)).BeginInit();
            ((ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.toolStripContainer1.ContentPanel.SuspendLayout();
            this.toolStripContainer1.TopToolStripPanel.SuspendLayout();
            this.toolStripContainer1.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();

            gridQueue.AllowUserToAddRows = false;
            gridQueue.AllowUserToDeleteRows = false;
            gridQueue.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            gridQueue.Columns.AddRange(new DataGridViewColumn[] { Column1, Column2, Column3 });
            gridQueue.Dock = DockStyle.Fill;
            gridQueue.Location = new Point(0, 0);
            gridQueue.Name = "gridQueue";
            gridQueue.ReadOnly = true;
            gridQueue.RowHeadersVisible = false;
            gridQueue.Size = new Size(652, 116);
            gridQueue.TabIndex = 0;
            gridQueue.KeyDown += gridQueue_KeyDown;

            Column1.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            Column1.HeaderText = "devaddr";
            Column1.Name = "Column1";
            Column1.ReadOnly = true;
            Column1.Width = 71;

            Column2.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            Column2.HeaderText = "port";
            Column2.Name = "Column2";
            Column2.ReadOnly = true;
            Column2.Width = 50;

            Column3.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Column3.HeaderText = "request";
            Column3.Name = "Column3";
            Column3.ReadOnly = true;

            gridActivity.AllowUserToAddRows = false;
            gridActivity.AllowUserToDeleteRows = false;
            gridActivity.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            gridActivity.Columns.AddRange(new DataGridViewColumn[] { Column7, Column8, Column4, Column5, Column6 });
            gridActivity.Dock = DockStyle.Fill;
            gridActivity.Location = new Point(0, 0);
            gridActivity.Name = "gridActivity";
            gridActivity.ReadOnly = true;
            gridActivity.RowHeadersVisible = false;
            gridActivity.Size = new Size(652, 238);
            gridActivity.TabIndex = 1;

            Column7.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            Column7.Frozen = true;
            Column7.HeaderText = "Dir";
            Column7.Name = "Column7";
            Column7.ReadOnly = true;
            Column7.Width = 26;

            Column8.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            Column8.Frozen = true;
            Column8.HeaderText = "Время";
            Column8.Name = "Column8";
            Column8.ReadOnly = true;
            Column8.Width = 65;

            Column4.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            Column4.Frozen = true;
            Column4.HeaderText = "devaddr";
            Column4.Name = "Column4";
            Column4.ReadOnly = true;
            Column4.Width = 71;

            Column5.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            Column5.HeaderText = "port";
            Column5.Name = "Column5";
            Column5.ReadOnly = true;
            Column5.Width = 50;

            Column6.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Column6.HeaderText = "data";
            Column6.Name = "Column6";
            Column6.ReadOnly = true;

            splitContainer1.BorderStyle = BorderStyle.Fixed3D;
            splitContainer1.Dock = DockStyle.Fill;
            splitContainer1.Location = new Point(0, 0);
            splitContainer1.Name = "splitContainer1";
            splitContainer1.Orientation = Orientation.Horizontal;
            splitContainer1.Panel1.Controls.Add(gridQueue);
            splitContainer1.Panel2.Controls.Add(gridActivity);
            splitContainer1.Size = new Size(656, 366);
            splitContainer1.SplitterDistance = 120;
            splitContainer1.TabIndex = 2;

            images.ImageStream = ((ImageListStreamer)(resources.GetObject("images.ImageStream")));
            images.TransparentColor = Color.Transparent;
            images.Images.SetKeyName(0, "Upload.ico");
            images.Images.SetKeyName(1, "Download.ico");

            toolStripContainer1.ContentPanel.Controls.Add(splitContainer1);
            toolStripContainer1.ContentPanel.Size = new Size(656, 366);
            toolStripContainer1.Dock = DockStyle.Fill;
            toolStripContainer1.Location = new Point(0, 0);
            toolStripContainer1.Name = "toolStripContainer1";
            toolStripContainer1.Size = new Size(656, 391);
            toolStripContainer1.TabIndex = 1;
            toolStripContainer1.Text = "toolStripContainer1";
            toolStripContainer1.TopToolStripPanel.Controls.Add(toolStrip1);

            toolStrip1.Dock = DockStyle.None;
            toolStrip1.GripStyle = ToolStripGripStyle.Hidden;
            toolStrip1.Items.AddRange(new ToolStripItem[] { bEraseQueye });
            toolStrip1.Location = new Point(0, 0);
            toolStrip1.Name = "toolStrip1";
            toolStrip1.Size = new Size(656, 25);
            toolStrip1.Stretch = true;
            toolStrip1.TabIndex = 0;

            bEraseQueye.DisplayStyle = ToolStripItemDisplayStyle.Image;
            bEraseQueye.Image = ((Image)(resources.GetObject("bEraseQueye.Image")));
            bEraseQueye.ImageTransparentColor = Color.Magenta;
            bEraseQueye.Name = "bEraseQueye";
            bEraseQueye.Size = new Size(23, 22);
            bEraseQueye.Text = "toolStripButton1";
            bEraseQueye.ToolTipText = "Очистить очередь команд";
            bEraseQueye.Click += bEraseQueye_Click;

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(656, 391);
            Controls.Add(toolStripContainer1);
            Name = "FActivity";
            Text = "Монитор активности ";
            FormClosing += FActivity_FormClosing;
            Load += FActivity_Load;
            ((ISupportInitialize)(this.gridQueue)).EndInit();
            ((ISupportInitialize)(this.gridActivity)).EndInit();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.toolStripContainer1.ContentPanel.ResumeLayout(false);
            this.toolStripContainer1.TopToolStripPanel.ResumeLayout(false);
            this.toolStripContainer1.TopToolStripPanel.PerformLayout();
            this.toolStripContainer1.ResumeLayout(false);
            this.toolStripContainer1.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
