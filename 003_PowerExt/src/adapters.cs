/*
 * Persists a device's adapter and exposes it through IReference, so generic reference code can
 * show, edit and save it. The IReference members map onto the persisted fields. Id comes from
 * ID_ADAPTER, Name and FullName come from ADAPTER_NAME, and Parent is the owning device. Groups,
 * codes and parent checks are fixed values. Edit opens an FReference dialog and, on OK, calls
 * Save. Save and Update both push changes through Storage's StorageContext, so Storage must be
 * assigned before either is called.
 */
using PowerExt.References;
using PowerExt.References.Forms;
using System;
using System.Windows.Forms;
using DevExpress.Xpo;

namespace PowerExt
{
    public partial class adapters : XPLiteObject, IReference
    {
        #region Поля

        int fID_ADAPTER;
        [Key(true)]
        public int ID_ADAPTER
        {
            get { return fID_ADAPTER; }
            set { SetPropertyValue<int>("ID_ADAPTER", ref fID_ADAPTER, value); }
        }
        devices fdevices;
        [Persistent(@"ID_DEVICE")]
        [Association(@"adaptersReferencesdevices")]
        public devices devices
        {
            get { return fdevices; }
            set { SetPropertyValue<devices>("devices", ref fdevices, value); }
       }
        /// <summary>
        /// Reading ID_DEVICE needs devices to be set. Writing it loads the device by key from this
        /// object's session. With no such key, GetObjectByKey gives null and devices is cleared.
        /// </summary>
        [NonPersistent]public int ID_DEVICE
        {
            get { return devices.DEVICE_ID; }
            set { devices = Session.GetObjectByKey<devices>(value); }
        }
        [NonPersistent]
        public string TableName
        {
            get
            {
                return @"adapters";
            }
        }
        [NonPersistent]
        public string[] FieldNames
        {
            get
            { 
                return new string[] { "ID_DEVICE, ID_ADAPTER, ADAPTER_NAME, ADAPTER_DESCRIPTION, ADAPTER_TYPE_NAME, ADAPTER_ORDER, ADAPTER_LOGICAL_ID, ADAPTER_TYPE_ID" }; 
            }
        }
        /// <summary>
        /// Not persisted. Update and Save submit changes through this storage's StorageContext.
        /// </summary>
        [NonPersistent]
        public StorageNetExt Storage
        {
            get { return _storage; }
            set { _storage = value; }
        }
        string fADAPTER_NAME;
        [Size(150)]
        public string ADAPTER_NAME
        {
            get { return fADAPTER_NAME; }
            set { SetPropertyValue<string>("ADAPTER_NAME", ref fADAPTER_NAME, value); }
        }
        string fADAPTER_DESCRIPTION;
        /// <summary>
        /// Size(-1) maps the column to an unlimited-length text type.
        /// </summary>
        [Size(-1)]
        public string ADAPTER_DESCRIPTION
        {
            get { return fADAPTER_DESCRIPTION; }
            set { SetPropertyValue<string>("ADAPTER_DESCRIPTION", ref fADAPTER_DESCRIPTION, value); }
        }
        short fADAPTER_ORDER;
        public short ADAPTER_ORDER
        {
            get { return fADAPTER_ORDER; }
            set { SetPropertyValue<short>("ADAPTER_ORDER", ref fADAPTER_ORDER, value); }
        }
        short fADAPTER_LOGICAL_ID;
        /// <summary>
        /// The adapter's logical id is what the configuration lookups match against
        /// pt_adapters.Logical_Id.
        /// </summary>
        public short ADAPTER_LOGICAL_ID
        {
            get { return fADAPTER_LOGICAL_ID; }
            set { SetPropertyValue<short>("ADAPTER_LOGICAL_ID", ref fADAPTER_LOGICAL_ID, value); }
        }
        type_adapters fADAPTER_TYPE_ID;
        [Association(@"adaptersReferencestype_adapters")]
        public type_adapters ADAPTER_TYPE_ID
        {
            get { return fADAPTER_TYPE_ID; }
            set { SetPropertyValue<type_adapters>("ADAPTER_TYPE_ID", ref fADAPTER_TYPE_ID, value); }
        }
        string fADAPTER_TYPE_NAME;
        [Size(150)]
        public string ADAPTER_TYPE_NAME
        {
            get { return fADAPTER_TYPE_NAME; }
            set { SetPropertyValue<string>("ADAPTER_TYPE_NAME", ref fADAPTER_TYPE_NAME, value); }
        }
        [Association(@"adapter_parametersReferencesadapters")]
        public XPCollection<adapter_parameters> adapter_parameters
        {
            get { return GetCollection<adapter_parameters>("adapter_parameters"); }
        }
        [Association(@"code_relationsReferencesadapters")]
        public XPCollection<code_relations> code_relations
        {
            get { return GetCollection<code_relations>("code_relations"); }
        }
        [Association(@"recordsReferencesadapters")]
        public XPCollection<records> records
        {
            get { return GetCollection<records>("records"); }
        }
        [Association(@"acc_ref_adaptersReferencesadapters")]
        public XPCollection<acc_ref_adapters> acc_ref_adapterss
        {
            get { return GetCollection<acc_ref_adapters>("acc_ref_adapterss"); }
        }

