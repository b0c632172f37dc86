/*
 * Editor logic for scheduler jobs. Changing the type shows the csv path field only for
 * lamp_schedule. The first change also loads the device tree and fills the controls from the job's
 * stored parameters. OK checks the type and period and copies the form onto the job. It writes the
 * keys all, devaddr, file and devices as compact JSON into Request, then saves the job and
 * recalculates its next run. The keys written on OK are the same ones read back when the form
 * fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Xpo;
using DevExpress.XtraTreeList.Nodes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PowerExt;

namespace PowerHttpServer.Scheduler
{
    public partial class FFJobEdit
    {
        private dbPowerExtDataContext _db;
        private DevExpress.XtraTreeList.Columns.TreeListColumn treeListColumn;
        private DevExpress.XtraTreeList.Columns.TreeListColumn realDevName;
        private DevExpress.XtraTreeList.Columns.TreeListColumn realDevType;

        /// <summary>
        ///     Смена типа задания: путь к csv только для расписания; дерево устройств и параметры
        ///     задания заполняются из Request при первом показе
        /// </summary>
        private void cbJobType_SelectedValueChanged(object sender, EventArgs e)
        {
            // The field is shown only when EditValue is actually a schedule_type equal to
            // lamp_schedule. A null or other value hides it.
            bool file = cbJobType.EditValue is schedule_type && (schedule_type)cbJobType.EditValue == schedule_type.lamp_schedule;
            tbFilePath.Visible = lFilePath.Visible = file;

            // A non-null DataSource means setup already ran. Returning here keeps the double-click
            // handler from being attached twice and keeps user edits from being overwritten on
            // later type changes.
            if (treeList1.DataSource != null) return;
            tbFilePath.DoubleClick += FilePathSelect_Click;
            treeList1.DataSource = _db.Query<acc_RealDevice>().OrderBy(d => d.Name).ToList();

            JObject prm = _job.Parameters;
            ceAllData.Checked = (bool?)prm["all"] ?? false;
            tbDevAddr.Text = (string)prm["devaddr"] ?? "";
            tbFilePath.Text = (string)prm["file"] ?? "";
            // A missing "devices" key gives an empty set. Each token is cast to int, so a
            // non-integer entry throws.
            var ids = new HashSet<int>((prm["devices"] ?? new JArray()).Select(t => (int)t));
            foreach (TreeListNode node in treeList1.GetNodeList())
                node.Checked = treeList1.GetDataRecordByNode(node) is acc_RealDevice dev && ids.Contains(dev.Id_RealDevice);
        }

        /// <summary>
        ///     Запись задания: тип, периодичность, время, параметры (Request) и сохранение в api_Scheduler
        /// </summary>
        private void bOk_Click(object sender, EventArgs e)
        {
            if (!(cbJobType.EditValue is schedule_type))
            {
                MessageBox.Show("Не задан тип задания.");
                return;
            }
            // A missing or non-TimeSpan value counts as zero.
            TimeSpan period = timePeriod.EditValue as TimeSpan? ?? TimeSpan.Zero;
            // Only periodic jobs need a non-zero period. A daily job is accepted with a zero time.
            if (rbPeriodic.Checked && period == TimeSpan.Zero)
            {
                MessageBox.Show("Не задан период запуска.");
                return;
            }

            _job.Name = teName.Text;
            _job.Enable = ceEnable.Checked;
            _job.In_Timeon = ceInOnPeriod.Checked;
            _job.ScheduleType = (schedule_type)cbJobType.EditValue;
            // Any choice other than periodic is stored as Dayly.
            _job.Periodic = rbPeriodic.Checked ? JobPeriodicType.Periodic : JobPeriodicType.Dayly;
            _job.ExecTime = period;
            // The offset is kept only for periodic jobs and is reset to zero for daily ones.
            _job.OffsetTime = rbPeriodic.Checked ? timeSdvig.EditValue as TimeSpan? ?? TimeSpan.Zero : TimeSpan.Zero;

            // Collects Id_RealDevice of every checked node whose record is an acc_RealDevice,
            // skipping other records.
            var devices = treeList1.GetNodeList().Where(n => n.Checked)
                .Select(n => treeList1.GetDataRecordByNode(n)).OfType<acc_RealDevice>()
                .Select(d => d.Id_RealDevice).ToArray();
            // Formatting.None writes one line, for example
            // {"all":false,"devaddr":"","file":"","devices":[3,7]}. DevAddr and path are trimmed
            // before storing.
            _job.Request = new JObject
            {
                {"all", ceAllData.Checked},
                {"devaddr", tbDevAddr.Text.Trim()},
                {"file", tbFilePath.Text.Trim()},
                {"devices", new JArray(devices)}
            }.ToString(Formatting.None);

            // The job is saved first, then its next execution is recalculated.
            _job.Save();
            _job.RecalcNextExec();
            // Setting DialogResult on a modal form closes it and returns OK to the caller.
            DialogResult = DialogResult.OK;
        }
    }
}
