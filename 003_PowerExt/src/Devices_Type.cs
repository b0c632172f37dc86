/*
 * Maps the devices_type table as an XPO object that also serves as an IReference entry in a tree
 * of groups. Rows with ISGROUP set act as groups, and GROUPID points each row to the ID of its
 * group. Parent finds that group row in the same session, and IsParent climbs the chain.
 * ADDIN_PARAMS exposes the Addin_Params text column as XML through XMLConverter. The session
 * constructor takes its storage from a dbPowerExtDataContext, which Save and Update use to submit
 * changes, and Edit picks a form by whether the row is a group.
 */
using System;
using System.Xml.Linq;
using System.Linq;
using DevExpress.Xpo;
using PowerExt.References;
using PowerExt.References.Forms;
using System.Windows.Forms;

namespace PowerExt
{
    [OptimisticLocking(false)]
    [DeferredDeletionAttribute(true)]
    [Persistent("devices_type")]
    public partial class Devices_Type : XPLiteObject, PowerExt.References.IReference
    {
        /// <summary>
        /// Each read converts Addin_Params with a fresh XMLConverter, and each set converts back to
        /// text. Changes made to a returned XElement are therefore not stored until the element is
        /// assigned again.
        /// </summary>
        public XElement ADDIN_PARAMS
        {
            get
            {
                XMLConverter converter = new XMLConverter();

                return converter.ConvertFromStorageType(Addin_Params) as XElement;
            }
            set
            {
                Addin_Params = new XMLConverter().ConvertToStorageType(value) as string;
            }
        }

        #region Properties of the table

        private int fID;
        /// <summary>
        /// Key(true): the database generates ID on insert, so it need not be set before saving.
        /// </summary>
        [Key(true)]
        public int ID
        {
            get
            {
                return fID;
            }
            set
            {
                SetPropertyValue("ID", ref fID, value);
            }
        }

        private string fTYPE_NAME;
        [Size(200)]
        public string TYPE_NAME
        {
            get
            {
                return fTYPE_NAME;
            }
            set
            {
                SetPropertyValue<string>("TYPE_NAME", ref fTYPE_NAME, value);
            }
        }

        private short? fMAX_MEASURE_VAL;
        public short? MAX_MEASURE_VAL
        {
            get
            {
                return fMAX_MEASURE_VAL;
            }
            set
            {
                SetPropertyValue("MAX_MEASURE_VAL", ref fMAX_MEASURE_VAL, value);
            }
        }
        private int? fMAX_VAL;
        public int? MAX_VAL
        {
            get
            {
                return fMAX_VAL;
            }
            set
            {
                SetPropertyValue("MAX_VAL", ref fMAX_VAL, value);
            }
        }

        private bool? fIS_REGISTRAR;
        public bool? IS_REGISTRAR
        {
            get
            {
                return fIS_REGISTRAR;
            }
            set
            {
                SetPropertyValue("IS_REGISTRAR", ref fIS_REGISTRAR, value);
            }
        }
        private string fAddin_Params;
        /// <summary>
        /// Stored in the ADDIN_PARAMS column with unlimited size. The ADDIN_PARAMS property above
        /// is the XML view of this text.
        /// </summary>
        [Size(-1)]
        [Persistent("ADDIN_PARAMS")]
        public string Addin_Params
        {
            get
            {
                return fAddin_Params;
            }
            set
            {
                SetPropertyValue("Addin_Params", ref fAddin_Params, value);
            }
        }
        private bool fisGroup;

        /// <summary>
        /// Persistent fixes the column names ISGROUP and GROUPID apart from the property names, and
        /// the provider then lower-cases them.
        /// </summary>
        [Persistent("ISGROUP")]
        public bool isGroup
        {
            get
            {
                return fisGroup;
            }
            set
            {
                SetPropertyValue("isGroup", ref fisGroup, value);
            }
        }
        private int fGroupID;

        [Persistent("GROUPID")]
        public int GroupID
        {
            get
            {
                return fGroupID;
            }
            set
            {
                SetPropertyValue("GroupID", ref fGroupID, value);
            }
        }
        private string fType_Guid;
        [Persistent("type_guid")]
        public string Type_Guid
        {
            get
            {
                return fType_Guid;
            }
            set
            {
                SetPropertyValue("Type_Guid", ref fType_Guid, value);
            }
        }
        private device_class fdevice_class_id;
        /// <summary>
        /// Reference side of the association whose collection is device_class.Devices_Types.
        /// </summary>
        [Association("Devices_TypeReferencesdevice_class")]
        public device_class device_class_id
        {
            get
            {
                return fdevice_class_id;
            }
            set
            {
                SetPropertyValue<device_class>("device_class_id", ref fdevice_class_id, value);
            }
        }
        private bool? ffree_to_regroup;
        public bool? free_to_regroup
        {
            get
            {
                return ffree_to_regroup;
            }
            set
            {
                SetPropertyValue<bool?>("free_to_regroup", ref ffree_to_regroup, value);
            }
        }

        #endregion
        #region References Table Devices_Type

