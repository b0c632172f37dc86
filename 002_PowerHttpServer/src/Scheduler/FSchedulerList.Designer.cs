namespace PowerHttpServer.Scheduler
{
    partial class FSchedulerList
    {
        private System.ComponentModel.IContainer components = null;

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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FSchedulerList));
            this.barManager1 = new DevExpress.XtraBars.BarManager(this.components);
            this.bar2 = new DevExpress.XtraBars.Bar();
            this.mAdd = new DevExpress.XtraBars.BarSubItem();
            this.mEdit = new DevExpress.XtraBars.BarSubItem();
            this.mDelete = new DevExpress.XtraBars.BarSubItem();
            this.mRun = new DevExpress.XtraBars.BarButtonItem();
            this.mRunNow = new DevExpress.XtraBars.BarButtonItem();
            this.mStop = new DevExpress.XtraBars.BarButtonItem();
            this.barDockControlTop = new DevExpress.XtraBars.BarDockControl();
            this.barDockControlBottom = new DevExpress.XtraBars.BarDockControl();
            this.barDockControlLeft = new DevExpress.XtraBars.BarDockControl();
            this.barDockControlRight = new DevExpress.XtraBars.BarDockControl();
            this.barSubItem1 = new DevExpress.XtraBars.BarSubItem();
            this.barButtonItem1 = new DevExpress.XtraBars.BarButtonItem();
            this.barSubItem2 = new DevExpress.XtraBars.BarSubItem();
            this.barSubItem3 = new DevExpress.XtraBars.BarSubItem();
            this.gridShedule = new DevExpress.XtraGrid.GridControl();
            this.viewSchedule = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.gridColumn2 = new DevExpress.XtraGrid.Columns.GridColumn();
            this.repositoryItemCheckEdit1 = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit();
            this.gridColumn1 = new DevExpress.XtraGrid.Columns.GridColumn();
            this.gridColumn3 = new DevExpress.XtraGrid.Columns.GridColumn();
            this.gridColumn4 = new DevExpress.XtraGrid.Columns.GridColumn();
            ((System.ComponentModel.ISupportInitialize)(this.barManager1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridShedule)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewSchedule)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemCheckEdit1)).BeginInit();
            this.SuspendLayout();
            // 
            // barManager1
            // 
            this.barManager1.Bars.AddRange(new DevExpress.XtraBars.Bar[] {
            this.bar2});
            this.barManager1.DockControls.Add(this.barDockControlTop);
            this.barManager1.DockControls.Add(this.barDockControlBottom);
            this.barManager1.DockControls.Add(this.barDockControlLeft);
            this.barManager1.DockControls.Add(this.barDockControlRight);
            this.barManager1.Form = this;
            this.barManager1.Items.AddRange(new DevExpress.XtraBars.BarItem[] {
            this.mAdd,
            this.mEdit,
            this.mDelete,
            this.barSubItem1,
            this.barButtonItem1,
            this.barSubItem2,
            this.barSubItem3,
            this.mRun,
            this.mStop,
            this.mRunNow});
            this.barManager1.MainMenu = this.bar2;
            this.barManager1.MaxItemId = 10;
            // 
            // bar2
            // 
            this.bar2.BarName = "Главное меню";
            this.bar2.CanDockStyle = DevExpress.XtraBars.BarCanDockStyle.Top;
            this.bar2.DockCol = 0;
            this.bar2.DockRow = 0;
            this.bar2.DockStyle = DevExpress.XtraBars.BarDockStyle.Top;
            this.bar2.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[] {
            new DevExpress.XtraBars.LinkPersistInfo(this.mAdd),
            new DevExpress.XtraBars.LinkPersistInfo(this.mEdit),
            new DevExpress.XtraBars.LinkPersistInfo(this.mDelete),
            new DevExpress.XtraBars.LinkPersistInfo(this.mRun),
            new DevExpress.XtraBars.LinkPersistInfo(this.mRunNow),
            new DevExpress.XtraBars.LinkPersistInfo(this.mStop)});
            this.bar2.OptionsBar.DrawDragBorder = false;
            this.bar2.OptionsBar.MultiLine = true;
            this.bar2.OptionsBar.UseWholeRow = true;
            this.bar2.Text = "Главное меню";
            // 
            // mAdd
            // 
            this.mAdd.AllowRightClickInMenu = false;
            this.mAdd.Caption = "Добавить задачу";
            this.mAdd.Glyph = ((System.Drawing.Image)(resources.GetObject("mAdd.Glyph")));
            this.mAdd.Id = 0;
            this.mAdd.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("mAdd.LargeGlyph")));
            this.mAdd.Name = "mAdd";
            this.mAdd.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionInMenu;
            this.mAdd.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mAdd_ItemClick);
            // 
            // mEdit
            // 
            this.mEdit.Caption = "Редактировать задачу";
            this.mEdit.Glyph = ((System.Drawing.Image)(resources.GetObject("mEdit.Glyph")));
            this.mEdit.Id = 1;
            this.mEdit.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("mEdit.LargeGlyph")));
            this.mEdit.Name = "mEdit";
            this.mEdit.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionInMenu;
            this.mEdit.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mEdit_ItemClick);
            // 
            // mDelete
            // 
            this.mDelete.Caption = "Удалить задачу";
            this.mDelete.Glyph = ((System.Drawing.Image)(resources.GetObject("mDelete.Glyph")));
            this.mDelete.Id = 2;
            this.mDelete.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("mDelete.LargeGlyph")));
            this.mDelete.Name = "mDelete";
            this.mDelete.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionInMenu;
            this.mDelete.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mDelete_ItemClick);
            // 
            // mRun
            // 
            this.mRun.Border = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            this.mRun.ButtonStyle = DevExpress.XtraBars.BarButtonStyle.Check;
            this.mRun.Caption = "Запустить выполнение задач по расписанию";
            this.mRun.Glyph = ((System.Drawing.Image)(resources.GetObject("mRun.Glyph")));
            this.mRun.Id = 7;
            this.mRun.ItemAppearance.Pressed.BackColor = System.Drawing.Color.FromArgb(192, 255, 192);
            this.mRun.ItemAppearance.Pressed.Options.UseBackColor = true;
            this.mRun.ItemInMenuAppearance.Pressed.BackColor = System.Drawing.Color.FromArgb(192, 255, 192);
            this.mRun.ItemInMenuAppearance.Pressed.Options.UseBackColor = true;
            this.mRun.Name = "mRun";
            this.mRun.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mRun_ItemClick);
            // 
            // mRunNow
            // 
            this.mRunNow.Border = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            this.mRunNow.Caption = "Выполнить задачу немедленно";
            this.mRunNow.Glyph = ((System.Drawing.Image)(resources.GetObject("mRunNow.Glyph")));
            this.mRunNow.Id = 9;
            this.mRunNow.ItemAppearance.Pressed.BackColor = System.Drawing.Color.FromArgb(192, 255, 192);
            this.mRunNow.ItemAppearance.Pressed.Options.UseBackColor = true;
            this.mRunNow.ItemInMenuAppearance.Pressed.BackColor = System.Drawing.Color.FromArgb(192, 255, 192);
            this.mRunNow.ItemInMenuAppearance.Pressed.Options.UseBackColor = true;
            this.mRunNow.Name = "mRunNow";
            this.mRunNow.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mRunNow_ItemClick);
            // 
            // mStop
            // 
            this.mStop.Border = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            this.mStop.Caption = "Остановить выполнение задач по расписанию";
            this.mStop.Glyph = ((System.Drawing.Image)(resources.GetObject("mStop.Glyph")));
            this.mStop.Id = 8;
            this.mStop.ItemAppearance.Pressed.BackColor = System.Drawing.Color.FromArgb(192, 255, 192);
            this.mStop.ItemAppearance.Pressed.Options.UseBackColor = true;
            this.mStop.ItemInMenuAppearance.Pressed.BackColor = System.Drawing.Color.FromArgb(192, 255, 192);
            this.mStop.ItemInMenuAppearance.Pressed.Options.UseBackColor = true;
            this.mStop.Name = "mStop";
            this.mStop.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionInMenu;
            this.mStop.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mStop_ItemClick);
            // 
            // barDockControlTop
            // 
            this.barDockControlTop.CausesValidation = false;
            this.barDockControlTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.barDockControlTop.Location = new System.Drawing.Point(0, 0);
            this.barDockControlTop.Size = new System.Drawing.Size(611, 26);
            // 
            // barDockControlBottom
            // 
            this.barDockControlBottom.CausesValidation = false;
            this.barDockControlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.barDockControlBottom.Location = new System.Drawing.Point(0, 369);
            this.barDockControlBottom.Size = new System.Drawing.Size(611, 0);
            // 
            // barDockControlLeft
            // 
            this.barDockControlLeft.CausesValidation = false;
            this.barDockControlLeft.Dock = System.Windows.Forms.DockStyle.Left;
            this.barDockControlLeft.Location = new System.Drawing.Point(0, 26);
            this.barDockControlLeft.Size = new System.Drawing.Size(0, 343);
            // 
            // barDockControlRight
            // 
            this.barDockControlRight.CausesValidation = false;
            this.barDockControlRight.Dock = System.Windows.Forms.DockStyle.Right;
            this.barDockControlRight.Location = new System.Drawing.Point(611, 26);
            this.barDockControlRight.Size = new System.Drawing.Size(0, 343);
            // 
            // barSubItem1
            // 
            this.barSubItem1.Caption = "barSubItem1";
            this.barSubItem1.Glyph = ((System.Drawing.Image)(resources.GetObject("barSubItem1.Glyph")));
            this.barSubItem1.Id = 3;
            this.barSubItem1.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("barSubItem1.LargeGlyph")));
            this.barSubItem1.Name = "barSubItem1";
            this.barSubItem1.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionInMenu;
            // 
            // barButtonItem1
            // 
            this.barButtonItem1.Caption = "barButtonItem1";
            this.barButtonItem1.Id = 4;
            this.barButtonItem1.Name = "barButtonItem1";
            // 
            // barSubItem2
            // 
            this.barSubItem2.Caption = "barSubItem2";
            this.barSubItem2.Glyph = ((System.Drawing.Image)(resources.GetObject("barSubItem2.Glyph")));
            this.barSubItem2.Id = 5;
            this.barSubItem2.LargeGlyph = ((System.Drawing.Image)(resources.GetObject("barSubItem2.LargeGlyph")));
            this.barSubItem2.Name = "barSubItem2";
            this.barSubItem2.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionInMenu;
            // 
            // barSubItem3
            // 
            this.barSubItem3.Caption = "barSubItem3";
            this.barSubItem3.Glyph = ((System.Drawing.Image)(resources.GetObject("barSubItem3.Glyph")));
            this.barSubItem3.Id = 6;
            this.barSubItem3.Name = "barSubItem3";
            this.barSubItem3.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionInMenu;
            // 
            // gridShedule
            // 
            this.gridShedule.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridShedule.Location = new System.Drawing.Point(0, 26);
            this.gridShedule.MainView = this.viewSchedule;
            this.gridShedule.Name = "gridShedule";
            this.gridShedule.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {
            this.repositoryItemCheckEdit1});
            this.gridShedule.Size = new System.Drawing.Size(611, 343);
            this.gridShedule.TabIndex = 4;
            this.gridShedule.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.viewSchedule});
            // 
            // viewSchedule
            // 
            this.viewSchedule.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.gridColumn2,
            this.gridColumn1,
            this.gridColumn3,
            this.gridColumn4});
            this.viewSchedule.GridControl = this.gridShedule;
            this.viewSchedule.Name = "viewSchedule";
            this.viewSchedule.OptionsBehavior.AllowAddRows = DevExpress.Utils.DefaultBoolean.False;
            this.viewSchedule.OptionsBehavior.AllowDeleteRows = DevExpress.Utils.DefaultBoolean.False;
            this.viewSchedule.OptionsBehavior.AutoPopulateColumns = false;
            this.viewSchedule.OptionsBehavior.EditingMode = DevExpress.XtraGrid.Views.Grid.GridEditingMode.Inplace;
            this.viewSchedule.OptionsBehavior.EditorShowMode = DevExpress.Utils.EditorShowMode.Click;
            this.viewSchedule.OptionsView.ShowButtonMode = DevExpress.XtraGrid.Views.Base.ShowButtonModeEnum.ShowOnlyInEditor;
            this.viewSchedule.OptionsView.ShowGroupPanel = false;
            this.viewSchedule.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.viewSchedule_FocusedRowChanged);
            this.viewSchedule.CellValueChanged += new DevExpress.XtraGrid.Views.Base.CellValueChangedEventHandler(this.viewSchedule_CellValueChanged);
            // 
            // gridColumn2
            // 
            this.gridColumn2.Caption = "Активно";
            this.gridColumn2.ColumnEdit = this.repositoryItemCheckEdit1;
            this.gridColumn2.FieldName = "Enable";
            this.gridColumn2.Name = "gridColumn2";
            this.gridColumn2.Visible = true;
            this.gridColumn2.VisibleIndex = 0;
            this.gridColumn2.Width = 57;
            // 
            // repositoryItemCheckEdit1
            // 
            this.repositoryItemCheckEdit1.AutoHeight = false;
            this.repositoryItemCheckEdit1.Name = "repositoryItemCheckEdit1";
            // 
            // gridColumn1
            // 
            this.gridColumn1.Caption = "Наименование";
            this.gridColumn1.FieldName = "Name";
            this.gridColumn1.Name = "gridColumn1";
            this.gridColumn1.Visible = true;
            this.gridColumn1.VisibleIndex = 1;
            this.gridColumn1.Width = 428;
            // 
            // gridColumn3
            // 
            this.gridColumn3.Caption = "Тип";
            this.gridColumn3.FieldName = "ScheduleType";
            this.gridColumn3.Name = "gridColumn3";
            this.gridColumn3.OptionsColumn.AllowEdit = false;
            this.gridColumn3.Visible = true;
            this.gridColumn3.VisibleIndex = 2;
            this.gridColumn3.Width = 116;
            // 
            // gridColumn4
            // 
            this.gridColumn4.Caption = "Последний запуск";
            this.gridColumn4.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.gridColumn4.FieldName = "Last_Execute";
            this.gridColumn4.Name = "gridColumn4";
            this.gridColumn4.OptionsColumn.AllowEdit = false;
            this.gridColumn4.Visible = true;
            this.gridColumn4.VisibleIndex = 3;
            this.gridColumn4.Width = 135;
            // 
            // FSchedulerList
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(611, 369);
            this.Controls.Add(this.gridShedule);
            this.Controls.Add(this.barDockControlLeft);
            this.Controls.Add(this.barDockControlRight);
            this.Controls.Add(this.barDockControlBottom);
            this.Controls.Add(this.barDockControlTop);
            this.Name = "FSchedulerList";
            this.Text = "Список периодических задач";
            this.Load += new System.EventHandler(this.FSchedulerList_Load);
            ((System.ComponentModel.ISupportInitialize)(this.barManager1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridShedule)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewSchedule)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemCheckEdit1)).EndInit();
            this.ResumeLayout(false);

        }

        private DevExpress.XtraBars.BarDockControl barDockControlBottom;
        private DevExpress.XtraBars.BarDockControl barDockControlLeft;
        private DevExpress.XtraBars.BarDockControl barDockControlRight;
        private DevExpress.XtraBars.BarDockControl barDockControlTop;
        private DevExpress.XtraGrid.GridControl gridShedule;
        private DevExpress.XtraBars.BarManager barManager1;
        private DevExpress.XtraBars.Bar bar2;
        private DevExpress.XtraBars.BarSubItem mAdd;
        private DevExpress.XtraBars.BarSubItem mEdit;
        private DevExpress.XtraBars.BarSubItem mDelete;
        private DevExpress.XtraBars.BarSubItem barSubItem1;
        private DevExpress.XtraBars.BarSubItem barSubItem2;
        private DevExpress.XtraBars.BarSubItem barSubItem3;
        private DevExpress.XtraBars.BarButtonItem mRun;
        private DevExpress.XtraBars.BarButtonItem mRunNow;
        private DevExpress.XtraBars.BarButtonItem mStop;
        private DevExpress.XtraBars.BarButtonItem barButtonItem1;
        private DevExpress.XtraGrid.Views.Grid.GridView viewSchedule;
        private DevExpress.XtraGrid.Columns.GridColumn gridColumn1;
        private DevExpress.XtraGrid.Columns.GridColumn gridColumn2;
        private DevExpress.XtraGrid.Columns.GridColumn gridColumn3;
        private DevExpress.XtraGrid.Columns.GridColumn gridColumn4;
        private DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit repositoryItemCheckEdit1;
    }
}
