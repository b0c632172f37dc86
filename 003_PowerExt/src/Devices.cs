/*
 * Maps the devices table as an XPO persistent object and exposes it through IReference so the
 * reference forms can show and edit it. A device is never a group and has no parent: Group_ID
 * returns 0, IsParent returns false and Parent returns null. Edit shows a modal reference form
 * and, on OK, calls Save, which saves the object and then submits the storage context. Update and
 * Save both use _storage, so a storage must be assigned, for example through Storage, before
 * either is called.
 */
using System;
using DevExpress.Xpo;
using System.Data.SqlClient;
using System.Windows.Forms;
using PowerExt.References;

namespace PowerExt
{
    public partial class devices: XPLiteObject,PowerExt.References.IReference
   {

        /// <summary>
        /// Sums the parameter counts over all linked adapters. Reading it loads the adapters
        /// collection and each adapter's adapter_parameters collection. Example: two adapters with
        /// 3 and 5 parameters give 8, and no adapters give 0.
        /// </summary>
        public int  ParamsCount
        {
            get
            {
                int aRetVal=0;
                foreach (adapters item in adapters)
                {
                    aRetVal += item.adapter_parameters.Count;
                }
                return aRetVal;
            }
        }
        public devices(Session session) : base(session) { }
      public devices():base() { }
 
        public override void AfterConstruction()
      {
         base.AfterConstruction();
      }
 
        private ushort fDEVICE_ID;
         /// <summary>
         /// Plain [Key] without auto-generation, so DEVICE_ID must be assigned before saving. As a
         /// ushort it ranges from 0 to 65535.
         /// </summary>
         [Key]
        public ushort DEVICE_ID
        {
            get
            {
                return fDEVICE_ID;
            }
            set
            {
                SetPropertyValue<ushort>("DEVICE_ID", ref fDEVICE_ID, value);
            }
        }
        private string fDEVICE_NAME;
         [Size(200)]
        public string DEVICE_NAME
        {
            get
            {
                return fDEVICE_NAME;
            }
            set
            {
                SetPropertyValue<string>("DEVICE_NAME", ref fDEVICE_NAME, value);
            }
        }
        private int fDEVICE_TYPE;
        public int DEVICE_TYPE
        {
            get
            {
                return fDEVICE_TYPE;
            }
            set
            {
                SetPropertyValue<int>("DEVICE_TYPE", ref fDEVICE_TYPE, value);
            }
        }
        private string fDEVICE_TYPE_NAME;
        [Size(200)]
        public string DEVICE_TYPE_NAME
        {
            get
            {
                return fDEVICE_TYPE_NAME;
            }
            set
            {
                SetPropertyValue<string>("DEVICE_TYPE_NAME", ref fDEVICE_TYPE_NAME, value);
            }
        }
        private string fDEVICE_CLSID;
         [Size(40)]
        public string DEVICE_CLSID
        {
            get
            {
                return fDEVICE_CLSID;
            }
            set
            {
                SetPropertyValue<string>("DEVICE_CLSID", ref fDEVICE_CLSID, value);
            }
        }
        private string fDEVICE_DESCRIPTION;
         /// <summary>
         /// Size(-1) asks XPO for an unlimited-length text column.
         /// </summary>
         [Size(-1)]
        public string DEVICE_DESCRIPTION
        {
            get
            {
                return fDEVICE_DESCRIPTION;
            }
            set
            {
                SetPropertyValue<string>("DEVICE_DESCRIPTION", ref fDEVICE_DESCRIPTION, value);
            }
        }
        private string fDEVICE_DATA;
         /// <summary>
         /// Written and read through ArrayByteConverter rather than stored as plain text.
         /// </summary>
         [Size(-1)]
        [ValueConverter(typeof(ArrayByteConverter))]
        public string DEVICE_DATA
        {
            get
            {
                return fDEVICE_DATA;
            }
            set
            {
                SetPropertyValue<string>("DEVICE_DATA", ref fDEVICE_DATA, value);
            }
        }
      /// <summary>
      /// Each collection is the many side of a named association, and the name must match the one
      /// on the other class.
      /// </summary>
      [Association("groupsReferencesdevices")]
      public XPCollection<groups> groups { get { return GetCollection<groups>("groups"); }}
      [Association("logReferencesdevices")]
      public XPCollection<log> logs { get { return GetCollection<log>("logs"); }}
      [Association("adaptersReferencesdevices")]
      public XPCollection<adapters> adapters { get { return GetCollection<adapters>("adapters"); }}

