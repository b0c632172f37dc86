/*
 * The form opens its own data context on the server's storage, lists every user account in the
 * upper grid and shows the selected user's resource links in the lower grid. A flat list of
 * devices, adapters and parameters is read once at load. It feeds both the tree on the right and
 * every link row, so a parameter picked in the tree can become a link's daily or hourly value.
 * Cell edits, password changes, user deletion and new links are saved with SubmitChanges on that
 * one context, which the form disposes with itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using DevExpress.Xpo;
using PowerExt;
using PowerHttpServer.Admin;

namespace PowerHttpServer
{
    /// <summary>
    ///     Управление пользователями API (user_accounts): учетные записи, пароли и параметры по
    ///     умолчанию (суточный/часовой) для ресурсов
    /// </summary>
    public class UsersAdmin : Form
    {
        private IContainer components = null;
        private SplitContainer splitContainer1;
        private DataGridView gridUsers;
        private DataGridViewTextBoxColumn colLogin;
        private DataGridViewTextBoxColumn colEmail;
        private DataGridViewComboBoxColumn colRole;
        private FlowLayoutPanel panelUsers;
        private Button bPassword;
        private Button bDelUser;
        private SplitContainer splitContainer2;
        private DataGridView gridLinks;
        private DataGridViewTextBoxColumn colName;
        private DataGridViewTextBoxColumn colDaily;
        private DataGridViewTextBoxColumn colHourly;
        private FlowLayoutPanel panelLinks;
        private ComboBox cbResurs;
        private Button bAddLink;
        private Button bDelLink;
        private Button bDaily;
        private Button bHourly;
        private TreeView treeParams;

        /// <summary>
        /// Stays null when the server has no storage. Load then closes the form, and Dispose skips
        /// it.
        /// </summary>
        private dbPowerExtDataContext _db;
        private BindingUsers users;
        /// <summary>
        /// Filled once in Load. FillTree reads it by ParentID, and RefreshLinks copies it into each
        /// link's ParametersDataset.
        /// </summary>
        private List<TreeParameterItem> parameters = new List<TreeParameterItem>();

        public UsersAdmin()
        {
            InitializeComponent();
        }

        private void UsersAdmin_Load(object sender, EventArgs e)
        {
            // Without storage no context is made, so the check below shows the message and closes
            // the form before any grid is bound.
            if (DravonexPowerHttpServer.Stg != null)
                _db = new dbPowerExtDataContext(DravonexPowerHttpServer.Stg);
            if (_db == null || !_db.IsConnected)
            {
                MessageBox.Show("Нет подключения к БД Энергоресурсов. Сервер не запущен.");
                Close();
                return;
            }

            // Users are ordered by id and bound through BindingUsers, so bDelUser_Click can drop a
            // deleted account from the grid.
            users = new BindingUsers(_db.Query<user_accounts>().OrderBy(u => u.id).ToList());
            gridUsers.DataSource = users;

            cbResurs.Items.AddRange(_db.Query<acc_AP_Resurs>().ToList()
                .Select(r => (object)new ResursItem(r)).ToArray());

            // Devices, then adapters, then parameters are appended. FillTree filters this list in
            // place, so within one parent node the siblings keep this order. Adapters without a
            // real_device and parameters lacking ref_adapters or adapter_parameters are left out.
            parameters.AddRange(_db.Query<acc_RealDevice>().ToList().Select(d => new TreeParameterItem(d)));
            parameters.AddRange(_db.Query<acc_ref_adapters>().ToList().Where(a => a.real_device != null).Select(a => new TreeParameterItem(a)));
            parameters.AddRange(_db.Query<acc_ref_parameter>().ToList().Where(p => p.ref_adapters != null && p.adapter_parameters != null)
                .Select(p => new TreeParameterItem(p)));
            // A null parent selects the top-level items, those whose ParentID is null.
            FillTree(treeParams.Nodes, null);
        }

        /// <summary>
        /// Recursive: it takes each item whose ParentID equals parent, adds a node tagged with the
        /// item, then fills that node with the items whose ParentID is this item's ID. For example,
        /// a device with ID 5 and no parent becomes a root, and an adapter with ParentID 5 becomes
        /// its child. Each call scans the whole list, and an item whose ParentID matches no ID is
        /// never shown.
        /// </summary>
        private void FillTree(TreeNodeCollection nodes, uint? parent)
        {
            foreach (TreeParameterItem item in parameters.Where(p => p.ParentID == parent))
            {
                TreeNode node = nodes.Add(item.Name);
                node.Tag = item;
                FillTree(node.Nodes, item.ID);
            }
        }

        private user_accounts CurrentUser
        {
            // Null when there is no current row or its bound item is not a user_accounts; every
            // handler below returns early on null.
            get { return gridUsers.CurrentRow?.DataBoundItem as user_accounts; }
        }

        private LinkedDeviceParameter CurrentLink
        {
            get { return gridLinks.CurrentRow?.DataBoundItem as LinkedDeviceParameter; }
        }

        /// <summary>
        /// A fresh list is bound each time, so with no user selected the grid is emptied. Each link
        /// gets every loaded parameter.
        /// </summary>
        private void RefreshLinks()
        {
            user_accounts user = CurrentUser;
            var links = new List<LinkedDeviceParameter>();
            if (user != null)
                foreach (us_resource_param prm in user.us_resource_params)
                {
                    var link = new LinkedDeviceParameter(user, prm);
                    link.ParametersDataset.AddRange(parameters);
                    links.Add(link);
                }
            gridLinks.DataSource = links;
        }

        private void gridUsers_SelectionChanged(object sender, EventArgs e)
        {
            RefreshLinks();
        }

        private void gridUsers_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // RowIndex >= 0 skips header changes; each cell edit is saved at once.
            if (e.RowIndex >= 0) _db.SubmitChanges();
        }

        private void gridLinks_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0) _db.SubmitChanges();
        }

        /// <summary>
        ///     Пароль хранится так, как его проверяет вход: Base64(MD5(ASCII))
        /// </summary>
        private void SetPassword(user_accounts user, string password)
        {
            // A null password is hashed as the empty string. Encoding.ASCII replaces each
            // non-ASCII character with '?' before hashing.
            user.Password = Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(password ?? "")));
            _db.SubmitChanges();
        }

        private void bPassword_Click(object sender, EventArgs e)
        {
            user_accounts user = CurrentUser;
            if (user == null) return;
            // The password is written only when the dialog closes with OK.
            var frm = new FPassword(user.User_Type);
            if (frm.ShowDialog(this) == DialogResult.OK)
                SetPassword(user, frm.NewPassword);
        }

        private void bDelUser_Click(object sender, EventArgs e)
        {
            user_accounts user = CurrentUser;
            if (user == null) return;
            if (MessageBox.Show("Удалить пользователя " + user.Login + "?", "Внимание", MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;
            // The account is removed from the grid only after SubmitChanges returns, so a failed
            // save leaves the row in place.
            user.Delete();
            _db.SubmitChanges();
            users.Remove(user);
        }

        private void bAddLink_Click(object sender, EventArgs e)
        {
            user_accounts user = CurrentUser;
            var resurs = cbResurs.SelectedItem as ResursItem;
            if (user == null || resurs == null) return;
            // The new link is not kept in a variable. Built on _db, it is saved by the next line
            // and then found again through user.us_resource_params. SubResource stores the combo
            // text.
            new us_resource_param(_db) { User = user, Resource = resurs.Resurs, SubResource = resurs.ToString() };
            _db.SubmitChanges();
            RefreshLinks();
        }

        private void bDelLink_Click(object sender, EventArgs e)
        {
            LinkedDeviceParameter link = CurrentLink;
            if (link == null) return;
            link.Delete();
            RefreshLinks();
        }

        private void bDaily_Click(object sender, EventArgs e)
        {
            LinkedDeviceParameter link = CurrentLink;
            var item = treeParams.SelectedNode?.Tag as TreeParameterItem;
            // Only parameter nodes can be assigned; device and adapter nodes are ignored. Nothing
            // is saved here, and Refresh only repaints so DailyStr shows the new value.
            if (link == null || !(item?.ObjectDB is acc_ref_parameter)) return;
            link.Daily = item;
            gridLinks.Refresh();
        }

        private void bHourly_Click(object sender, EventArgs e)
        {
            LinkedDeviceParameter link = CurrentLink;
            var item = treeParams.SelectedNode?.Tag as TreeParameterItem;
            if (link == null || !(item?.ObjectDB is acc_ref_parameter)) return;
            link.Hourly = item;
            gridLinks.Refresh();
        }

        private class ResursItem
        {
            public acc_AP_Resurs Resurs { get; }

            public ResursItem(acc_AP_Resurs resurs)
            {
                Resurs = resurs;
            }

            public override string ToString()
            {
                // For example, resource 7 of a type named "Вода" gives "7: Вода"; a missing type
                // gives "7: ".
                return Resurs.Id_AP_Resurs + ": " + Resurs.Id_ResursType?.Name;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
                _db?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.splitContainer1 = new SplitContainer();
            this.gridUsers = new DataGridView();
            this.colLogin = new DataGridViewTextBoxColumn();
            this.colEmail = new DataGridViewTextBoxColumn();
            this.colRole = new DataGridViewComboBoxColumn();
            this.panelUsers = new FlowLayoutPanel();
            this.bPassword = new Button();
            this.bDelUser = new Button();
            this.splitContainer2 = new SplitContainer();
            this.gridLinks = new DataGridView();
            this.colName = new DataGridViewTextBoxColumn();
            this.colDaily = new DataGridViewTextBoxColumn();
            this.colHourly = new DataGridViewTextBoxColumn();
            this.panelLinks = new FlowLayoutPanel();
            this.cbResurs = new ComboBox();
            this.bAddLink = new Button();
            this.bDelLink = new Button();
            this.bDaily = new Button();
            this.bHourly = new Button();
            this.treeParams = new TreeView();
            ((ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((ISupportInitialize)(this.gridUsers)).BeginInit();
            ((ISupportInitialize)(this.splitContainer2)).BeginInit();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            ((ISupportInitialize)(this.gridLinks)).BeginInit();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = DockStyle.Fill;
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = Orientation.Horizontal;
            this.splitContainer1.Panel1.Controls.Add(this.gridUsers);
            this.splitContainer1.Panel1.Controls.Add(this.panelUsers);
            this.splitContainer1.Panel2.Controls.Add(this.splitContainer2);
            this.splitContainer1.Size = new Size(784, 561);
            this.splitContainer1.SplitterDistance = 220;
            // 
            // gridUsers
            // 
            this.gridUsers.AutoGenerateColumns = false;
            this.gridUsers.Columns.AddRange(new DataGridViewColumn[] { this.colLogin, this.colEmail, this.colRole });
            this.gridUsers.Dock = DockStyle.Fill;
            this.gridUsers.MultiSelect = false;
            this.gridUsers.Name = "gridUsers";
            this.gridUsers.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.gridUsers.SelectionChanged += new EventHandler(this.gridUsers_SelectionChanged);
            this.gridUsers.CellValueChanged += new DataGridViewCellEventHandler(this.gridUsers_CellValueChanged);
            this.colLogin.DataPropertyName = "Login";
            this.colLogin.HeaderText = "Логин";
            this.colLogin.Name = "colLogin";
            this.colEmail.DataPropertyName = "e_mail";
            this.colEmail.HeaderText = "E-mail";
            this.colEmail.Name = "colEmail";
            this.colRole.DataPropertyName = "User_Type";
            this.colRole.DataSource = Enum.GetValues(typeof(UserRole));
            this.colRole.HeaderText = "Роль";
            this.colRole.Name = "colRole";
            this.colRole.ValueType = typeof(UserRole);
            // 
            // panelUsers
            // 
            this.panelUsers.Controls.AddRange(new Control[] { this.bPassword, this.bDelUser });
            this.panelUsers.Dock = DockStyle.Bottom;
            this.panelUsers.Name = "panelUsers";
            this.panelUsers.Size = new Size(784, 31);
            this.bPassword.AutoSize = true;
            this.bPassword.Name = "bPassword";
            this.bPassword.Text = "Сменить пароль";
            this.bPassword.Click += new EventHandler(this.bPassword_Click);
            this.bDelUser.AutoSize = true;
            this.bDelUser.Name = "bDelUser";
            this.bDelUser.Text = "Удалить пользователя";
            this.bDelUser.Click += new EventHandler(this.bDelUser_Click);
            // 
            // splitContainer2
            // 
            this.splitContainer2.Dock = DockStyle.Fill;
            this.splitContainer2.Name = "splitContainer2";
            this.splitContainer2.Panel1.Controls.Add(this.gridLinks);
            this.splitContainer2.Panel1.Controls.Add(this.panelLinks);
            this.splitContainer2.Panel2.Controls.Add(this.treeParams);
            this.splitContainer2.SplitterDistance = 480;
            // 
            // gridLinks
            // 
            this.gridLinks.AutoGenerateColumns = false;
            this.gridLinks.Columns.AddRange(new DataGridViewColumn[] { this.colName, this.colDaily, this.colHourly });
            this.gridLinks.Dock = DockStyle.Fill;
            this.gridLinks.MultiSelect = false;
            this.gridLinks.Name = "gridLinks";
            this.gridLinks.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.gridLinks.CellValueChanged += new DataGridViewCellEventHandler(this.gridLinks_CellValueChanged);
            this.colName.DataPropertyName = "Name";
            this.colName.HeaderText = "Ресурс";
            this.colName.Name = "colName";
            this.colDaily.DataPropertyName = "DailyStr";
            this.colDaily.HeaderText = "Суточный параметр";
            this.colDaily.Name = "colDaily";
            this.colDaily.ReadOnly = true;
            this.colHourly.DataPropertyName = "HourlyStr";
            this.colHourly.HeaderText = "Часовой параметр";
            this.colHourly.Name = "colHourly";
            this.colHourly.ReadOnly = true;
            // 
            // panelLinks
            // 
            this.panelLinks.Controls.AddRange(new Control[] { this.cbResurs, this.bAddLink, this.bDelLink, this.bDaily, this.bHourly });
            this.panelLinks.Dock = DockStyle.Bottom;
            this.panelLinks.Name = "panelLinks";
            this.panelLinks.Size = new Size(480, 62);
            this.cbResurs.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbResurs.Name = "cbResurs";
            this.cbResurs.Size = new Size(160, 21);
            this.bAddLink.AutoSize = true;
            this.bAddLink.Name = "bAddLink";
            this.bAddLink.Text = "Добавить";
            this.bAddLink.Click += new EventHandler(this.bAddLink_Click);
            this.bDelLink.AutoSize = true;
            this.bDelLink.Name = "bDelLink";
            this.bDelLink.Text = "Удалить";
            this.bDelLink.Click += new EventHandler(this.bDelLink_Click);
            this.bDaily.AutoSize = true;
            this.bDaily.Name = "bDaily";
            this.bDaily.Text = "← Суточный";
            this.bDaily.Click += new EventHandler(this.bDaily_Click);
            this.bHourly.AutoSize = true;
            this.bHourly.Name = "bHourly";
            this.bHourly.Text = "← Часовой";
            this.bHourly.Click += new EventHandler(this.bHourly_Click);
            // 
            // treeParams
            // 
            this.treeParams.Dock = DockStyle.Fill;
            this.treeParams.HideSelection = false;
            this.treeParams.Name = "treeParams";
            // 
            // UsersAdmin
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(784, 561);
            this.Controls.Add(this.splitContainer1);
            this.Name = "UsersAdmin";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Управление пользователями";
            this.Load += new EventHandler(this.UsersAdmin_Load);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            ((ISupportInitialize)(this.gridUsers)).EndInit();
            this.splitContainer2.Panel1.ResumeLayout(false);
            this.splitContainer2.Panel2.ResumeLayout(false);
            ((ISupportInitialize)(this.splitContainer2)).EndInit();
            this.splitContainer2.ResumeLayout(false);
            ((ISupportInitialize)(this.gridLinks)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
