/*
 * A modal dialog that loads the HTTP server, database and LoRaWAN options from static members of
 * DravonexPowerHttpServer in its Load handler, lets the user edit them on two tabs, and writes
 * them back when Save is pressed. Most text and number edits, the protocol choice and the database
 * choice set the modified flag. A Save that passes its checks writes the WAN, MQTT, profile, CRC
 * and start-value settings in every case, but writes connection type, port, database and database
 * login only when the flag is set, and reports which happened through DialogResult OK or Ignore.
 * Opening the second tab lists device field definitions from the chosen database, and
 * startvalue_id carries the chosen id into Save.
 */
using DevExpress.Xpo;
using Newtonsoft.Json;
using PowerExt;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PowerHttpServer
{
  public class SettingsServer : Form
  {
    /// <summary>
    /// Copies of the stored URL and port taken in Load and used to seed the connection-type list
    /// and the port box.
    /// </summary>
    private string url_backup;
    private ushort port_backup;
    /// <summary>
    /// Set by Changed and DBChanged. Load clears it as its last step, so the values Load writes
    /// into the controls do not count as user edits.
    /// </summary>
    private bool modified;

    /// <summary>
    /// Id of the chosen device field definition, with -1 meaning none. Load seeds it from the
    /// stored setting, DBChanged resets it, the combo's selection handler updates it, and Save
    /// writes it.
    /// </summary>
    private int startvalue_id;

    /// <summary>
    /// Rows built once in the constructor. The grid is bound to this list, so checkbox and devaddr
    /// edits land in these objects, which Save then serialises and turns into the ignore list.
    /// </summary>
    private List<Row> profs;

    private IContainer components = null;
    private Button bClose;
    private Button bSave;
    private OpenFileDialog openFile;
    private DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
    private DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
    private TabControl tabControl1;
    private TabPage tabPage1;
    private Button bSmart;
    private TextBox tbSmartReporter;
    private Label label14;
    private DevExpress.XtraEditors.GroupControl groupControl1;
    private CheckBox cbUseMultDevice;
    private TextBox tbMqttTopic;
    private Label label13;
    private Label label12;
    private DataGridView profilesgrid;
    private DataGridViewCheckBoxColumn colUse;
    private DataGridViewTextBoxColumn colprofile;
    private DataGridViewTextBoxColumn coldevaddr;
    private NumericUpDown numWanCounts;
    private Label label11;
    private NumericUpDown numWaitResp;
    private Label label10;
    private Label label9;
    private Label label8;
    private DateTimePicker queueTo;
    private Label label7;
    private DateTimePicker queueFrom;
    private DevExpress.XtraEditors.ComboBoxEdit ddProtokol;
    private DevExpress.XtraEditors.LabelControl labelControl2;
    private TextBox tbWanPass;
    private TextBox tbWanLogin;
    private Label label5;
    private Label label6;
    private DevExpress.XtraEditors.LabelControl labelControl1;
    private DevExpress.XtraEditors.TextEdit teConnectAdr;
    private Button bControlDB;
    private TextBox tbPass;
    private TextBox tbUser;
    private Label label4;
    private Label labal100;
    private ComboBox cbDB;
    private Label label3;
    private ComboBox cbProtokolType;
    private Label label1;
    private NumericUpDown numPort;
    private Label label2;
    private TabPage tabPage2;
    private ComboBox cbDefStartValue;
    private Label label15;
    private CheckBox cbNoCRC;
    private TreeView treeAdr;
    private Label label16;
    private CheckBox cbIxlaviaReinit;
    private CheckBox cbUseReqCRC;

    public SettingsServer()
    {
      modified = false;
      startvalue_id = -1;
      InitializeComponent();
      // Turned off before binding so the grid shows only the three designer columns, which are
      // matched to Row properties by DataPropertyName.
      this.profilesgrid.AutoGenerateColumns = false;
      // Each profile becomes a row whose Use box is ticked unless that profile is in
      // IgnoreProfiles. The profile is stored as its enum name so Save can turn it back with
      // Enum.Parse.
      profs = DravonexPowerHttpServer.profiles.Select(p => new Row { profile = p.profile.ToString(), devaddr = p.DefaultGroupDevAddr, Use = !DravonexPowerHttpServer.IgnoreProfiles.Contains(p.profile), }).ToList();

      this.profilesgrid.DataSource = profs;
      Text = string.Format("Настройка сервера №№{0}", Application.ProductVersion);
    }

    private void bClose_Click(object sender, EventArgs e)
    {
      DialogResult = DialogResult.Cancel;
      Close();
    }

    private void bSave_Click(object sender, EventArgs e)
    {
      // A database must be chosen before anything is written, so returning here leaves every
      // setting as it was.
      if (cbDB.SelectedIndex < 0)
      {
        MessageBox.Show("Не задана используемая БД \"Энергоресурсов\".");
        return;
      }

      // The protocol is stored before the address checks below, so an early return further down
      // keeps the new protocol.
      DravonexPowerHttpServer.WanProtokol = (LoraWanProtokol)ddProtokol.EditValue;

      switch (DravonexPowerHttpServer.WanProtokol)
      {
        // With no WAN protocol, the address, login and password are cleared and digest is left as
        // it was.
        case LoraWanProtokol.None:
          DravonexPowerHttpServer.WanConnect = "";
          DravonexPowerHttpServer.WanLogin = "";
          DravonexPowerHttpServer.WanPass = "";
          break;
        case LoraWanProtokol.DravonexLoraWAN:
        case LoraWanProtokol.DravonexApi:
          if (!teConnectAdr.Text.StartsWith("http://"))
            teConnectAdr.Text = "http://" + teConnectAdr.Text.Trim();
          else
            teConnectAdr.Text = teConnectAdr.Text.Trim();

          // The Uri constructor is used only as a format check. A malformed address throws, a
          // warning is shown, and the save stops with the field left in its prefixed form.
          try
          {
            var lookup = new Uri(teConnectAdr.Text);
          }
          catch (Exception exception)
          {
            MessageBox.Show("Неправильный путь LoraWan", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
          }

          // The new auth object is assigned before Init runs, so it stays in place even if Init
          // fails and the user chooses to continue.
          if (DravonexPowerHttpServer.WanProtokol == LoraWanProtokol.DravonexLoraWAN)
            DravonexPowerHttpServer.digest = new DigestAuthFixer();
          else
            DravonexPowerHttpServer.digest = new DravonexApiOnLora();
          DravonexPowerHttpServer.WanConnect = teConnectAdr.Text;
          DravonexPowerHttpServer.WanLogin = tbWanLogin.Text.Trim();
          DravonexPowerHttpServer.WanPass = tbWanPass.Text.Trim();

          // When Init returns false, the user can continue with the values already stored or
          // answer No to stop the rest of the save.
          if (!DravonexPowerHttpServer.digest.Init(DravonexPowerHttpServer.WanConnect, DravonexPowerHttpServer.WanLogin, DravonexPowerHttpServer.WanPass))
          {
            if (MessageBox.Show("Не смог подключиться к Lora-серверу. Продолжить работу без подключения к Lora-серверу?", "ВНИМАНИЕ", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
              return;
          }
          break;
        case LoraWanProtokol.ERTelecom:
          // This protocol is given the https prefix in the same way that the branch above adds
          // http.
          if (!teConnectAdr.Text.StartsWith("https://"))
            teConnectAdr.Text = "https://" + teConnectAdr.Text.Trim();
          else
            teConnectAdr.Text = teConnectAdr.Text.Trim();

          try
          {
            var lookup = new Uri(teConnectAdr.Text);
          }
          catch (Exception exception)
          {
            MessageBox.Show("Неправильный путь LoraWan", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
          }

          DravonexPowerHttpServer.WanConnect = teConnectAdr.Text;
          // Login and password are kept as typed, without the trimming used in the Dravonex branch.
          DravonexPowerHttpServer.WanLogin = tbWanLogin.Text;
          DravonexPowerHttpServer.WanPass = tbWanPass.Text;
          DravonexPowerHttpServer.digest = new ERAuthFixer();
          if (!DravonexPowerHttpServer.digest.Init(DravonexPowerHttpServer.WanConnect, DravonexPowerHttpServer.WanLogin, DravonexPowerHttpServer.WanPass))
          {
            if (MessageBox.Show("Не смог подключиться к Lora-серверу. Продолжить работу без подключения к Lora-серверу?", "ВНИМАНИЕ", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
              return;
          }
          break;
      }

      DravonexPowerHttpServer.MqttTopic = tbMqttTopic.Text;
      DravonexPowerHttpServer.WaitResponce = (ushort)numWaitResp.Value;
      DravonexPowerHttpServer.WanCounts = (ushort)numWanCounts.Value;
      // Every row is kept here, ticked or not, as a JSON array of objects with profile, devaddr
      // and Use keys.
      DravonexPowerHttpServer.DefaultProfiles = JsonConvert.SerializeObject(profs.ToArray());
      // Unticked rows are parsed back to LoraProfiles by name. The names came from ToString in the
      // constructor, so they round-trip.
      DravonexPowerHttpServer.IgnoreProfiles = profs.Where(r => r.Use == false).Select(r => (LoraProfiles)Enum.Parse(typeof(LoraProfiles), r.profile)).ToList();
      DravonexPowerHttpServer.SmartReporterPath = tbSmartReporter.Text.Trim();

      // Called after IgnoreProfiles is replaced on the line above, so the new list is the one
      // passed on.
      DravonexPowerHttpServer.SaveIgnoreProfiles();

      DravonexPowerHttpServer.UseMulticastDevice = cbUseMultDevice.Checked;

      // -1 means the definitions were listed and none is chosen. A tab never opened keeps
      // startvalue_id: the stored id, or -1 after the database changed.
      if (cbDefStartValue.Items.Count > 0 && cbDefStartValue.SelectedItem == null)
        DravonexPowerHttpServer.DefinitionStartValueId = -1;
      else
        DravonexPowerHttpServer.DefinitionStartValueId = startvalue_id;

      DravonexPowerHttpServer.NoCrc = cbNoCRC.Checked;
      DravonexPowerHttpServer.CRCRequest = cbUseReqCRC.Checked;

      // DateTime equality includes the date part, so a picker whose date differs also counts as
      // changed and triggers the restarts.
      if (DravonexPowerHttpServer.TimeQueueFrom != queueFrom.Value || DravonexPowerHttpServer.TimeQueueTo != queueTo.Value)
      {
        DravonexPowerHttpServer.TimeQueueFrom = queueFrom.Value;
        DravonexPowerHttpServer.TimeQueueTo = queueTo.Value;

        // Both times are stored first, so the queue, dimming and scheduler restart with the new
        // window.
        DravonexPowerHttpServer.This.StartQueue(true);
        DravonexPowerHttpServer.This.StartDimming();
        DravonexPowerHttpServer.This.RunScheduler();
      }

      // Only the connection type, port, database and its login are held back when nothing was
      // flagged as modified. Everything above has already been written to DravonexPowerHttpServer, and
      // Ignore tells the caller this happened. Queue times, CRC and multicast boxes have no
      // Changed handler, so they never set the flag.
      if (!modified)
      {
        DialogResult = System.Windows.Forms.DialogResult.Ignore;
        Close();
        return;
      }

      // The list holds "HTTP" and "HTTPS". With nothing selected, the cast yields null.
      DravonexPowerHttpServer.Url = (string)cbProtokolType.SelectedItem;
      DravonexPowerHttpServer.Port = (int)numPort.Value;
      DravonexPowerHttpServer.DbId = (DBInfo)cbDB.SelectedItem;
      DravonexPowerHttpServer.DBLogin = tbUser.Text;
      DravonexPowerHttpServer.DBPass = tbPass.Text;

      DialogResult = System.Windows.Forms.DialogResult.OK;
      Close();
    }

    /// <summary>
    /// Gathers the ids of every checked node at any depth and replaces TwitchGroups with them. An
    /// empty tree leaves TwitchGroups unchanged.
    /// </summary>
    private void SaveGroupsTwitch()
    {
      if (treeAdr.Nodes.Count == 0) return;

      var list = new List<Int32>();
      foreach (TreeNode node in treeAdr.Nodes)
        list.AddRange(GetCheckedAdr(node));

      DravonexPowerHttpServer.TwitchGroups = list;
    }

    /// <summary>
    /// Depth-first walk: the node's own id comes first if it is checked, followed by its children's
    /// ids. Each Tag is expected to hold an acc_PostAdress.
    /// </summary>
    private List<Int32> GetCheckedAdr(TreeNode root)
    {
      var list = new List<Int32>();
      if (root.Checked)
        list.Add(((acc_PostAdress)root.Tag).Id_PostAdress);

      foreach (TreeNode r in root.Nodes)
      {
        list.AddRange(GetCheckedAdr(r));
      }
      return list;
    }

    /// <summary>
    /// Setting the controls here fires Changed and DBChanged, which is why modified is cleared
    /// again at the end.
    /// </summary>
    private void SettingsServer_Load(object sender, EventArgs e)
    {
      url_backup = DravonexPowerHttpServer.Url;
      port_backup = (ushort)DravonexPowerHttpServer.Port;
      numPort.Value = port_backup;
      // Upper-cased to match the list items. A value matching neither item leaves no selection.
      cbProtokolType.SelectedItem = url_backup.ToUpper();
      var items = DBInfo.enumAvalDBs();
      cbDB.Items.AddRange(items);
      ddProtokol.Properties.Items.AddRange(Enum.GetValues(typeof(LoraWanProtokol)));
      if (DravonexPowerHttpServer.DbId != null)
      {
        var guid = DravonexPowerHttpServer.DbId.id;
        // FindIndex gives -1 when the stored id is not among the available databases, which leaves
        // no selection and makes Save refuse until one is picked.
        cbDB.SelectedIndex = items.ToList().FindIndex(d => d.id == guid);
      }
      tbUser.Text = DravonexPowerHttpServer.DBLogin;
      tbPass.Text = DravonexPowerHttpServer.DBPass;
      cbUseMultDevice.Checked = DravonexPowerHttpServer.UseMulticastDevice;
      teConnectAdr.Text = DravonexPowerHttpServer.WanConnect;
      ddProtokol.EditValue = DravonexPowerHttpServer.WanProtokol;
      tbWanLogin.Text = DravonexPowerHttpServer.WanLogin;
      tbWanPass.Text = DravonexPowerHttpServer.WanPass;
      queueFrom.Value = DravonexPowerHttpServer.TimeQueueFrom;
      queueTo.Value = DravonexPowerHttpServer.TimeQueueTo;
      numWaitResp.Value = DravonexPowerHttpServer.WaitResponce;
      numWanCounts.Value = DravonexPowerHttpServer.WanCounts;
      tbMqttTopic.Text = DravonexPowerHttpServer.MqttTopic;
      tbSmartReporter.Text = DravonexPowerHttpServer.SmartReporterPath;
      // This must come after the database selection above, because selecting a database fires
      // DBChanged, which resets startvalue_id to -1.
      startvalue_id = DravonexPowerHttpServer.DefinitionStartValueId;
      cbNoCRC.Checked = DravonexPowerHttpServer.NoCrc;
      cbUseReqCRC.Checked = DravonexPowerHttpServer.CRCRequest;
      modified = false;
    }

    private void Changed(object sender, EventArgs e)
    {
      modified = true;
    }

    private void DBChanged(object sender, EventArgs e)
    {
      modified = true;
      // Definition ids come from the selected database, so switching databases drops the previous
      // choice. The check button's caption is also reset.
      startvalue_id = -1;
      bControlDB.Text = "Проверить";
    }

    private void bControlDB_Click(object sender, EventArgs e)
    {
      if (cbDB.SelectedIndex < 0) return;
      var db = (DBInfo)cbDB.SelectedItem;
      string s;
      // Tries the typed user and password against the selected database, and a null result is
      // shown as failure on the button.
      var stg = StorageNetExt.Connect2DB(out s, db.id, tbUser.Text, true, tbPass.Text, db.settings, db.clsid, true);
      if (stg != null)
        bControlDB.Text = "Ok";
      else
        bControlDB.Text = "Ошибка";
    }

    private void tbPass_KeyDown(object sender, KeyEventArgs e)
    {
      var tb = sender as TextBox;
      if (tb == null) return;
      // Ctrl+Shift+Insert copies the box's full text to the clipboard as plain text.
      if (e.KeyCode == Keys.Insert && e.Shift && e.Control)
      {
        System.Windows.Forms.Clipboard.SetData(System.Windows.Forms.DataFormats.GetFormat(DataFormats.Text).Name, tb.Text);
      }
    }

    private void bSmart_Click(object sender, EventArgs e)
    {
      // With no path typed, the dialog starts from the executable's location and suggests
      // ReportingConsole.exe. Otherwise it starts from the full form of the typed path, and Cancel
      // keeps the text.
      openFile.InitialDirectory = string.IsNullOrEmpty(tbSmartReporter.Text) ? Application.ExecutablePath : System.IO.Path.GetFullPath(tbSmartReporter.Text);
      openFile.FileName = string.IsNullOrEmpty(tbSmartReporter.Text) ? "ReportingConsole.exe" : tbSmartReporter.Text;
      if (openFile.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        return;
      tbSmartReporter.Text = openFile.FileName;
    }

    private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
    {
      // Only the second tab triggers this, and the list is cleared on every visit. If no database
      // is chosen or the connection fails, the list stays empty, and Save then keeps startvalue_id
      // as it is.
      if (tabControl1.SelectedIndex == 1)
      {
        cbDefStartValue.Items.Clear();
        if (cbDB.SelectedIndex < 0) return;
        StorageNetExt stg;
        // The server's open storage is used when there is one. Otherwise a connection is made with
        // the credentials typed on the first tab.
        if (DravonexPowerHttpServer.Stg != null)
          stg = DravonexPowerHttpServer.Stg;
        else
        {
          var db = (DBInfo)cbDB.SelectedItem;
          string s;
          stg = StorageNetExt.Connect2DB(out s, db.id, tbUser.Text, true, tbPass.Text, db.settings, db.clsid, true);
          if (stg == null) return;
        }
        using (var session = new dbPowerExtDataContext(stg))
        {
          if (!session.IsConnected) return;
          var q = session.QueryInTransaction<device_user_field_definition>();
          var items = q.Select(d => new Def_Value(d)).ToArray();
          cbDefStartValue.Items.AddRange(items);
          // FindIndex gives -1 when no definition has startvalue_id, leaving nothing selected.
          // Because the list is not empty, Save then writes -1.
          cbDefStartValue.SelectedIndex = Array.FindIndex(items, p => p.item.ID == startvalue_id);
        }
      }
    }

    /// <summary>
    /// Applies CheckNode to every root so the tree shows the stored groups.
    /// </summary>
    private void FillTree()
    {
      foreach (TreeNode root in treeAdr.Nodes)
      {
        CheckNode(root);
      }
    }

    private void CheckNode(TreeNode root)
    {
      // Ticks nodes whose id is in TwitchGroups, unticks the rest, and recurses through all
      // children.
      root.Checked = DravonexPowerHttpServer.TwitchGroups.Contains(((acc_PostAdress)root.Tag).Id_PostAdress);
      foreach (TreeNode node in root.Nodes)
      {
        CheckNode(node);
      }
    }

    private void cbDefStartValue_SelectedIndexChanged(object sender, EventArgs e)
    {
      // A cleared selection maps to -1; otherwise the definition's ID is used.
      startvalue_id = cbDefStartValue.SelectedItem == null ? -1 : ((Def_Value)cbDefStartValue.SelectedItem).item.ID;
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Changed is wired to the connection type, port, database login, WAN address, login, password,
    /// protocol, MQTT topic and both WAN counters, and DBChanged to the database list. The queue
    /// pickers, SmartReporter path, checkboxes and grid have no change handler.
    /// </summary>
    private void InitializeComponent()
    {
      this.bSave = new Button();
      this.bClose = new Button();
      this.openFile = new OpenFileDialog();
      this.tabControl1 = new TabControl();
      this.tabPage1 = new TabPage();
      this.bSmart = new Button();
      this.tbSmartReporter = new TextBox();
      this.label14 = new Label();
      this.groupControl1 = new DevExpress.XtraEditors.GroupControl();
      this.cbUseMultDevice = new CheckBox();
      this.tbMqttTopic = new TextBox();
      this.label13 = new Label();
      this.label12 = new Label();
      this.profilesgrid = new DataGridView();
      this.colUse = new DataGridViewCheckBoxColumn();
      this.colprofile = new DataGridViewTextBoxColumn();
      this.coldevaddr = new DataGridViewTextBoxColumn();
      this.numWanCounts = new NumericUpDown();
      this.label11 = new Label();
      this.numWaitResp = new NumericUpDown();
      this.label10 = new Label();
      this.label9 = new Label();
      this.label8 = new Label();
      this.queueTo = new DateTimePicker();
      this.label7 = new Label();
      this.queueFrom = new DateTimePicker();
      this.ddProtokol = new DevExpress.XtraEditors.ComboBoxEdit();
      this.labelControl2 = new DevExpress.XtraEditors.LabelControl();
      this.tbWanPass = new TextBox();
      this.tbWanLogin = new TextBox();
      this.label5 = new Label();
      this.label6 = new Label();
      this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
      this.teConnectAdr = new DevExpress.XtraEditors.TextEdit();
      this.bControlDB = new Button();
      this.tbPass = new TextBox();
      this.tbUser = new TextBox();
      this.label4 = new Label();
      this.labal100 = new Label();
      this.cbDB = new ComboBox();
      this.label3 = new Label();
      this.cbProtokolType = new ComboBox();
      this.label1 = new Label();
      this.numPort = new NumericUpDown();
      this.label2 = new Label();
      this.tabPage2 = new TabPage();
      this.cbUseReqCRC = new CheckBox();
      this.label16 = new Label();
      this.cbIxlaviaReinit = new CheckBox();
      this.treeAdr = new TreeView();
      this.cbNoCRC = new CheckBox();
      this.cbDefStartValue = new ComboBox();
      this.label15 = new Label();
      this.dataGridViewTextBoxColumn1 = new DataGridViewTextBoxColumn();
      this.dataGridViewTextBoxColumn2 = new DataGridViewTextBoxColumn();
      this.tabControl1.SuspendLayout();
      this.tabPage1.SuspendLayout();
      ((ISupportInitialize)(this.groupControl1)).BeginInit();
      this.groupControl1.SuspendLayout();
      ((ISupportInitialize)(this.profilesgrid)).BeginInit();
      ((ISupportInitialize)(this.numWanCounts)).BeginInit();
      ((ISupportInitialize)(this.numWaitResp)).BeginInit();
      ((ISupportInitialize)(this.ddProtokol.Properties)).BeginInit();
      ((ISupportInitialize)(this.teConnectAdr.Properties)).BeginInit();
      ((ISupportInitialize)(this.numPort)).BeginInit();
      this.tabPage2.SuspendLayout();
      this.SuspendLayout();
      // 
      // bSave
      // 
      this.bSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      this.bSave.Location = new Point(20, 642);
      this.bSave.Name = "bSave";
      this.bSave.Size = new Size(75, 23);
      this.bSave.TabIndex = 4;
      this.bSave.Text = "Сохранить";
      this.bSave.UseVisualStyleBackColor = true;
      this.bSave.Click += new EventHandler(this.bSave_Click);
      // 
      // bClose
      // 
      this.bClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      this.bClose.DialogResult = DialogResult.Cancel;
      this.bClose.Location = new Point(158, 642);
      this.bClose.Name = "bClose";
      this.bClose.Size = new Size(75, 23);
      this.bClose.TabIndex = 5;
      this.bClose.Text = "Отменить";
      this.bClose.UseVisualStyleBackColor = true;
      this.bClose.Click += new EventHandler(this.bClose_Click);
      // 
      // openFile
      // 
      this.openFile.DefaultExt = "exe";
      this.openFile.Filter = "SmartReport|*.exe";
      // 
      // tabControl1
      // 
      this.tabControl1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      this.tabControl1.Controls.Add(this.tabPage1);
      this.tabControl1.Controls.Add(this.tabPage2);
      this.tabControl1.Location = new Point(1, 0);
      this.tabControl1.Name = "tabControl1";
      this.tabControl1.SelectedIndex = 0;
      this.tabControl1.Size = new Size(260, 636);
      this.tabControl1.TabIndex = 20;
      this.tabControl1.SelectedIndexChanged += new EventHandler(this.tabControl1_SelectedIndexChanged);
      // 
      // tabPage1
      // 
      this.tabPage1.Controls.Add(this.bSmart);
      this.tabPage1.Controls.Add(this.tbSmartReporter);
      this.tabPage1.Controls.Add(this.label14);
      this.tabPage1.Controls.Add(this.groupControl1);
      this.tabPage1.Controls.Add(this.bControlDB);
      this.tabPage1.Controls.Add(this.tbPass);
      this.tabPage1.Controls.Add(this.tbUser);
      this.tabPage1.Controls.Add(this.label4);
      this.tabPage1.Controls.Add(this.labal100);
      this.tabPage1.Controls.Add(this.cbDB);
      this.tabPage1.Controls.Add(this.label3);
      this.tabPage1.Controls.Add(this.cbProtokolType);
      this.tabPage1.Controls.Add(this.label1);
      this.tabPage1.Controls.Add(this.numPort);
      this.tabPage1.Controls.Add(this.label2);
      this.tabPage1.Location = new Point(4, 22);
      this.tabPage1.Name = "tabPage1";
      this.tabPage1.Padding = new Padding(3);
      this.tabPage1.Size = new Size(252, 610);
      this.tabPage1.TabIndex = 0;
      this.tabPage1.Text = "Основные";
      this.tabPage1.UseVisualStyleBackColor = true;
      // 
      // bSmart
      // 
      this.bSmart.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      this.bSmart.Location = new Point(219, 158);
      this.bSmart.Name = "bSmart";
      this.bSmart.Size = new Size(27, 22);
      this.bSmart.TabIndex = 34;
      this.bSmart.Text = "...";
      this.bSmart.UseVisualStyleBackColor = true;
      this.bSmart.Click += new EventHandler(this.bSmart_Click);
      // 
      // tbSmartReporter
      // 
      this.tbSmartReporter.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.tbSmartReporter.Location = new Point(3, 160);
      this.tbSmartReporter.Name = "tbSmartReporter";
      this.tbSmartReporter.Size = new Size(210, 20);
      this.tbSmartReporter.TabIndex = 33;
      // 
      // label14
      // 
      this.label14.AutoSize = true;
      this.label14.Location = new Point(0, 144);
      this.label14.Name = "label14";
      this.label14.Size = new Size(162, 13);
      this.label14.TabIndex = 32;
      this.label14.Text = "Расположение SmartReporter`а";
      // 
      // groupControl1
      // 
      this.groupControl1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      this.groupControl1.Controls.Add(this.cbUseMultDevice);
      this.groupControl1.Controls.Add(this.tbMqttTopic);
      this.groupControl1.Controls.Add(this.label13);
      this.groupControl1.Controls.Add(this.label12);
      this.groupControl1.Controls.Add(this.profilesgrid);
      this.groupControl1.Controls.Add(this.numWanCounts);
      this.groupControl1.Controls.Add(this.label11);
      this.groupControl1.Controls.Add(this.numWaitResp);
      this.groupControl1.Controls.Add(this.label10);
      this.groupControl1.Controls.Add(this.label9);
      this.groupControl1.Controls.Add(this.label8);
      this.groupControl1.Controls.Add(this.queueTo);
      this.groupControl1.Controls.Add(this.label7);
      this.groupControl1.Controls.Add(this.queueFrom);
      this.groupControl1.Controls.Add(this.ddProtokol);
      this.groupControl1.Controls.Add(this.labelControl2);
      this.groupControl1.Controls.Add(this.tbWanPass);
      this.groupControl1.Controls.Add(this.tbWanLogin);
      this.groupControl1.Controls.Add(this.label5);
      this.groupControl1.Controls.Add(this.label6);
      this.groupControl1.Controls.Add(this.labelControl1);
      this.groupControl1.Controls.Add(this.teConnectAdr);
      this.groupControl1.Location = new Point(3, 186);
      this.groupControl1.MinimumSize = new Size(246, 234);
      this.groupControl1.Name = "groupControl1";
      this.groupControl1.Size = new Size(246, 421);
      this.groupControl1.TabIndex = 31;
      this.groupControl1.Text = "Регистрация LoraWAN";
      // 
      // cbUseMultDevice
      // 
      this.cbUseMultDevice.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
      this.cbUseMultDevice.AutoSize = true;
      this.cbUseMultDevice.Location = new Point(2, 399);
      this.cbUseMultDevice.Name = "cbUseMultDevice";
      this.cbUseMultDevice.Size = new Size(213, 17);
      this.cbUseMultDevice.TabIndex = 38;
      this.cbUseMultDevice.Text = "использовать node для мультикаста";
      this.cbUseMultDevice.UseVisualStyleBackColor = true;
      // 
      // tbMqttTopic
      // 
      this.tbMqttTopic.Location = new Point(77, 112);
      this.tbMqttTopic.Name = "tbMqttTopic";
      this.tbMqttTopic.Size = new Size(161, 21);
      this.tbMqttTopic.TabIndex = 37;
      this.tbMqttTopic.TextChanged += new EventHandler(this.Changed);
      // 
      // label13
      // 
      this.label13.AutoSize = true;
      this.label13.Location = new Point(9, 115);
      this.label13.Name = "label13";
      this.label13.Size = new Size(62, 13);
      this.label13.TabIndex = 36;
      this.label13.Text = "mqtt топик\r\n";
      // 
      // label12
      // 
      this.label12.AutoSize = true;
      this.label12.Location = new Point(5, 241);
      this.label12.Name = "label12";
      this.label12.Size = new Size(168, 13);
      this.label12.TabIndex = 35;
      this.label12.Text = "По умолчанию multicast devaddr";
      // 
      // profilesgrid
      // 
      this.profilesgrid.AllowUserToAddRows = false;
      this.profilesgrid.AllowUserToDeleteRows = false;
      this.profilesgrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      this.profilesgrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
      this.profilesgrid.Columns.AddRange(new DataGridViewColumn[] { this.colUse, this.colprofile, this.coldevaddr });
      this.profilesgrid.Location = new Point(2, 257);
      this.profilesgrid.Name = "profilesgrid";
      this.profilesgrid.RowHeadersVisible = false;
      this.profilesgrid.Size = new Size(235, 137);
      this.profilesgrid.TabIndex = 34;
      // 
      // colUse
      // 
      this.colUse.AutoSizeMode = DataGridViewAutoSizeColumnMode.ColumnHeader;
      this.colUse.DataPropertyName = "Use";
      this.colUse.Frozen = true;
      this.colUse.HeaderText = "Исп";
      this.colUse.Name = "colUse";
      this.colUse.Width = 31;
      // 
      // colprofile
      // 
      this.colprofile.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
      this.colprofile.DataPropertyName = "profile";
      this.colprofile.Frozen = true;
      this.colprofile.HeaderText = "profile";
      this.colprofile.Name = "colprofile";
      this.colprofile.ReadOnly = true;
      this.colprofile.Width = 62;
      // 
      // coldevaddr
      // 
      this.coldevaddr.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
      this.coldevaddr.DataPropertyName = "devaddr";
      this.coldevaddr.HeaderText = "devaddr";
      this.coldevaddr.Name = "coldevaddr";
      // 
      // numWanCounts
      // 
      this.numWanCounts.Location = new Point(137, 217);
      this.numWanCounts.Maximum = new decimal(new int[] { 300, 0, 0, 0 });
      this.numWanCounts.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
      this.numWanCounts.Name = "numWanCounts";
      this.numWanCounts.Size = new Size(100, 21);
      this.numWanCounts.TabIndex = 32;
      this.numWanCounts.Value = new decimal(new int[] { 1, 0, 0, 0 });
      this.numWanCounts.ValueChanged += new EventHandler(this.Changed);
      // 
      // label11
      // 
      this.label11.AutoSize = true;
      this.label11.Location = new Point(6, 219);
      this.label11.Name = "label11";
      this.label11.Size = new Size(130, 13);
      this.label11.TabIndex = 31;
      this.label11.Text = "Количество повторений";
      // 
      // numWaitResp
      // 
      this.numWaitResp.Location = new Point(137, 190);
      this.numWaitResp.Maximum = new decimal(new int[] { 300, 0, 0, 0 });
      this.numWaitResp.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
      this.numWaitResp.Name = "numWaitResp";
      this.numWaitResp.Size = new Size(100, 21);
      this.numWaitResp.TabIndex = 30;
      this.numWaitResp.Value = new decimal(new int[] { 1, 0, 0, 0 });
      this.numWaitResp.ValueChanged += new EventHandler(this.Changed);
      // 
      // label10
      // 
      this.label10.AutoSize = true;
      this.label10.Location = new Point(6, 185);
      this.label10.Name = "label10";
      this.label10.Size = new Size(117, 26);
      this.label10.TabIndex = 29;
      this.label10.Text = "Ожидание ответа \r\nперед повтором, сек.";
      // 
      // label9
      // 
      this.label9.AutoSize = true;
      this.label9.Location = new Point(118, 166);
      this.label9.Name = "label9";
      this.label9.Size = new Size(19, 13);
      this.label9.TabIndex = 28;
      this.label9.Text = "по";
      // 
      // label8
      // 
      this.label8.AutoSize = true;
      this.label8.Location = new Point(119, 140);
      this.label8.Name = "label8";
      this.label8.Size = new Size(12, 13);
      this.label8.TabIndex = 27;
      this.label8.Text = "с";
      // 
      // queueTo
      // 
      this.queueTo.CustomFormat = "HH:mm";
      this.queueTo.Format = DateTimePickerFormat.Custom;
      this.queueTo.Location = new Point(138, 162);
      this.queueTo.Name = "queueTo";
      this.queueTo.ShowUpDown = true;
      this.queueTo.Size = new Size(100, 21);
      this.queueTo.TabIndex = 26;
      // 
      // label7
      // 
      this.label7.AutoSize = true;
      this.label7.Location = new Point(6, 146);
      this.label7.Name = "label7";
      this.label7.Size = new Size(94, 26);
      this.label7.TabIndex = 25;
      this.label7.Text = "Время запуска\r\nкоманд wan-сети\r\n";
      // 
      // queueFrom
      // 
      this.queueFrom.Checked = false;
      this.queueFrom.CustomFormat = "HH:mm";
      this.queueFrom.Format = DateTimePickerFormat.Custom;
      this.queueFrom.Location = new Point(137, 137);
      this.queueFrom.Name = "queueFrom";
      this.queueFrom.ShowUpDown = true;
      this.queueFrom.Size = new Size(100, 21);
      this.queueFrom.TabIndex = 24;
      // 
      // ddProtokol
      // 
      this.ddProtokol.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.ddProtokol.Location = new Point(68, 27);
      this.ddProtokol.Name = "ddProtokol";
      this.ddProtokol.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
      this.ddProtokol.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
      this.ddProtokol.Properties.SelectedIndexChanged += new EventHandler(this.Changed);
      this.ddProtokol.Size = new Size(168, 20);
      this.ddProtokol.TabIndex = 23;
      this.ddProtokol.SelectedIndexChanged += new EventHandler(this.Changed);
      // 
      // labelControl2
      // 
      this.labelControl2.Location = new Point(8, 30);
      this.labelControl2.Name = "labelControl2";
      this.labelControl2.Size = new Size(49, 13);
      this.labelControl2.TabIndex = 22;
      this.labelControl2.Text = "Протокол";
      // 
      // tbWanPass
      // 
      this.tbWanPass.Location = new Point(137, 88);
      this.tbWanPass.Name = "tbWanPass";
      this.tbWanPass.Size = new Size(100, 21);
      this.tbWanPass.TabIndex = 20;
      this.tbWanPass.UseSystemPasswordChar = true;
      this.tbWanPass.TextChanged += new EventHandler(this.Changed);
      // 
      // tbWanLogin
      // 
      this.tbWanLogin.Location = new Point(8, 88);
      this.tbWanLogin.Name = "tbWanLogin";
      this.tbWanLogin.Size = new Size(100, 21);
      this.tbWanLogin.TabIndex = 19;
      this.tbWanLogin.TextChanged += new EventHandler(this.Changed);
      // 
      // label5
      // 
      this.label5.AutoSize = true;
      this.label5.Location = new Point(144, 72);
      this.label5.Name = "label5";
      this.label5.Size = new Size(44, 13);
      this.label5.TabIndex = 18;
      this.label5.Text = "Пароль";
      // 
      // label6
      // 
      this.label6.AutoSize = true;
      this.label6.Location = new Point(15, 72);
      this.label6.Name = "label6";
      this.label6.Size = new Size(37, 13);
      this.label6.TabIndex = 17;
      this.label6.Text = "Логин";
      // 
      // labelControl1
      // 
      this.labelControl1.Location = new Point(8, 52);
      this.labelControl1.Name = "labelControl1";
      this.labelControl1.Size = new Size(25, 13);
      this.labelControl1.TabIndex = 16;
      this.labelControl1.Text = "Путь";
      // 
      // teConnectAdr
      // 
      this.teConnectAdr.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.teConnectAdr.Location = new Point(46, 49);
      this.teConnectAdr.MinimumSize = new Size(191, 20);
      this.teConnectAdr.Name = "teConnectAdr";
      this.teConnectAdr.Size = new Size(191, 20);
      this.teConnectAdr.TabIndex = 15;
      this.teConnectAdr.TextChanged += new EventHandler(this.Changed);
      // 
      // bControlDB
      // 
      this.bControlDB.Location = new Point(86, 121);
      this.bControlDB.Name = "bControlDB";
      this.bControlDB.Size = new Size(75, 23);
      this.bControlDB.TabIndex = 30;
      this.bControlDB.Text = "Проверить";
      this.bControlDB.UseVisualStyleBackColor = true;
      this.bControlDB.Click += new EventHandler(this.bControlDB_Click);
      // 
      // tbPass
      // 
      this.tbPass.Location = new Point(139, 99);
      this.tbPass.Name = "tbPass";
      this.tbPass.Size = new Size(100, 20);
      this.tbPass.TabIndex = 29;
      this.tbPass.UseSystemPasswordChar = true;
      this.tbPass.TextChanged += new EventHandler(this.Changed);
      this.tbPass.KeyDown += new KeyEventHandler(this.tbPass_KeyDown);
      // 
      // tbUser
      // 
      this.tbUser.Location = new Point(14, 99);
      this.tbUser.Name = "tbUser";
      this.tbUser.Size = new Size(100, 20);
      this.tbUser.TabIndex = 28;
      this.tbUser.TextChanged += new EventHandler(this.Changed);
      // 
      // label4
      // 
      this.label4.AutoSize = true;
      this.label4.Location = new Point(146, 83);
      this.label4.Name = "label4";
      this.label4.Size = new Size(45, 13);
      this.label4.TabIndex = 27;
      this.label4.Text = "Пароль";
      // 
      // labal100
      // 
      this.labal100.AutoSize = true;
      this.labal100.Location = new Point(17, 83);
      this.labal100.Name = "labal100";
      this.labal100.Size = new Size(80, 13);
      this.labal100.TabIndex = 26;
      this.labal100.Text = "Пользователь";
      // 
      // cbDB
      // 
      this.cbDB.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.cbDB.DropDownStyle = ComboBoxStyle.DropDownList;
      this.cbDB.FormattingEnabled = true;
      this.cbDB.Location = new Point(14, 59);
      this.cbDB.Name = "cbDB";
      this.cbDB.Size = new Size(232, 21);
      this.cbDB.TabIndex = 25;
      this.cbDB.SelectedIndexChanged += new EventHandler(this.DBChanged);
      // 
      // label3
      // 
      this.label3.AutoSize = true;
      this.label3.Location = new Point(17, 43);
      this.label3.Name = "label3";
      this.label3.Size = new Size(101, 13);
      this.label3.TabIndex = 24;
      this.label3.Text = "Используемая БД";
      // 
      // cbProtokolType
      // 
      this.cbProtokolType.DropDownStyle = ComboBoxStyle.DropDownList;
      this.cbProtokolType.FormattingEnabled = true;
      this.cbProtokolType.Items.AddRange(new object[] { "HTTP", "HTTPS" });
      this.cbProtokolType.Location = new Point(14, 18);
      this.cbProtokolType.Name = "cbProtokolType";
      this.cbProtokolType.Size = new Size(86, 21);
      this.cbProtokolType.TabIndex = 23;
      this.cbProtokolType.SelectedIndexChanged += new EventHandler(this.Changed);
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new Point(17, 3);
      this.label1.Name = "label1";
      this.label1.Size = new Size(89, 13);
      this.label1.TabIndex = 22;
      this.label1.Text = "Тип соединения";
      // 
      // numPort
      // 
      this.numPort.Location = new Point(139, 19);
      this.numPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
      this.numPort.Minimum = new decimal(new int[] { 80, 0, 0, 0 });
      this.numPort.Name = "numPort";
      this.numPort.Size = new Size(83, 20);
      this.numPort.TabIndex = 21;
      this.numPort.Value = new decimal(new int[] { 1000, 0, 0, 0 });
      this.numPort.ValueChanged += new EventHandler(this.Changed);
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new Point(146, 3);
      this.label2.Name = "label2";
      this.label2.Size = new Size(77, 13);
      this.label2.TabIndex = 20;
      this.label2.Text = "Порт сервера";
      // 
      // tabPage2
      // 
      this.tabPage2.Controls.Add(this.cbUseReqCRC);
      this.tabPage2.Controls.Add(this.label16);
      this.tabPage2.Controls.Add(this.cbIxlaviaReinit);
      this.tabPage2.Controls.Add(this.treeAdr);
      this.tabPage2.Controls.Add(this.cbNoCRC);
      this.tabPage2.Controls.Add(this.cbDefStartValue);
      this.tabPage2.Controls.Add(this.label15);
      this.tabPage2.Location = new Point(4, 22);
      this.tabPage2.Name = "tabPage2";
      this.tabPage2.Padding = new Padding(3);
      this.tabPage2.Size = new Size(252, 610);
      this.tabPage2.TabIndex = 1;
      this.tabPage2.Text = "Расширенные";
      this.tabPage2.UseVisualStyleBackColor = true;
      // 
      // cbUseReqCRC
      // 
      this.cbUseReqCRC.AutoSize = true;
      this.cbUseReqCRC.CheckAlign = ContentAlignment.MiddleRight;
      this.cbUseReqCRC.Location = new Point(147, 94);
      this.cbUseReqCRC.Name = "cbUseReqCRC";
      this.cbUseReqCRC.Size = new Size(99, 43);
      this.cbUseReqCRC.TabIndex = 7;
      this.cbUseReqCRC.Text = "Использовать\r\nзапрос CRC\r\nрасписания";
      this.cbUseReqCRC.UseVisualStyleBackColor = true;
      // 
      // label16
      // 
      this.label16.AutoSize = true;
      this.label16.Location = new Point(3, 140);
      this.label16.Name = "label16";
      this.label16.Size = new Size(130, 13);
      this.label16.TabIndex = 6;
      this.label16.Text = "Группы для реанимации";
      // 
      // cbIxlaviaReinit
      // 
      this.cbIxlaviaReinit.AutoSize = true;
      this.cbIxlaviaReinit.CheckAlign = ContentAlignment.MiddleRight;
      this.cbIxlaviaReinit.Location = new Point(3, 94);
      this.cbIxlaviaReinit.Name = "cbIxlaviaReinit";
      this.cbIxlaviaReinit.Size = new Size(118, 43);
      this.cbIxlaviaReinit.TabIndex = 5;
      this.cbIxlaviaReinit.Text = "Использовать \r\nреанимацию\r\nдля светильников";
      this.cbIxlaviaReinit.UseVisualStyleBackColor = true;
      this.cbIxlaviaReinit.Visible = false;
      // 
      // treeAdr
      // 
      this.treeAdr.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      this.treeAdr.CheckBoxes = true;
      this.treeAdr.Location = new Point(0, 156);
      this.treeAdr.Name = "treeAdr";
      this.treeAdr.Size = new Size(252, 448);
      this.treeAdr.TabIndex = 4;
      this.treeAdr.Visible = false;
      // 
      // cbNoCRC
      // 
      this.cbNoCRC.AutoSize = true;
      this.cbNoCRC.CheckAlign = ContentAlignment.MiddleRight;
      this.cbNoCRC.Location = new Point(3, 68);
      this.cbNoCRC.Name = "cbNoCRC";
      this.cbNoCRC.Size = new Size(156, 17);
      this.cbNoCRC.TabIndex = 3;
      this.cbNoCRC.Text = "Отключить проверку CRC";
      this.cbNoCRC.UseVisualStyleBackColor = true;
      // 
      // cbDefStartValue
      // 
      this.cbDefStartValue.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.cbDefStartValue.FormattingEnabled = true;
      this.cbDefStartValue.Location = new Point(3, 41);
      this.cbDefStartValue.Name = "cbDefStartValue";
      this.cbDefStartValue.Size = new Size(246, 21);
      this.cbDefStartValue.TabIndex = 1;
      this.cbDefStartValue.SelectedIndexChanged += new EventHandler(this.cbDefStartValue_SelectedIndexChanged);
      // 
      // label15
      // 
      this.label15.AutoSize = true;
      this.label15.Location = new Point(3, 12);
      this.label15.Name = "label15";
      this.label15.Size = new Size(207, 26);
      this.label15.TabIndex = 0;
      this.label15.Text = "Дополнительный параметр устройства\r\n\"Начальное показание\" ";
      // 
      // dataGridViewTextBoxColumn1
      // 
      this.dataGridViewTextBoxColumn1.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
      this.dataGridViewTextBoxColumn1.DataPropertyName = "profile";
      this.dataGridViewTextBoxColumn1.Frozen = true;
      this.dataGridViewTextBoxColumn1.HeaderText = "profile";
      this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
      this.dataGridViewTextBoxColumn1.ReadOnly = true;
      // 
      // dataGridViewTextBoxColumn2
      // 
      this.dataGridViewTextBoxColumn2.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
      this.dataGridViewTextBoxColumn2.DataPropertyName = "devaddr";
      this.dataGridViewTextBoxColumn2.HeaderText = "devaddr";
      this.dataGridViewTextBoxColumn2.Name = "dataGridViewTextBoxColumn2";
      // 
      // SettingsServer
      // 
      this.AcceptButton = this.bSave;
      this.AutoScaleDimensions = new SizeF(6F, 13F);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.CancelButton = this.bClose;
      this.ClientSize = new Size(262, 668);
      this.ControlBox = false;
      this.Controls.Add(this.tabControl1);
      this.Controls.Add(this.bClose);
      this.Controls.Add(this.bSave);
      this.MinimumSize = new Size(269, 564);
      this.Name = "SettingsServer";
      this.ShowIcon = false;
      this.Text = "Настройки сервера";
      this.Load += new EventHandler(this.SettingsServer_Load);
      this.tabControl1.ResumeLayout(false);
      this.tabPage1.ResumeLayout(false);
      this.tabPage1.PerformLayout();
      ((ISupportInitialize)(this.groupControl1)).EndInit();
      this.groupControl1.ResumeLayout(false);
      this.groupControl1.PerformLayout();
      ((ISupportInitialize)(this.profilesgrid)).EndInit();
      ((ISupportInitialize)(this.numWanCounts)).EndInit();
      ((ISupportInitialize)(this.numWaitResp)).EndInit();
      ((ISupportInitialize)(this.ddProtokol.Properties)).EndInit();
      ((ISupportInitialize)(this.teConnectAdr.Properties)).EndInit();
      ((ISupportInitialize)(this.numPort)).EndInit();
      this.tabPage2.ResumeLayout(false);
      this.tabPage2.PerformLayout();
      this.ResumeLayout(false);
    }

    /// <summary>
    /// Serves both as a bound grid row and as an element of DefaultProfiles. The property names
    /// match the columns' DataPropertyName values, so renaming one breaks the binding and also
    /// changes the JSON keys.
    /// </summary>
    private class Row
    {
      public string profile { get; set; }
      public string devaddr { get; set; }
      public bool Use { get; set; }
    }
  }
}