      [Association("code_relationsReferencesdevices")]
      public XPCollection<code_relations> code_relations { get { return GetCollection<code_relations>("code_relations"); } }
        [Association("acc_RealDeviceReferencesdevices")]
        public XPCollection<acc_RealDevice> acc_RealDevices { get { return GetCollection<acc_RealDevice>("acc_RealDevices"); } }



        #region IReference Members
        [NonPersistent]
        public string TableName
        {
            get { return "devices"; }
        }

        [NonPersistent]
        public string[] FieldNames
        {
            get { return new string[] { "DEVICE_ID, DEVICE_NAME, DEVICE_DESCRIPTION, DEVICE_CLSID" }; }
        }
        [NonPersistent]
        public StorageNetExt Storage
        {
            get
            {
                return _storage;
            }
            set
            {
                _storage = value;
            }
        }

        /// <summary>
        /// Devices are not grouped: the group id is always 0, and set_GroupId below ignores its
        /// argument.
        /// </summary>
        public UInt32 Group_ID()
        {
            return 0;
        }
        public void set_GroupId(UInt32 id)
        {
        }
        
        /// <summary>
        /// Primary key of the table
        /// </summary>
        [NonPersistent]
        public UInt32 Id
        {
            // Widens the ushort key to UInt32 for IReference.
            get { return this.DEVICE_ID; }
        }

        /// <summary>
        /// Name
        /// </summary>
        [NonPersistent]
        public string Name
        {
            // The getter trims and turns null into an empty string. The setter trims too, so
            // assigning null throws there.
            get { return (DEVICE_NAME == null) ? "" : DEVICE_NAME.Trim(); }
            set { DEVICE_NAME = value.Trim(); }
        }

        [NonPersistent]
        public string Code
        {
            get { return ""; }
            set {  }
        }
        /// <summary>
        /// Full name
        /// </summary>
        [NonPersistent]
        public string FullName
        {
            // Reads and writes through Name, so FullName gets the same trimming and null handling.
            get { return (this.Name == null) ? "" : this.Name.Trim(); }
            set { this.Name = value; }
        }
        // Является группой
        [NonPersistent]
        public bool Is_Group
        {
            // A device is never a group, and setting Is_Group does nothing.
            get { return false; }
            set { }
        }
        /// <summary>
        /// Shows FReference modally for this device, owned by the given form. When the dialog
        /// closes with OK, the result comes from Save; otherwise it returns false without saving.
        /// </summary>
        public bool Edit(Form Owner)
        {
            Form form = new PowerExt.References.Forms.FReference(this) as Form;
            form.Owner = Owner;
            form.Text = "";
            form.ShowDialog();
            if (form.DialogResult == DialogResult.OK)
                return (this.Id < 0) ? true : this.Save();
            else
                return false;
        }
        /// <summary>
        /// Проверяет может лиили есть у него родитель
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public bool IsParent(IReference parent)
        {
            // A device has no parent, so no reference is ever its parent.
            return false;
        }

        /// <summary>
        /// Обновляет связи
        /// </summary>
        public void Update()
        {
            // Submits pending changes through the storage context, whose reference must already be
            // set.
            _storage.StorageContext.SubmitChanges();
        }
        /// <summary>
        /// Записывает в базу данных
        /// </summary>
        /// <returns>True if succeeded</returns>
        public bool Save()
        {
            // base.Save saves the object in its session, then SubmitChanges writes through the
            // storage context. On any exception, Reload brings back the stored values, dropping
            // the edits, and false is returned.
            try
            {
                base.Save();
                _storage.StorageContext.SubmitChanges();
            }
            catch (System.Exception)
            {
                Reload();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Каталог, который является родителем для данного
        /// </summary>
        public IReference Parent
        {
            get
            {
                return null;
            }
        }

 
        #endregion
}
}
