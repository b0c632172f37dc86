/*
 * Dialog that edits the light-sensor dimming settings held in static members of the service class.
 * Load copies the flags, the two minute values, the dimming bands and the sensor-to-base-station
 * map into the controls. Save validates the grids, writes everything back, saves both the band
 * list and the settings, and restarts dimming on a running service instance. Close discards edits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PowerHttpServer
{
    /// <summary>
    ///     Настройка диммирования по датчикам освещенности
    /// </summary>
    public class FLightness : Form
    {
        private IContainer components = null;
        private CheckBox cbUseLightness;
        private CheckBox cbMulticast;
        private CheckBox cbUseBS;
        private CheckBox cbTwice;
        private Label label1;
        private NumericUpDown numInterval;
        private Label label2;
        private NumericUpDown numWait;
        private Label label3;
        private DataGridView gridDimming;
        private DataGridViewTextBoxColumn colMin;
        private DataGridViewTextBoxColumn colMax;
        private DataGridViewTextBoxColumn colDimming;
        private Label label4;
        private DataGridView gridMac;
        private DataGridViewTextBoxColumn colSensor;
        private DataGridViewTextBoxColumn colBS;
        private Button bSave;
        private Button bClose;

        public FLightness()
        {
            InitializeComponent();
        }

        private void FLightness_Load(object sender, EventArgs e)
        {
            cbUseLightness.Checked = DravonexPowerHttpServer.UseLightness;
            cbMulticast.Checked = DravonexPowerHttpServer.UseMulticastLightness;
            cbUseBS.Checked = DravonexPowerHttpServer.UseLightnessBS;
            cbTwice.Checked = DravonexPowerHttpServer.LightnessTwice;
            // Clamping avoids the exception NumericUpDown throws for out-of-range values: an
            // interval of 2000 shows as 1440, and a wait of 0 shows as 1.
            numInterval.Value = Math.Max(numInterval.Minimum, Math.Min(numInterval.Maximum, DravonexPowerHttpServer.LightnessInterval));
            numWait.Value = Math.Max(numWait.Minimum, Math.Min(numWait.Maximum, DravonexPowerHttpServer.LightnessWait));

            gridDimming.Rows.Clear();
            // Null entries in the stored band array are skipped.
            foreach (LightnessDimming band in DravonexPowerHttpServer.SetLightnessDimming.Where(d => d != null))
                gridDimming.Rows.Add(band.Min, band.Max, band.Dimming);

            gridMac.Rows.Clear();
            // Base stations are joined with semicolons, a separator that Save splits on.
            foreach (KeyValuePair<string, List<string>> ls in DravonexPowerHttpServer.LightnessMAC)
                gridMac.Rows.Add(ls.Key, string.Join(";", ls.Value));
        }

        private void bSave_Click(object sender, EventArgs e)
        {
            // EndEdit commits any cell still being edited so its text is read below.
            gridDimming.EndEdit();
            gridMac.EndEdit();

            DravonexPowerHttpServer.UseLightness = cbUseLightness.Checked;
            DravonexPowerHttpServer.UseMulticastLightness = cbMulticast.Checked;
            DravonexPowerHttpServer.UseLightnessBS = cbUseBS.Checked;
            DravonexPowerHttpServer.LightnessTwice = cbTwice.Checked;
            DravonexPowerHttpServer.LightnessInterval = (int)numInterval.Value;
            DravonexPowerHttpServer.LightnessWait = (int)numWait.Value;
            var bands = new List<LightnessDimming>();
            foreach (DataGridViewRow row in gridDimming.Rows)
            {
                int min, max, dimming;
                // A band is kept only if all three cells parse as integers and max exceeds min.
                // Other rows, including the empty new row, are dropped silently: 100/50/30 is
                // dropped, while 0/100/30 is kept.
                if (row.IsNewRow || !int.TryParse(Convert.ToString(row.Cells[0].Value), out min) ||
                    !int.TryParse(Convert.ToString(row.Cells[1].Value), out max) ||
                    !int.TryParse(Convert.ToString(row.Cells[2].Value), out dimming) || max <= min)
                    continue;
                bands.Add(new LightnessDimming(dimming, min, max));
            }
            // Bands are stored sorted by their lower bound, whatever the grid order.
            DravonexPowerHttpServer.SetLightnessDimming = bands.OrderBy(b => b.Min).ToArray();

            var macs = new Dictionary<string, List<string>>();
            foreach (DataGridViewRow row in gridMac.Rows)
            {
                // Sensor addresses are trimmed and upper-cased, and a repeated sensor keeps its
                // last row. Base stations may be separated by semicolons, commas or spaces.
                string sensor = Convert.ToString(row.Cells[0].Value).Trim().ToUpper();
                if (row.IsNewRow || sensor == "") continue;
                macs[sensor] = Convert.ToString(row.Cells[1].Value)
                    .Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            DravonexPowerHttpServer.LightnessMAC = macs;

            // The band list is saved separately from Settings; dimming restarts only when a
            // service instance exists.
            DravonexPowerHttpServer.SaveLightnessDimming();
            Properties.Settings.Default.Save();
            if (DravonexPowerHttpServer.This != null)
                DravonexPowerHttpServer.This.StartDimming();

            DialogResult = DialogResult.OK;
            Close();
        }

        private void bClose_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// numWait has a minimum of 1 while numInterval may be 0; both stop at 1440 minutes.
        /// </summary>
        private void InitializeComponent()
        {
            this.cbUseLightness = new CheckBox();
            this.cbMulticast = new CheckBox();
            this.cbUseBS = new CheckBox();
            this.cbTwice = new CheckBox();
            this.label1 = new Label();
            this.numInterval = new NumericUpDown();
            this.label2 = new Label();
            this.numWait = new NumericUpDown();
            this.label3 = new Label();
            this.gridDimming = new DataGridView();
            this.colMin = new DataGridViewTextBoxColumn();
            this.colMax = new DataGridViewTextBoxColumn();
            this.colDimming = new DataGridViewTextBoxColumn();
            this.label4 = new Label();
            this.gridMac = new DataGridView();
            this.colSensor = new DataGridViewTextBoxColumn();
            this.colBS = new DataGridViewTextBoxColumn();
            this.bSave = new Button();
            this.bClose = new Button();
            ((ISupportInitialize)(this.numInterval)).BeginInit();
            ((ISupportInitialize)(this.numWait)).BeginInit();
            ((ISupportInitialize)(this.gridDimming)).BeginInit();
            ((ISupportInitialize)(this.gridMac)).BeginInit();
            this.SuspendLayout();
            // 
            // cbUseLightness
            // 
            this.cbUseLightness.AutoSize = true;
            this.cbUseLightness.Location = new Point(12, 12);
            this.cbUseLightness.Name = "cbUseLightness";
            this.cbUseLightness.Text = "Использовать датчики освещенности";
            // 
            // cbMulticast
            // 
            this.cbMulticast.AutoSize = true;
            this.cbMulticast.Location = new Point(12, 35);
            this.cbMulticast.Name = "cbMulticast";
            this.cbMulticast.Text = "Использовать multicast для передачи диммирования";
            // 
            // cbUseBS
            // 
            this.cbUseBS.AutoSize = true;
            this.cbUseBS.Location = new Point(12, 58);
            this.cbUseBS.Name = "cbUseBS";
            this.cbUseBS.Text = "Диммирование по блочному контроллеру";
            // 
            // cbTwice
            // 
            this.cbTwice.AutoSize = true;
            this.cbTwice.Location = new Point(12, 81);
            this.cbTwice.Name = "cbTwice";
            this.cbTwice.Text = "Диммирование до и после таймера";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 110);
            this.label1.Name = "label1";
            this.label1.Text = "Интервал диммирования, мин.";
            // 
            // numInterval
            // 
            this.numInterval.Location = new Point(250, 108);
            this.numInterval.Maximum = new decimal(new int[] { 1440, 0, 0, 0 });
            this.numInterval.Name = "numInterval";
            this.numInterval.Size = new Size(70, 20);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(12, 136);
            this.label2.Name = "label2";
            this.label2.Text = "Период диммирования, мин.";
            // 
            // numWait
            // 
            this.numWait.Location = new Point(250, 134);
            this.numWait.Maximum = new decimal(new int[] { 1440, 0, 0, 0 });
            this.numWait.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numWait.Name = "numWait";
            this.numWait.Size = new Size(70, 20);
            this.numWait.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(12, 164);
            this.label3.Name = "label3";
            this.label3.Text = "Диммирование по освещенности";
            // 
            // gridDimming
            // 
            this.gridDimming.Columns.AddRange(new DataGridViewColumn[] { this.colMin, this.colMax, this.colDimming });
            this.gridDimming.Location = new Point(12, 182);
            this.gridDimming.Name = "gridDimming";
            this.gridDimming.Size = new Size(400, 140);
            this.colMin.HeaderText = "Освещенность от";
            this.colMin.Name = "colMin";
            this.colMax.HeaderText = "до";
            this.colMax.Name = "colMax";
            this.colDimming.HeaderText = "Диммирование, %";
            this.colDimming.Name = "colDimming";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(12, 330);
            this.label4.Name = "label4";
            this.label4.Text = "Датчики и базовые станции (MAC через ;)";
            // 
            // gridMac
            // 
            this.gridMac.Columns.AddRange(new DataGridViewColumn[] { this.colSensor, this.colBS });
            this.gridMac.Location = new Point(12, 348);
            this.gridMac.Name = "gridMac";
            this.gridMac.Size = new Size(400, 120);
            this.colSensor.HeaderText = "Датчик";
            this.colSensor.Name = "colSensor";
            this.colBS.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.colBS.HeaderText = "Базовые станции";
            this.colBS.Name = "colBS";
            // 
            // bSave
            // 
            this.bSave.Location = new Point(256, 478);
            this.bSave.Name = "bSave";
            this.bSave.Size = new Size(75, 23);
            this.bSave.Text = "Сохранить";
            this.bSave.Click += new EventHandler(this.bSave_Click);
            // 
            // bClose
            // 
            this.bClose.Location = new Point(337, 478);
            this.bClose.Name = "bClose";
            this.bClose.Size = new Size(75, 23);
            this.bClose.Text = "Закрыть";
            this.bClose.Click += new EventHandler(this.bClose_Click);
            // 
            // FLightness
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(424, 513);
            this.Controls.AddRange(new Control[] { this.cbUseLightness, this.cbMulticast, this.cbUseBS, this.cbTwice,
                this.label1, this.numInterval, this.label2, this.numWait, this.label3, this.gridDimming,
                this.label4, this.gridMac, this.bSave, this.bClose });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "FLightness";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Использование датчиков освещенности";
            this.Load += new EventHandler(this.FLightness_Load);
            ((ISupportInitialize)(this.numInterval)).EndInit();
            ((ISupportInitialize)(this.numWait)).EndInit();
            ((ISupportInitialize)(this.gridDimming)).EndInit();
            ((ISupportInitialize)(this.gridMac)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
