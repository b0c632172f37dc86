/*
 * Maps a customer contract row to uppercase columns and exposes it through IReference so the
 * reference forms can show and edit it. Most IReference members return fixed values: no group, an
 * empty code, an empty field list and no parent, while FullName simply reads and writes Name. Edit
 * opens the generic FReference dialog and, on OK, persists through Save; Save and Update commit
 * through the session cast to dbPowerExtDataContext. Each contract belongs to one customer and
 * holds the acc_AP_Resurs rows linked to it.
 */
using System;
using System.ComponentModel;
using DevExpress.Xpo;
using System.Windows.Forms;
using PowerExt.References;

namespace PowerExt {
    public partial class contracts : XPLiteObject, IReference {
        public contracts() : base(Session.DefaultSession) { }
        public contracts(Session session) : base(session) { }
        public override void AfterConstruction() {
            base.AfterConstruction();
        }

        #region IReference implementation

        [NonPersistent]
        public string TableName { get { return "Contracts"; } }

        [NonPersistent]
        public string[] FieldNames { get { return new string[] { }; } }

        [NonPersistent]
        public StorageNetExt Storage { get { return _storage; } set { _storage = value; } }

        public uint Group_ID()
        {
            return 0;
        }
        [NonPersistent]
        public uint Id
        {
            get { return (uint)id; }
        }

        /// <summary>
        /// Always empty; assignments are discarded.
        /// </summary>
        [NonPersistent]
        public string Code
        {
            get { return ""; }
            set { }
        }

        [NonPersistent]
        public string FullName { get { return Name; } set { Name = value; } }

        [NonPersistent]
        public bool Is_Group { get { return false; } set { } }

        public void set_GroupId(uint id)
        {
        }

        public bool Edit(Form Owner)
        {
            Form F = new References.Forms.FReference(this);
            F.Owner = Owner;
            F.Text = Resources.GetStringByPrefix("dlg_reference_contracts");
            F.ShowDialog();
            // Cancel returns false and leaves the object unsaved; OK returns the result of Save.
            if (F.DialogResult == DialogResult.OK) return this.Id < 0 ? true : Save();
            else return false;
        }

        public bool IsParent(IReference parent)
        {
            return false;
        }

        /// <summary>
        /// Unlike Save, this calls no base.Save and catches no exception.
        /// </summary>
        public void Update()
        {
            (this.Session as dbPowerExtDataContext).SubmitChanges();
        }
        /// <summary>
        /// Hides the XPO Save rather than overriding it. base.Save runs first, then SubmitChanges
        /// on the session; any exception from either step reloads the object from the store,
        /// dropping unsaved edits, and returns false.
        /// </summary>
        public new bool Save()
        {
            try { base.Save(); (this.Session as dbPowerExtDataContext).SubmitChanges(); }
            catch (Exception) { this.Reload(); return false; }
            return true;
        }

        /// <summary>
        /// Declared new, not override, so only calls made through a contracts-typed reference use
        /// it, while other calls get object.ToString. The result is Name, a fixed separator and
        /// ContractDate in the current culture's short date form.
        /// </summary>
        public new string ToString()
        {
            return Name + " от " + fContractDate.ToShortDateString();
        }

        public IReference Parent
        {
            get { return null; }
        }

        #endregion

        int fid;
        [Key(true)]
        [Persistent("ID")]
        public int id {
            get { return fid; }
            set { SetPropertyValue<int>("id", ref fid, value); }
        }
        string fName;
        [Persistent("NAME")]
        public string Name {
            get { return fName; }
            set { SetPropertyValue<string>("Name", ref fName, value); }
        }
        string fDescription;
        [Size(300)]
        [Persistent("DESCRIPTION")]
        public string Description {
            get { return fDescription; }
            set { SetPropertyValue<string>("Description", ref fDescription, value); }
        }
        DateTime fContractDate;
        [Persistent("CONTRACTDATE")]
        public DateTime ContractDate {
            get { return fContractDate; }
            set { SetPropertyValue<DateTime>("ContractDate", ref fContractDate, value); }
        }
        DateTime fCloseDate;
        [Persistent("CLOSEDATE")]
        public DateTime CloseDate {
            get { return fCloseDate; }
            set { SetPropertyValue<DateTime>("CloseDate", ref fCloseDate, value); }
        }
        customers fcustomer;
        [Persistent("ID_CUSTOMER")]
        [Association("contractsReferencescustomers")]
        public customers customer {
            get { return fcustomer; }
            set { SetPropertyValue<customers>("customer", ref fcustomer, value); }
        }
		[Association("acc_AP_ResursReferencescontracts")]
		public XPCollection<acc_AP_Resurs> acc_AP_Resurss { get { return GetCollection<acc_AP_Resurs>("acc_AP_Resurss"); } }
	}

}
