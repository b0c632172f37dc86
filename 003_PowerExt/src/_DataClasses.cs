/*
 * Two XPO persistent classes that let each customer carry extra fields defined at run time. A
 * customer_user_field_definition row names a field, records its type text, optionally links to a
 * user_field_enum_definition and holds a customer type. Each customer_user_field_values row ties
 * one definition to one customers record and stores the value in one of several typed columns. The
 * two classes are linked through an XPO association whose name string appears on both ends. Every
 * property setter goes through SetPropertyValue, so the owning Session sees the change and writes
 * it on commit.
 */
namespace PowerExt
{
    using System;
    using DevExpress.Xpo;



    /// <summary>
    /// Derives from XPLiteObject, so rows have no optimistic-lock or deferred-deletion columns and
    /// deleting an object removes its row.
    /// </summary>
    public class customer_user_field_definition : XPLiteObject
    {
        int fID;

        string fFIELD_NAME;

        string fFIELD_TYPE;

        user_field_enum_definition fID_ENUM;

        string fCUSTOMER_TYPE;


        /// <summary>
        /// Binds the object to Session.DefaultSession; the session overload below lets callers
        /// choose the unit of work the object belongs to.
        /// </summary>
        public customer_user_field_definition()
            : base(DevExpress.Xpo.Session.DefaultSession)
        {
        }


        public customer_user_field_definition(Session session)
            : base(session)
        {
        }


        public override void AfterConstruction()
        {
            base.AfterConstruction();
        }


        [DevExpress.Xpo.Key(true)]
        public int ID
        {
            get { return this.fID; }
            set { SetPropertyValue<int>("ID", ref this.fID, value); }
        }


        [Size(200)]
        public string FIELD_NAME
        {
            get { return this.fFIELD_NAME; }
            set { SetPropertyValue<string>("FIELD_NAME", ref this.fFIELD_NAME, value); }
        }


        [Size(45)]
        public string FIELD_TYPE
        {
            get { return this.fFIELD_TYPE; }
            set { SetPropertyValue<string>("FIELD_TYPE", ref this.fFIELD_TYPE, value); }
        }


        /// <summary>
        /// Optional link to an enum definition; it is the single-object end of an association that
        /// is not shown here.
        /// </summary>
        [Association(@"customer_user_field_definitionReferencesuser_field_enum_definition")]
        public user_field_enum_definition ID_ENUM
        {
            get { return this.fID_ENUM; }
            set { SetPropertyValue<user_field_enum_definition>("ID_ENUM", ref this.fID_ENUM, value); }
        }


        /// <summary>
        /// Has no Size attribute, so XPO uses its default string column length for this property.
        /// </summary>
        public string CUSTOMER_TYPE
        {
            get { return this.fCUSTOMER_TYPE; }
            set { SetPropertyValue<string>("CUSTOMER_TYPE", ref this.fCUSTOMER_TYPE, value); }
        }


        /// <summary>
        /// Built by GetCollection; the association name must equal the one on
        /// customer_user_field_values.CUSTOMER_USER_FIELD_ID, or XPO cannot pair the two ends.
        /// </summary>
        [Association(@"customer_user_field_valuesReferencescustomer_user_field_definition")]
        public XPCollection<customer_user_field_values> customer_user_field_valuess { get { return GetCollection<customer_user_field_values>("customer_user_field_valuess"); } }

    }


    /// <summary>
    /// Every typed value column is persisted for each row, whichever one holds the value.
    /// </summary>
    public class customer_user_field_values : XPLiteObject
    {
        int fID;

        customer_user_field_definition fCUSTOMER_USER_FIELD_ID;

        customers fCUSTOMER_ID;

        string fVALUE_TEXT;

        int fVALUE_INT;

        double fVALUE_DOUBLE;

        System.DateTime fVALUE_DATETIME;

        user_field_enum_values fVALUE_ENUM_ID;


        public customer_user_field_values()
            : base(DevExpress.Xpo.Session.DefaultSession)
        {
        }


        public customer_user_field_values(Session session)
            : base(session)
        {
        }


        public override void AfterConstruction()
        {
            base.AfterConstruction();
        }


        [DevExpress.Xpo.Key(true)]
        public int ID
        {
            get { return this.fID; }
            set { SetPropertyValue<int>("ID", ref this.fID, value); }
        }


        /// <summary>
        /// The reference end of the association whose collection end is
        /// customer_user_field_definition.customer_user_field_valuess.
        /// </summary>
        [Association(@"customer_user_field_valuesReferencescustomer_user_field_definition")]
        public customer_user_field_definition CUSTOMER_USER_FIELD_ID
        {
            get { return this.fCUSTOMER_USER_FIELD_ID; }
            set { SetPropertyValue<customer_user_field_definition>("CUSTOMER_USER_FIELD_ID", ref this.fCUSTOMER_USER_FIELD_ID, value); }
        }


        [Association(@"customer_user_field_valuesReferencescustomers")]
        public customers CUSTOMER_ID
        {
            get { return this.fCUSTOMER_ID; }
            set { SetPropertyValue<customers>("CUSTOMER_ID", ref this.fCUSTOMER_ID, value); }
        }


        /// <summary>
        /// SizeAttribute.Unlimited maps the property to a large-text column instead of a
        /// fixed-length string.
        /// </summary>
        [Size(SizeAttribute.Unlimited)]
        public string VALUE_TEXT
        {
            get { return this.fVALUE_TEXT; }
            set { SetPropertyValue<string>("VALUE_TEXT", ref this.fVALUE_TEXT, value); }
        }


        /// <summary>
        /// Value types cannot be null, so an unset VALUE_INT is stored as 0, and an unset
        /// VALUE_DATETIME below is stored as DateTime.MinValue.
        /// </summary>
        public int VALUE_INT
        {
            get { return this.fVALUE_INT; }
            set { SetPropertyValue<int>("VALUE_INT", ref this.fVALUE_INT, value); }
        }


        public double VALUE_DOUBLE
        {
            get { return this.fVALUE_DOUBLE; }
            set { SetPropertyValue<double>("VALUE_DOUBLE", ref this.fVALUE_DOUBLE, value); }
        }


        public System.DateTime VALUE_DATETIME
        {
            get { return this.fVALUE_DATETIME; }
            set { SetPropertyValue<System.DateTime>("VALUE_DATETIME", ref this.fVALUE_DATETIME, value); }
        }


        [Association(@"customer_user_field_valuesReferencesuser_field_enum_values")]
        public user_field_enum_values VALUE_ENUM_ID
        {
            get { return this.fVALUE_ENUM_ID; }
            set { SetPropertyValue<user_field_enum_values>("VALUE_ENUM_ID", ref this.fVALUE_ENUM_ID, value); }
        }

    }

}
