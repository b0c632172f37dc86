/*
 * Maps a customer row, which holds either a person's surname, name and patronymic or, when
 * IsPerson is not true, a single name, and exposes it through IReference for the reference forms.
 * Customers form a tree: parent points to the group above through GROUPID, and customersCollection
 * holds the children. Is_Group, Group_ID, set_GroupId, Parent and IsParent all read or change that
 * link. FullName joins or splits the name parts depending on IsPerson, and extra settings are kept
 * as text in Addin_Params and handled as XML through ADDIN_PARAMS.
 */
using System;
using System.Linq;
using DevExpress.Xpo;
using System.Xml.Linq;
using System.Windows.Forms;
using PowerExt.References;

namespace PowerExt {
    public partial class customers : XPLiteObject, IReference {
        IReference _parent;
        public customers(Session session) : base(session) { }
        public customers() { }
        public override void AfterConstruction() {
            base.AfterConstruction();
        }

        #region IReference implementation

        [NonPersistent]
        public XElement ADDIN_PARAMS
        {
            // The value is converted from the Addin_Params text on each read and converted back to
            // text on each write; a converted value that is not an XElement reads as null.
            get { XMLConverter XMLConv = new XMLConverter(); return XMLConv.ConvertFromStorageType(this.Addin_Params) as XElement; }
            set { this.Addin_Params = new XMLConverter().ConvertToStorageType(value) as string; }
        }

        [NonPersistent]
        public string TableName { get { return "customers"; } }

        [NonPersistent]
        public string[] FieldNames
        {
            get
            {
                return new string[] {
                    "CustomerID",
                    "Code",
                    "Name",
                    "Surname",
                    "Patronymic",
                    "IsPerson",
                    "StreetID",
                    "HomeNum",
                    "HomeNum2",
                    "Apartment",
                    "INN",
                    "okonhID",
                    "PropertyID",
                    "isGroup",
                    "Group_ID",
                    "Addin_Params",
                    "Contract"};
            }
        }

        /// <summary>
        /// The getter reads the storage from the owning dbPowerExtDataContext session.
        /// </summary>
        [NonPersistent]
        public StorageNetExt Storage { get { return (this.Session as dbPowerExtDataContext).Storage; } set { _storage = value; } }

        /// <summary>
        /// A top-level customer has no parent, so GroupID is null and 0 is returned; a customer
        /// under group 12 returns 12.
        /// </summary>
        public uint Group_ID()
        {
            return (uint)(this.GroupID ?? 0 );
        }

        /// <summary>
        /// The uint is cast to int unchecked, so 3000000000 becomes -1294967296; when no customer
        /// has that key, the lookup gives null and the customer becomes top-level.
        /// </summary>
        public void set_GroupId(uint id)
        {
            this.parent = this.Session.GetObjectByKey<customers>((int)id);
        }

        [NonPersistent]
        public uint Id
        {
            get { return (uint)this.CustomerID; }
        }

        [NonPersistent]
        public string FullName
        {
            // For persons, the trimmed parts are joined by single spaces, with null parts read as
            // empty: surname "A", name "B" and no patronymic give "A B " with a trailing space.
            // When IsPerson is null or false, Name is returned as is.
            get { return IsPerson == true ? (Surname ?? "").Trim() + ' ' + (Name ?? "").Trim() + ' ' + (Patronymic ?? "").Trim() :  Name; }
            set
            {
                // The Trim applies to the empty literal, so this only turns null into an empty
                // string.
                value = (value ?? "".Trim());
                // Groups and non-persons keep the whole trimmed text in Name.
                if (IsPerson == null || Is_Group || IsPerson == false) Name = value.Trim();
                else
                {
                    // Words are assigned in order to Surname, Name and Patronymic. With fewer than
                    // three words, the index error after the last present word is swallowed, so "A
                    // B" sets Surname and Name and leaves Patronymic as it was; words past the
                    // third are ignored.
                    string[] arr = value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    try { Surname = arr[0].Trim(); Name = arr[1].Trim(); Patronymic = arr[2].Trim(); }
                    catch { }
                }
            }
        }

        [NonPersistent]
        public bool Is_Group 
        {
            // Group status comes from having child customers, not from the persisted isGroup
            // column; reading it loads the children, and assigning it does nothing.
            get { return this.customersCollection.Count > 0; }
            set { }
        }

        public bool Edit(Form Owner)
        {
            Form F;
            // Customers without children get the FCustomer form and groups get the generic
            // FReference form; after the dialog, Cancel gives false and OK gives the result of
            // Save.
            if (!Is_Group) F = new References.Forms.FCustomer(this); else F = new References.Forms.FReference(this);
            F.Owner = Owner;
            F.Text = Resources.GetStringByPrefix("dlg_reference_customer");
            F.ShowDialog();
            if (F.DialogResult == DialogResult.OK) return this.Id < 0 ? true : Save();
            else return false;
        }

        public bool IsParent(IReference parent)
        {
            if (parent == null) return false;
            // Climbs this customer's group chain and compares each group with parent by Id.
            customers P = this.parent;
            // Recursion ends at a top-level customer, whose parent is null, and returns true when
            // parent matches any ancestor, not only the direct one.
            return P != null && (P.Id == parent.Id || P.IsParent(parent));
        }

        public void Update()
        {
            (this.Session as dbPowerExtDataContext).SubmitChanges();
        }
        /// <summary>
        /// Hides the XPO Save; base.Save runs and then SubmitChanges on the session, and any
        /// exception reloads the object from the store, dropping unsaved edits, and returns false.
        /// </summary>
        public new bool Save()
        {
            try { base.Save(); (this.Session as dbPowerExtDataContext).SubmitChanges(); }
            catch (Exception) { this.Reload(); return false; }
            return true;
        }

