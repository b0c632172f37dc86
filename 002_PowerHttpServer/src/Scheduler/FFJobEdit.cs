/*
 * Edits one Schedule in a dialog. The constructor connects a data context and fills the job-type
 * combo with every schedule_type value. On Load the job becomes the binding source, and the radio
 * buttons and time editors are set from its Periodic value. Name, Enable, ScheduleType and
 * In_Timeon reach the job through data bindings declared in InitializeComponent. A context menu on
 * the device tree checks, unchecks or inverts the node check boxes.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraTreeList.Nodes;
using PowerExt;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace PowerHttpServer.Scheduler
{
    public partial class FFJobEdit : XtraForm
    {
        /// <summary>
        /// The schedule being edited. Bound editors write their values straight into this object
        /// once Load makes it the binding source.
        /// </summary>
        private Schedule _job;
        private IContainer components;
        private SimpleButton bCancel;
        private BindingSource bindingSource1;
        private SimpleButton bOk;
        private ComboBoxEdit cbJobType;
        private CheckEdit ceEnable;
        private CheckEdit ceInOnPeriod;
        private ContextMenuStrip contextCheckUncheck;
        private LabelControl labelControl1;
        private LabelControl labelControl2;
        private LabelControl lPeriod;
        private LabelControl lSdvig;
        private ToolStripMenuItem mCheckedAll;
        private ToolStripMenuItem mInvert;
        private ToolStripMenuItem mUncheckedAll;
        private RadioButton rbDayly;
        private RadioButton rbPeriodic;
        private TextEdit teName;
        private TimeSpanEdit timePeriod;
        private TimeSpanEdit timeSdvig;
        private TreeListLookUpEdit treeList;
        private DevExpress.XtraTreeList.TreeList treeList1;
        private DevExpress.XtraTreeList.TreeList treeListLookUpEdit1TreeList;
        private CheckEdit ceAllData;
        private TextBox tbDevAddr;
        private Label lDevAddr;
        private TextBox tbFilePath;
        private Label lFilePath;

        public FFJobEdit(Schedule job)
        {
            components = null;
            InitializeComponent();
            _db = new PowerExt.dbPowerExtDataContext();
            _db.Connect(DravonexPowerHttpServer.Powerdb, new IDisposable[0]);
            this._job = job;
            // The items are enum values, not strings, so the ScheduleType assigned on Load matches
            // one of them.
            cbJobType.Properties.Items.AddRange(Enum.GetValues(typeof(schedule_type)));
        }

        /// <summary>
        /// Both radio buttons use this handler. Reading rbPeriodic.Checked gives the right state
        /// whichever button raised the event. In periodic mode timePeriod is an interval with an
        /// offset from the start of the day; in daily mode it is a time of day and the offset is
        /// hidden.
        /// </summary>
        private void rbPeriodic_CheckedChanged(object sender, EventArgs e)
        {
            if (rbPeriodic.Checked)
            {
                lPeriod.Text = "Период запуска";
                this.timeSdvig.Visible = this.lSdvig.Visible = true;
            }
            else
            {
                lPeriod.Text = "Время запуска";
                this.timeSdvig.Visible = this.lSdvig.Visible = false;
            }
        }

        private void FilePathSelect_Click(object sender, EventArgs e)
        {
            // The current path is passed in so the dialog opens at it. If the user cancels, the
            // text box keeps its value.
            var fdlg = new OpenFileDialog() { Filter = "csv|*.csv", FileName = tbFilePath.Text };
            if (fdlg.ShowDialog() == DialogResult.OK)
                tbFilePath.Text = fdlg.FileName;
        }
        private void bCancel_Click(object sender, EventArgs e)
        {
            // The job is told to drop its edits before the dialog closes with Cancel, since the
            // bound editors have already written into it.
            this._job.CancelingChanges();
            this.DialogResult = DialogResult.Cancel;
        }

        private void FFJobEdit_Load(object sender, EventArgs e)
        {
            this.bindingSource1.DataSource = this._job;
            this.cbJobType.EditValue = this._job.ScheduleType;
            // Only Periodic and Dayly are handled. Any other value leaves the designer defaults:
            // periodic checked and zero times.
            switch (this._job.Periodic)
            {
                case (JobPeriodicType.Periodic):
                    {
                        rbPeriodic.Checked = true;
                        rbDayly.Checked = false;
                        timePeriod.TimeSpan = _job.ExecTime;
                        timeSdvig.TimeSpan = _job.OffsetTime;
                        break;
                    }
                case (JobPeriodicType.Dayly):
                    {
                        rbPeriodic.Checked = false;
                        rbDayly.Checked = true;
                        timePeriod.TimeSpan = _job.ExecTime;
                        // In daily mode the offset editor is hidden and emptied rather than
                        // keeping a stale value.
                        timeSdvig.EditValue = null;
                        break;
                    }
            }
            // Both flags are also data-bound; setting them here makes the check states match the
            // job explicitly.
            this.ceEnable.Checked = this._job.Enable;
            this.ceInOnPeriod.Checked = this._job.In_Timeon;
        }

        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
        }

        private void mCheckedAll_Click(object sender, EventArgs e)
        {
            this.treeList1.CheckAll();
        }

        private void mUncheckedAll_Click(object sender, EventArgs e)
        {
            this.treeList1.UncheckAll();
        }

        private void mInvert_Click(object sender, EventArgs e)
        {
            // Each node in the list is flipped one at a time: a checked node becomes unchecked and
            // any other becomes checked.
            List<TreeListNode> Nodes = this.treeList1.GetNodeList();
            foreach (TreeListNode node in Nodes)
            {
                this.treeList1.SetNodeCheckState(node, node.Checked ? CheckState.Unchecked : CheckState.Checked);
            }
        }

        private void cbJobType_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// components owns the binding source and the context menu, so disposing it releases both.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Each editor's properties sit between BeginInit and EndInit, so initialization is held
        /// back until all settings are applied. rbPeriodic starts checked, so the offset controls
        /// start visible.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.teName = new DevExpress.XtraEditors.TextEdit();
            this.bindingSource1 = new System.Windows.Forms.BindingSource(this.components);
            this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
            this.ceEnable = new DevExpress.XtraEditors.CheckEdit();
            this.labelControl2 = new DevExpress.XtraEditors.LabelControl();
            this.cbJobType = new DevExpress.XtraEditors.ComboBoxEdit();
            this.rbPeriodic = new System.Windows.Forms.RadioButton();
            this.rbDayly = new System.Windows.Forms.RadioButton();
            this.timePeriod = new DevExpress.XtraEditors.TimeSpanEdit();
            this.lPeriod = new DevExpress.XtraEditors.LabelControl();
            this.lSdvig = new DevExpress.XtraEditors.LabelControl();
            this.timeSdvig = new DevExpress.XtraEditors.TimeSpanEdit();
            this.treeList = new DevExpress.XtraEditors.TreeListLookUpEdit();
            this.treeListLookUpEdit1TreeList = new DevExpress.XtraTreeList.TreeList();
            this.treeListColumn = new DevExpress.XtraTreeList.Columns.TreeListColumn();
            this.bCancel = new DevExpress.XtraEditors.SimpleButton();
            this.bOk = new DevExpress.XtraEditors.SimpleButton();
            this.ceInOnPeriod = new DevExpress.XtraEditors.CheckEdit();
            this.treeList1 = new DevExpress.XtraTreeList.TreeList();
            this.realDevName = new DevExpress.XtraTreeList.Columns.TreeListColumn();
            this.realDevType = new DevExpress.XtraTreeList.Columns.TreeListColumn();
            this.contextCheckUncheck = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mCheckedAll = new System.Windows.Forms.ToolStripMenuItem();
            this.mUncheckedAll = new System.Windows.Forms.ToolStripMenuItem();
            this.mInvert = new System.Windows.Forms.ToolStripMenuItem();
            this.ceAllData = new DevExpress.XtraEditors.CheckEdit();
            this.tbDevAddr = new System.Windows.Forms.TextBox();
            this.lDevAddr = new System.Windows.Forms.Label();
            this.tbFilePath = new System.Windows.Forms.TextBox();
            this.lFilePath = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.teName.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.bindingSource1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ceEnable.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cbJobType.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.timePeriod.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.timeSdvig.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.treeList.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.treeListLookUpEdit1TreeList)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ceInOnPeriod.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.treeList1)).BeginInit();
            this.contextCheckUncheck.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ceAllData.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // teName
            // 
            this.teName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.teName.DataBindings.Add(new System.Windows.Forms.Binding("EditValue", this.bindingSource1, "Name", true));
            this.teName.EditValue = "";
            this.teName.Location = new System.Drawing.Point(91, 12);
            this.teName.Name = "teName";
            this.teName.Size = new System.Drawing.Size(408, 20);
            this.teName.TabIndex = 0;
            // 
            // bindingSource1
            // 
            this.bindingSource1.DataSource = typeof(PowerHttpServer.Scheduler.Schedule);
            // 
            // labelControl1
            // 
            this.labelControl1.Location = new System.Drawing.Point(12, 15);
            this.labelControl1.Name = "labelControl1";
            this.labelControl1.Size = new System.Drawing.Size(73, 13);
            this.labelControl1.TabIndex = 1;
            this.labelControl1.Text = "Наименование";
            // 
            // ceEnable
            // 
            this.ceEnable.DataBindings.Add(new System.Windows.Forms.Binding("EditValue", this.bindingSource1, "Enable", true));
            this.ceEnable.Location = new System.Drawing.Point(12, 53);
            this.ceEnable.Name = "ceEnable";
            this.ceEnable.Properties.Caption = "Активно";
            this.ceEnable.Size = new System.Drawing.Size(75, 19);
            this.ceEnable.TabIndex = 2;
            // 
            // labelControl2
            // 
            this.labelControl2.Location = new System.Drawing.Point(91, 55);
            this.labelControl2.Name = "labelControl2";
            this.labelControl2.Size = new System.Drawing.Size(63, 13);
            this.labelControl2.TabIndex = 3;
            this.labelControl2.Text = "Тип задания";
            // 
            // cbJobType
            // 
            this.cbJobType.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.cbJobType.DataBindings.Add(new System.Windows.Forms.Binding("EditValue", this.bindingSource1, "ScheduleType", true));
            this.cbJobType.Location = new System.Drawing.Point(160, 52);
            this.cbJobType.Name = "cbJobType";
            this.cbJobType.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cbJobType.Properties.HotTrackItems = false;
            this.cbJobType.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cbJobType.Size = new System.Drawing.Size(339, 20);
            this.cbJobType.TabIndex = 4;
            this.cbJobType.SelectedIndexChanged += new System.EventHandler(this.cbJobType_SelectedIndexChanged);
            this.cbJobType.SelectedValueChanged += new System.EventHandler(this.cbJobType_SelectedValueChanged);
            // 
            // rbPeriodic
            // 
            this.rbPeriodic.AutoSize = true;
            this.rbPeriodic.Checked = true;
            this.rbPeriodic.Location = new System.Drawing.Point(12, 94);
            this.rbPeriodic.Name = "rbPeriodic";
            this.rbPeriodic.Size = new System.Drawing.Size(98, 17);
            this.rbPeriodic.TabIndex = 5;
            this.rbPeriodic.TabStop = true;
            this.rbPeriodic.Text = "Периодически";
            this.rbPeriodic.UseVisualStyleBackColor = true;
            this.rbPeriodic.CheckedChanged += new System.EventHandler(this.rbPeriodic_CheckedChanged);
            // 
            // rbDayly
            // 
            this.rbDayly.AutoSize = true;
            this.rbDayly.Location = new System.Drawing.Point(12, 117);
            this.rbDayly.Name = "rbDayly";
            this.rbDayly.Size = new System.Drawing.Size(82, 17);
            this.rbDayly.TabIndex = 6;
            this.rbDayly.Text = "ежедневно";
            this.rbDayly.UseVisualStyleBackColor = true;
            this.rbDayly.CheckedChanged += new System.EventHandler(this.rbPeriodic_CheckedChanged);
            // 
            // timePeriod
            // 
            this.timePeriod.EditValue = System.TimeSpan.Parse("00:00:00");
            this.timePeriod.Location = new System.Drawing.Point(301, 91);
            this.timePeriod.Name = "timePeriod";
            this.timePeriod.Properties.AllowEditDays = false;
            this.timePeriod.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.timePeriod.Properties.Mask.EditMask = "HH:mm:ss";
            this.timePeriod.Size = new System.Drawing.Size(98, 20);
            this.timePeriod.TabIndex = 7;
            // 
            // lPeriod
            // 
            this.lPeriod.Location = new System.Drawing.Point(160, 94);
            this.lPeriod.Name = "lPeriod";
            this.lPeriod.Size = new System.Drawing.Size(81, 13);
            this.lPeriod.TabIndex = 8;
            this.lPeriod.Text = "Период запуска";
            // 
            // lSdvig
            // 
            this.lSdvig.Location = new System.Drawing.Point(160, 114);
            this.lSdvig.Name = "lSdvig";
            this.lSdvig.Size = new System.Drawing.Size(126, 26);
            this.lSdvig.TabIndex = 10;
            this.lSdvig.Text = "Смещение относительно\r\nначала суток";
            // 
            // timeSdvig
            // 
            this.timeSdvig.EditValue = System.TimeSpan.Parse("00:00:00");
            this.timeSdvig.Location = new System.Drawing.Point(301, 118);
            this.timeSdvig.Name = "timeSdvig";
            this.timeSdvig.Properties.AllowEditDays = false;
            this.timeSdvig.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.timeSdvig.Properties.Mask.EditMask = "HH:mm:ss";
            this.timeSdvig.Size = new System.Drawing.Size(98, 20);
            this.timeSdvig.TabIndex = 9;
            // 
            // treeList
            // 
            this.treeList.Location = new System.Drawing.Point(160, 166);
            this.treeList.Name = "treeList";
            this.treeList.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.treeList.Properties.TreeList = this.treeListLookUpEdit1TreeList;
            this.treeList.Size = new System.Drawing.Size(339, 20);
            this.treeList.TabIndex = 11;
            // 
            // treeListLookUpEdit1TreeList
            // 
            this.treeListLookUpEdit1TreeList.Columns.AddRange(new DevExpress.XtraTreeList.Columns.TreeListColumn[] {
            this.treeListColumn});
            this.treeListLookUpEdit1TreeList.Location = new System.Drawing.Point(0, 0);
            this.treeListLookUpEdit1TreeList.Name = "treeListLookUpEdit1TreeList";
            this.treeListLookUpEdit1TreeList.OptionsBehavior.EnableFiltering = true;
            this.treeListLookUpEdit1TreeList.OptionsView.ShowIndentAsRowStyle = true;
            this.treeListLookUpEdit1TreeList.Size = new System.Drawing.Size(400, 200);
            this.treeListLookUpEdit1TreeList.TabIndex = 0;
            // 
            // treeListColumn
            // 
            this.treeListColumn.FieldName = "List";
            this.treeListColumn.Name = "treeListColumn";
            this.treeListColumn.Visible = true;
            this.treeListColumn.VisibleIndex = 0;
            // 
            // bCancel
            // 
            this.bCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.bCancel.Location = new System.Drawing.Point(424, 355);
            this.bCancel.Name = "bCancel";
            this.bCancel.Size = new System.Drawing.Size(75, 23);
            this.bCancel.TabIndex = 12;
            this.bCancel.Text = "Отменить";
            this.bCancel.Click += new System.EventHandler(this.bCancel_Click);
            // 
            // bOk
            // 
            this.bOk.Location = new System.Drawing.Point(324, 355);
            this.bOk.Name = "bOk";
            this.bOk.Size = new System.Drawing.Size(75, 23);
            this.bOk.TabIndex = 13;
            this.bOk.Text = "Записать";
            this.bOk.Click += new System.EventHandler(this.bOk_Click);
            // 
            // ceInOnPeriod
            // 
            this.ceInOnPeriod.DataBindings.Add(new System.Windows.Forms.Binding("EditValue", this.bindingSource1, "In_Timeon", true));
            this.ceInOnPeriod.Location = new System.Drawing.Point(12, 142);
            this.ceInOnPeriod.Name = "ceInOnPeriod";
            this.ceInOnPeriod.Properties.AutoWidth = true;
            this.ceInOnPeriod.Properties.Caption = "Во время включения";
            this.ceInOnPeriod.Size = new System.Drawing.Size(127, 19);
            this.ceInOnPeriod.TabIndex = 14;
            // 
            // treeList1
            // 
            this.treeList1.Columns.AddRange(new DevExpress.XtraTreeList.Columns.TreeListColumn[] {
            this.realDevName,
            this.realDevType});
            this.treeList1.ContextMenuStrip = this.contextCheckUncheck;
            this.treeList1.Location = new System.Drawing.Point(12, 189);
            this.treeList1.Name = "treeList1";
            this.treeList1.OptionsBehavior.AutoPopulateColumns = false;
            this.treeList1.OptionsBehavior.EnableFiltering = true;
            this.treeList1.OptionsBehavior.PopulateServiceColumns = true;
            this.treeList1.OptionsBehavior.SmartMouseHover = false;
            this.treeList1.OptionsView.ShowCheckBoxes = true;
            this.treeList1.Size = new System.Drawing.Size(487, 155);
            this.treeList1.TabIndex = 15;
            // 
            // realDevName
            // 
            this.realDevName.Caption = "Наименование";
            this.realDevName.FieldName = "Name";
            this.realDevName.MinWidth = 32;
            this.realDevName.Name = "realDevName";
            this.realDevName.OptionsColumn.AllowEdit = false;
            this.realDevName.OptionsColumn.ReadOnly = true;
            this.realDevName.Visible = true;
            this.realDevName.VisibleIndex = 0;
            // 
            // realDevType
            // 
            this.realDevType.Caption = "Тип";
            this.realDevType.FieldName = "DeviceType.Name";
            this.realDevType.Name = "realDevType";
            this.realDevType.OptionsColumn.AllowEdit = false;
            this.realDevType.OptionsColumn.ReadOnly = true;
            this.realDevType.Visible = true;
            this.realDevType.VisibleIndex = 1;
            // 
            // contextCheckUncheck
            // 
            this.contextCheckUncheck.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mCheckedAll,
            this.mUncheckedAll,
            this.mInvert});
            this.contextCheckUncheck.Name = "contextCheckUncheck";
            this.contextCheckUncheck.Size = new System.Drawing.Size(178, 70);
            this.contextCheckUncheck.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // mCheckedAll
            // 
            this.mCheckedAll.Name = "mCheckedAll";
            this.mCheckedAll.Size = new System.Drawing.Size(177, 22);
            this.mCheckedAll.Text = "Пометить все";
            this.mCheckedAll.Click += new System.EventHandler(this.mCheckedAll_Click);
            // 
            // mUncheckedAll
            // 
            this.mUncheckedAll.Name = "mUncheckedAll";
            this.mUncheckedAll.Size = new System.Drawing.Size(177, 22);
            this.mUncheckedAll.Text = "Снять все пометки";
            this.mUncheckedAll.Click += new System.EventHandler(this.mUncheckedAll_Click);
            // 
            // mInvert
            // 
            this.mInvert.Name = "mInvert";
            this.mInvert.Size = new System.Drawing.Size(177, 22);
            this.mInvert.Text = "Инвертировать";
            this.mInvert.Click += new System.EventHandler(this.mInvert_Click);
            // 
            // ceAllData
            // 
            this.ceAllData.Location = new System.Drawing.Point(160, 142);
            this.ceAllData.Name = "ceAllData";
            this.ceAllData.Properties.AutoWidth = true;
            this.ceAllData.Properties.Caption = "Все данные";
            this.ceAllData.Size = new System.Drawing.Size(81, 19);
            this.ceAllData.TabIndex = 16;
            // 
            // tbDevAddr
            // 
            this.tbDevAddr.Location = new System.Drawing.Point(399, 142);
            this.tbDevAddr.Name = "tbDevAddr";
            this.tbDevAddr.Size = new System.Drawing.Size(100, 21);
            this.tbDevAddr.TabIndex = 17;
            // 
            // lDevAddr
            // 
            this.lDevAddr.AutoSize = true;
            this.lDevAddr.Location = new System.Drawing.Point(271, 145);
            this.lDevAddr.Name = "lDevAddr";
            this.lDevAddr.Size = new System.Drawing.Size(122, 13);
            this.lDevAddr.TabIndex = 18;
            this.lDevAddr.Text = "Только для DevAddr`a";
            this.lDevAddr.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // tbFilePath
            // 
            this.tbFilePath.Location = new System.Drawing.Point(160, 189);
            this.tbFilePath.Margin = new System.Windows.Forms.Padding(0);
            this.tbFilePath.Multiline = true;
            this.tbFilePath.Name = "tbFilePath";
            this.tbFilePath.Size = new System.Drawing.Size(339, 25);
            this.tbFilePath.TabIndex = 19;
            this.tbFilePath.WordWrap = false;
            // 
            // lFilePath
            // 
            this.lFilePath.AutoSize = true;
            this.lFilePath.Location = new System.Drawing.Point(78, 195);
            this.lFilePath.Name = "lFilePath";
            this.lFilePath.Size = new System.Drawing.Size(76, 13);
            this.lFilePath.TabIndex = 20;
            this.lFilePath.Text = "Путь к файлу";
            // 
            // FFJobEdit
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(511, 390);
            this.Controls.Add(this.lFilePath);
            this.Controls.Add(this.tbFilePath);
            this.Controls.Add(this.lDevAddr);
            this.Controls.Add(this.tbDevAddr);
            this.Controls.Add(this.ceAllData);
            this.Controls.Add(this.ceInOnPeriod);
            this.Controls.Add(this.bOk);
            this.Controls.Add(this.bCancel);
            this.Controls.Add(this.treeList);
            this.Controls.Add(this.lSdvig);
            this.Controls.Add(this.timeSdvig);
            this.Controls.Add(this.lPeriod);
            this.Controls.Add(this.timePeriod);
            this.Controls.Add(this.rbDayly);
            this.Controls.Add(this.rbPeriodic);
            this.Controls.Add(this.cbJobType);
            this.Controls.Add(this.labelControl2);
            this.Controls.Add(this.ceEnable);
            this.Controls.Add(this.labelControl1);
            this.Controls.Add(this.teName);
            this.Controls.Add(this.treeList1);
            this.Name = "FFJobEdit";
            this.Text = "Редактирование задания";
            this.Load += new System.EventHandler(this.FFJobEdit_Load);
            ((System.ComponentModel.ISupportInitialize)(this.teName.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.bindingSource1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ceEnable.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cbJobType.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.timePeriod.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.timeSdvig.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.treeList.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.treeListLookUpEdit1TreeList)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ceInOnPeriod.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.treeList1)).EndInit();
            this.contextCheckUncheck.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.ceAllData.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