        /// <summary>
        /// Many sides of named associations. Each name must match the attribute on the referencing
        /// class.
        /// </summary>
        [Association("acc_RealDeviceReferencesDevices_Type")]
        public XPCollection<acc_RealDevice> acc_RealDevices { get { return GetCollection<acc_RealDevice>("acc_RealDevices"); } }
        [Association("pt_configReferencesDevices_Type")]
        public XPCollection<pt_config> pt_configs { get { return GetCollection<pt_config>("pt_configs"); }}
        [Association("templateReferencesDevices_Type")]
        public XPCollection<template> templates { get { return GetCollection<template>("templates"); } }
        [Association("modificationsReferencesDevices_Type")]
        public XPCollection<modifications> modifications { get { return GetCollection<modifications>("modifications"); } }
        [Association("type_templateReferencesDevices_Type")]
        public XPCollection<type_template> type_templates { get { return GetCollection<type_template>("type_templates"); } }
        #endregion
        /// <summary>
        /// Casting the session requires a dbPowerExtDataContext; any other Session throws
        /// InvalidCastException here. Its Storage becomes this object's storage.
        /// </summary>
        public Devices_Type(Session session)
            : base(session)
        {
            _storage = ((dbPowerExtDataContext)session).Storage;
        }
        /// <summary>
        /// This constructor leaves Storage unset. Assign it before calling Save or Update.
        /// </summary>
        public Devices_Type()
        {
        }
        public override void AfterConstruction()
        {
            base.AfterConstruction();
        }
        #region IReference Members
        [NonPersistent]
        public string TableName
        {
            get { return "Devices_Type"; }
        }

        [NonPersistent]
        public string[] FieldNames
        {
            get { return new string[] { "ID", "TYPE_NAME", "MAX_MEASURE_VAL", "MAX_VAL", "IS_REGISTRAR","ADDIN_PARAMS" }; }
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
        /// Converts between the int GROUPID column and IReference's UInt32 by plain casts, in both
        /// directions.
        /// </summary>
        public UInt32 Group_ID()
        {
            return ((UInt32)(GroupID));
        }
        public void set_GroupId(UInt32 id)
        {
            GroupID = (int)id;
        }
        
        /// <summary>
        /// Primary key of the table
        /// </summary>
        [NonPersistent]
        public UInt32 Id
        {
            // Reads the field directly and casts it to UInt32 for IReference.
            get { return (UInt32)fID; }
        }

        /// <summary>
        /// Name
        /// </summary>
        [NonPersistent]
        public string Name
        {
            // The getter returns the field untrimmed, unlike devices.Name. The setter goes through
            // TYPE_NAME so XPO records the change.
            get { return fTYPE_NAME; }
            set { TYPE_NAME = value; }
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
            get { return this.fTYPE_NAME; }
            set { this.TYPE_NAME = value; }
        }
        // Является группой
        [NonPersistent]
        public bool Is_Group
        {
            // Group status is the persisted ISGROUP flag.
            get { return fisGroup; }
            set { this.isGroup = value; }
        }
        /// <summary>
        /// Non-group rows open FDeviceType, which gets a ref to the local dt, so any object the
        /// form assigns there stays local. Groups open the generic FReference. On OK the result
        /// comes from Save; otherwise it returns false.
        /// </summary>
        public bool Edit(Form Owner)
        {
            Devices_Type dt = this;
            Form form;
            if (!Is_Group)
                form = new PowerExt.References.Forms.FDeviceType(ref dt) as Form;
            else
                form = new PowerExt.References.Forms.FReference(this) as Form;
            form.Owner = Owner;
            form.Text = "";
            form.ShowDialog();
            if (form.DialogResult == DialogResult.OK)
                return (this.Id < 0) ? true : this.Save();
            else
                return false;
        }
        /// <summary>
        /// Checks - is the group if the parent
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public bool IsParent(IReference parent)
        {
            // Climbs this type's group chain through Parent and compares each group with parent
            // by Id. A null argument or a type without a group ends it with false.
            IReference up = Parent;
            // Example: type 7 in group 3, with group 3 in group 1. IsParent of group 1 compares 3,
            // then recurses on group 3, whose Parent is 1, and returns true.
            if (parent == null || up == null)
                return false;
            else
                return up.Id == parent.Id || up.IsParent(parent);
        }

        /// <summary>
        /// Обновляет связи
        /// </summary>
        public void Update()
        {
            // Submits pending changes through the storage context. Save below does the same but
            // catches failures.
            _storage.StorageContext.SubmitChanges();
        }
        /// <summary>
        /// Записывает в базу данных
        /// </summary>
        /// <returns>True if succeeded</returns>
        public bool Save()
        {
            // Unlike devices.Save, base.Save is not called first. On any exception, Reload
            // restores the stored values and false is returned.
            try
            {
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
        /// Finds the Devices_Type row whose ID equals GroupID through the session, which must be a
        /// dbPowerExtDataContext. FirstOrDefault gives null when no row matches, and that null ends
        /// IsParent.
        /// </summary>
        public IReference Parent
        {
            get
            {
                return ((dbPowerExtDataContext)Session).Devices_Type.FirstOrDefault(d => d.ID == this.GroupID);             
            }
        }


        #endregion
    }
}