        public IReference Parent
        {
            get { return this.parent; }
        }

        #endregion

        int fCustomerID;
        [Key(true)]
        [Persistent("CUSTOMERID")]
        public int CustomerID {
            get { return fCustomerID; }
            set { SetPropertyValue<int>("CustomerID", ref fCustomerID, value); }
        }
        string fCode;
        [Size(255)]
        [Persistent("CODE")]
        public string Code {
            get { return fCode; }
            set { SetPropertyValue<string>("Code", ref fCode, value); }
        }
        string fName;
        [Size(255)]
        [Persistent("NAME")]
        public string Name {
            get { return fName; }
            set { SetPropertyValue<string>("Name", ref fName, value); }
        }
        string fSurname;
        [Persistent("SURNAME")]
        public string Surname {
            get { return fSurname; }
            set { SetPropertyValue<string>("Surname", ref fSurname, value); }
        }
        string fPatronymic;
        [Persistent("PATRONYMIC")]
        public string Patronymic {
            get { return fPatronymic; }
            set { SetPropertyValue<string>("Patronymic", ref fPatronymic, value); }
        }
        bool? fIsPerson;
        [Persistent("ISPERSON")]
        public bool? IsPerson {
            get { return fIsPerson; }
            set { SetPropertyValue<bool?>("IsPerson", ref fIsPerson, value); }
        }
        acc_PostAdress fStreet;
        [Persistent("STREETID")]
        [Association("customersReferencesacc_PostAdress")]
        public acc_PostAdress Street {
            get { return fStreet; }
            set { SetPropertyValue<acc_PostAdress>("Street", ref fStreet, value); }
        }
        string fINN;
        [Size(14)]
        public string INN {
            get { return fINN; }
            set { SetPropertyValue<string>("INN", ref fINN, value); }
        }
        okonh fokonh;
        [Persistent("OKONHID")]
        [Association("customersReferencesokonh"), MergeCollisionBehavior(OptimisticLockingReadMergeBehavior.Ignore)]
        public okonh okonh {
            get { return fokonh; }
            set { SetPropertyValue<okonh>("okonh", ref fokonh, value); }
        }
        property fProperty;
        [Persistent("PROPERTYID")]
        [Association("customersReferencesproperty"), MergeCollisionBehavior(OptimisticLockingReadMergeBehavior.Ignore)]
        public property Property {
            get { return fProperty; }
            set { SetPropertyValue<property>("Property", ref fProperty, value); }
        }
        bool? fisGroup;
        [Persistent("ISGROUP")]
        public bool? isGroup {
            get { return fisGroup; }
            set { SetPropertyValue<bool?>("isGroup", ref fisGroup, value); }
        }
        customers fparent;
        /// <summary>
        /// Self-association: GROUPID holds the parent's key and pairs with customersCollection on
        /// the parent.
        /// </summary>
        [Persistent("GROUPID")]
        [Association("customersReferencescustomers")]
        public customers parent {
            get { return fparent; }
            set { SetPropertyValue<customers>("parent", ref fparent, value); }
        }
        string fAddin_Params;
        [Size(SizeAttribute.Unlimited)]
        [Persistent("ADDIN_PARAMS")]
        public string Addin_Params {
            get { return fAddin_Params; }
            set { SetPropertyValue<string>("Addin_Params", ref fAddin_Params, value); }
        }
        /// <summary>
        /// Evaluated from parent.CustomerID, so GroupID is null when there is no parent.
        /// </summary>
        [PersistentAlias("[parent.CustomerID]")]
        public int? GroupID
        {
            get
            {
                return (int?)EvaluateAlias("GroupID");
            }
        }

        string fcontacts;
        public string contacts
        {
            get { return fcontacts; }
            set { SetPropertyValue<string>("contacts", ref fcontacts, value); }
        }

        string fcontract_number;
        public string contract_number
        {
            get { return fcontract_number; }
            set { SetPropertyValue<string>("contract_number", ref fcontract_number, value); }
        }

        /// <summary>
        /// Two associations lead to code_relations: this one pairs with its ID_CUSTOMER reference,
        /// and code_owner pairs with its ID_OWNER reference.
        /// </summary>
        [Association("code_relationsReferencescustomers")]
        public XPCollection<code_relations> code_relationss { get { return GetCollection<code_relations>("code_relationss"); } }
        [Association("code_relationsReferencescustomers1")]
        public XPCollection<code_relations> code_owner { get { return GetCollection<code_relations>("code_owner"); } }
        [Association("contractsReferencescustomers")]
        public XPCollection<contracts> contractsCollection { get { return GetCollection<contracts>("contractsCollection"); } }
        [Association("acc_PointReferencescustomers")]
        public XPCollection<acc_Point> acc_Points { get { return GetCollection<acc_Point>("acc_Points"); } }
        [Association("acc_RealDeviceReferencescustomers")]
        public XPCollection<acc_RealDevice> acc_RealDevices { get { return GetCollection<acc_RealDevice>("acc_RealDevices"); } }
        [Association("user_accountsReferencescustomers")]
        public XPCollection<user_accounts> user_accountss { get { return GetCollection<user_accounts>("user_accountss"); } }
        [Association("customersReferencescustomers")]
        public XPCollection<customers> customersCollection { get { return GetCollection<customers>("customersCollection"); } }
        [Association("customer_user_field_valuesReferencescustomers")]
        public XPCollection<customer_user_field_values> customer_user_field_valuess { get { return GetCollection<customer_user_field_values>("customer_user_field_valuess"); } }
    }

}
