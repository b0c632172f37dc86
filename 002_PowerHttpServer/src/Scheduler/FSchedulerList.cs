/*
 * Shows each scheduler record in an editable grid, with menu actions to add, edit, delete or run a
 * job now, and to start or stop the shared scheduler. Rows are Schedule wrappers kept in
 * listsched, which is also the grid's data source, so every change to the list is followed by
 * RefreshDataSource. All records come from and are saved through the one data context opened in
 * the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Forms;
using DevExpress.XtraEditors;
using PowerExt;

using DevExpress.Xpo;


namespace PowerHttpServer.Scheduler
{
    public partial class FSchedulerList : XtraForm
    {
        /// <summary>
        /// Bound to the grid in the constructor; the grid reads this same list, so rows change only
        /// when it changes and the grid is refreshed.
        /// </summary>
        private List<Schedule> listsched = new List<Schedule>();
        private dbPowerExtDataContext _db;
        

        public FSchedulerList()
        {
            InitializeComponent();
            gridShedule.DataSource = listsched;
            _db = new dbPowerExtDataContext();
            // Must connect before Load runs, because RefreshGrid queries through this context.
            _db.Connect(DravonexPowerHttpServer.Powerdb);
            // Shows the check button pressed when the scheduler is already running.
            mRun.Down = DravonexPowerHttpServer.scheduleIsWork;
        }

        private void FSchedulerList_Load(object sender, EventArgs e)
        {
           RefreshGrid();
        }

        private void RefreshGrid()
        {
            // Appends one wrapper per stored record to the existing list without clearing it.
            listsched.AddRange(
                _db.QueryInTransaction<api_Scheduler>().Select(s => new Schedule(s))
            );
            gridShedule.RefreshDataSource();
        }

        private void mAdd_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            // Created in the form's session; it reaches the list only if the edit dialog returns
            // OK.
            var sched = new api_Scheduler(_db) {name = "Новое задание"};
            Schedule scheduleForm = new Schedule(sched);
            FFJobEdit formRR = new FFJobEdit(scheduleForm);
            if (formRR.ShowDialog() == DialogResult.OK)
            {
                listsched.Add(scheduleForm);
                gridShedule.RefreshDataSource();
            }
        }

        private void mEdit_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            var sched = viewSchedule.GetFocusedRow() as Schedule;
            // No focused row, as in an empty grid, leaves the action with nothing to do.
            if (sched == null) return;
            FFJobEdit formRR = new FFJobEdit(sched);
            if (formRR.ShowDialog() == DialogResult.OK) gridShedule.RefreshDataSource();
                
        }

        private void mDelete_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            var sched = viewSchedule.GetFocusedRow() as Schedule;
            if (sched == null) return;
            // Deletes and commits the record first, then drops its wrapper from the bound list.
            sched.Remove();
            listsched.Remove(sched);
            gridShedule.RefreshDataSource();
        }

        private void mRun_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            // Clicking a check button toggles its pressed state, so when the scheduler already
            // runs the button is pressed again rather than starting a second run.
            if (DravonexPowerHttpServer.scheduleIsWork)
                mRun.Down = true;
            else
                DravonexPowerHttpServer.This.RunScheduler();
            
        }

        private void mRunNow_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            var sched = viewSchedule.GetFocusedRow() as Schedule;
            if (sched == null) return;
            sched.Run();
            // Refreshes the grid so any change made by Run shows.
            gridShedule.RefreshDataSource();
        }

        private void mStop_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            if (DravonexPowerHttpServer.scheduleIsWork)
            {
                DravonexPowerHttpServer.This.StopScheduler();
                mRun.Down = false;
            }
        }

        private void viewSchedule_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
        {
            var sched = viewSchedule.GetFocusedRow() as Schedule;
            if (sched == null) return;
            // Reloads every record, not just the focused one, from the data store.
            listsched.ForEach(j=>j.Refresh());
        }

        private void viewSchedule_CellValueChanged(object sender, DevExpress.XtraGrid.Views.Base.CellValueChangedEventArgs e)
        {

            // Enable and Name are the columns left editable, and each edit is saved and committed
            // at once.
            var sched = viewSchedule.GetRow(e.RowHandle) as Schedule;

            if (sched != null)
                sched.Save();
        }

    }
}