        #endregion
        #region IReference implementations

        /// <summary>
        /// Adapters are not grouped: the group id is always 0 and set_GroupId ignores its argument.
        /// </summary>
        public uint Group_ID()
        {
            return 0;
        }
        public void set_GroupId(uint id)
        {
        }

        /// <summary>
        /// ID_ADAPTER is cast to uint, so a negative key would wrap, for example -1 becomes
        /// 4294967295.
        /// </summary>
        [NonPersistent]public uint Id
        {
            get { return (uint)ID_ADAPTER; }
        }

        [NonPersistent]public String Name
        {
            get { return ADAPTER_NAME; }
            set { ADAPTER_NAME = value; }
        }

        [NonPersistent]public String Code
        {
            get { return @""; }
            set { }
        }

        /// <summary>
        /// Reading gives the trimmed name, or an empty string when the name is null. Writing trims
        /// the given value before storing it in ADAPTER_NAME.
        /// </summary>
        [NonPersistent]public String FullName
        {
            get { return Name == null ? @"" : Name.Trim(); }
            set { Name = value.Trim(); }
        }

        [NonPersistent]public bool Is_Group 
        {
            get { return false; }
            set {}
        }

        /// <summary>
        /// Shows FReference for this adapter as a modal dialog owned by Owner, with an empty
        /// caption. If the user confirms with OK, it returns the result of Save, and otherwise
        /// false. Because Id is unsigned, the Id &gt;= 0 test always holds, so OK always leads to
        /// Save.
        /// </summary>
        public bool Edit(Form Owner)
        {
            Form fEdit;
            fEdit = new FReference(this);
            fEdit.Owner = Owner;
            fEdit.Text = @"";
            fEdit.ShowDialog();
            if (fEdit.DialogResult == DialogResult.OK)
                if (Id >= 0)
                    return Save();
                else
                    return true;
            else
                return false;
        }

        public bool IsParent(IReference parent)
        {
            return false;
        }

        /// <summary>
        /// Submits pending changes of the storage context without calling the object's own Save.
        /// </summary>
        public void Update()
        {
            _storage.StorageContext.SubmitChanges();
        }
        /// <summary>
        /// Saves the XPO object, then submits the storage context. Any exception from either step
        /// reloads the object's values from the data store, which drops the unsaved edits, and
        /// returns false.
        /// </summary>
        public bool Save()
        {
            try
            {
                base.Save();
                _storage.StorageContext.SubmitChanges();
            }
            catch (Exception)
            {
                Reload();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the owning device as the reference parent, so the tree shows an adapter under
        /// its device.
        /// </summary>
        public IReference Parent
        {
            get { return devices; }
        }


        #endregion


        public adapters(Session session) : base(session) { }
        public adapters() : base() { }
        public override void AfterConstruction() { base.AfterConstruction(); }
    }
}
