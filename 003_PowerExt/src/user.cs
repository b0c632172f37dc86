/*
 * Three XPO persistent classes for users and user-defined enumerations. users holds login records
 * keyed by a short number that the caller assigns, with a unique index on the login.
 * user_accounts, stored in table user_account, holds account logins tied to a customers record and
 * turns its stored account_type number into a UserRole, falling back for out-of-range numbers; it
 * also lists the us_resource_param defaults of the account. user_field_enum_definition names an
 * enumeration and collects its values and the device, customer, modification and address field
 * definitions that use it.
 */
using System;
using DevExpress.Xpo;

namespace PowerExt
{
    /// <summary>
    /// Has only the session constructor, so an instance must be created in a given session.
    /// </summary>
    public class users : XPLiteObject
    {
        private short fID_USER;
        private string fUSER_LOGIN;
        private string fUSER_PASSWORD;
        private int fUSER_ROLE;
        private string fUSER_DESCRIPTION;
        private string fUSER_NAME;

        public users(Session session) : base(session) { }

        public override void AfterConstruction()
        {
            base.AfterConstruction();
        }

        /// <summary>
        /// Key without auto-generation, stored as smallint: the value must be set before saving.
        /// </summary>
        [Key]
        [DbType("smallint")]
        public short ID_USER
        {
            get
            {
                return fID_USER;
            }
            set
            {
                SetPropertyValue<short>("ID_USER", ref fID_USER, value);
            }
        }

        /// <summary>
        /// Unique index users_IX_PA_USERS rejects a second row with the same login; login is
        /// limited to 30 characters.
        /// </summary>
        [Indexed(Name = "users_IX_PA_USERS", Unique = true)]
        [Size(30)]
        public string USER_LOGIN
        {
            get
            {
                return fUSER_LOGIN;
            }
            set
            {
                SetPropertyValue<string>("USER_LOGIN", ref fUSER_LOGIN, value);
            }
        }

        [Size(30)]
        public string USER_PASSWORD
        {
            get
            {
                return fUSER_PASSWORD;
            }
            set
            {
                SetPropertyValue<string>("USER_PASSWORD", ref fUSER_PASSWORD, value);
            }
        }

        /// <summary>
        /// Plain int role code with no mapping to UserRole in this class.
        /// </summary>
        public int USER_ROLE
        {
            get
            {
                return fUSER_ROLE;
            }
            set
            {
                SetPropertyValue<int>("USER_ROLE", ref fUSER_ROLE, value);
            }
        }

        /// <summary>
        /// Unlimited size maps to a large text column.
        /// </summary>
        [Size(SizeAttribute.Unlimited)]
        public string USER_DESCRIPTION
        {
            get
            {
                return fUSER_DESCRIPTION;
            }
            set
            {
                SetPropertyValue<string>("USER_DESCRIPTION", ref fUSER_DESCRIPTION, value);
            }
        }

        [Size(150)]
        public string USER_NAME
        {
            get
            {
                return fUSER_NAME;
            }
            set
            {
                SetPropertyValue<string>("USER_NAME", ref fUSER_NAME, value);
            }
        }
    }

    /// <summary>
    /// Stored in table user_account instead of a table named after the class.
    /// </summary>
    [Persistent("user_account")]
    public class user_accounts : XPLiteObject
    {
        int fid;
        string fLogin;
        string fPassword;
        string fe_mail;
        customers fcustomer;
        short faccount_type;

        public user_accounts()
            : base(Session.DefaultSession) { }

        public user_accounts(Session session)
            : base(session) { }

        public override void AfterConstruction()
        {
            base.AfterConstruction();
        }


        /// <summary>
        /// A stored number below the count of UserRole members is cast directly, any other yields
        /// Пользователь; with three members, 2 casts to UserRole 2 and 5 gives Пользователь.
        /// Setting stores the member's number as a short.
        /// </summary>
        public UserRole User_Type
        {
            get { return (account_type < Enum.GetValues(typeof(UserRole)).Length) ? (UserRole)account_type : UserRole.Пользователь; }
            set { account_type = (short)value; }
        }


        [Key(true)]
        public int id
        {
            get
            {
                return fid;
            }
            set
            {
                SetPropertyValue<int>("id", ref fid, value);
            }
        }


        [Persistent("login")]
        public string Login
        {
            get
            {
                return fLogin;
            }
            set
            {
                SetPropertyValue<string>("Login", ref fLogin, value);
            }
        }


        [Persistent("password")]
        public string Password
        {
            get
            {
                return fPassword;
            }
            set
            {
                SetPropertyValue<string>("Password", ref fPassword, value);
            }
        }

        public string e_mail
        {
            get
            {
                return fe_mail;
            }
            set
            {
                SetPropertyValue<string>("e_mail", ref fe_mail, value);
            }
        }

        /// <summary>
        /// Stored in customer_id, paired with the association of the same name on customers.
        /// </summary>
        [Persistent("customer_id")]
        [Association("user_accountsReferencescustomers")]
        public customers customer
        {
            get
            {
                return fcustomer;
            }
            set
            {
                SetPropertyValue<customers>("customer", ref fcustomer, value);
            }
        }

        public short account_type
        {
            get
            {
                return faccount_type;
            }
            set
            {
                SetPropertyValue<short>("account_type", ref faccount_type, value);
            }
        }
        /// <summary>
        /// Default resource parameters set for this account.
        /// </summary>
        [Association("us_resource_paramReferencesuser_accounts")]
        public XPCollection<us_resource_param> us_resource_params
        {
            get
            {
                return GetCollection<us_resource_param>("us_resource_params");
            }
        }
    }
    /// <summary>
    /// определение перечислений
    /// </summary>
    public class user_field_enum_definition : XPLiteObject
    {
    /// <summary>
    /// Creates the definition in Session.DefaultSession; the next constructor takes an explicit
    /// session.
    /// </summary>
    public user_field_enum_definition()
        : base(Session.DefaultSession) { }

    public user_field_enum_definition(Session session)
        : base(session) { }

    public override void AfterConstruction()
    {
        base.AfterConstruction();
    }
        private int fID;

        private string fENUM_NAME;

        [Key(true)]
        public int ID
        {
            get
            {
                return fID;
            }
            set
            {
                SetPropertyValue<int>("ID", ref fID, value);
            }
        }

        [Size(200)]
        public string ENUM_NAME
        {
            get
            {
                return fENUM_NAME;
            }
            set
            {
                SetPropertyValue<string>("ENUM_NAME", ref fENUM_NAME, value);
            }
        }
        /// <summary>
        /// Values of this enumeration, linked through the ID_ENUM reference on
        /// user_field_enum_values.
        /// </summary>
        [Association("user_field_enum_valuesReferencesuser_field_enum_definition")]
        public XPCollection<user_field_enum_values> user_field_enum_valuess
        {
            get
            {
                return GetCollection<user_field_enum_values>("user_field_enum_valuess");
            }
        }
        /// <summary>
        /// Field definitions on devices, customers, modifications and address descriptions that use
        /// this enumeration, one collection per kind.
        /// </summary>
        [Association("device_user_field_definitionReferencesuser_field_enum_definition")]
        public XPCollection<device_user_field_definition> device_user_field_definitions
        {
            get
            {
                return GetCollection<device_user_field_definition>("device_user_field_definitions");
            }
        }
        [Association("customer_user_field_definitionReferencesuser_field_enum_definition")]
        public XPCollection<customer_user_field_definition> customer_user_field_definitions
        {
            get
            {
                return GetCollection<customer_user_field_definition>("customer_user_field_definitions");
            }
        }
        [Association("modification_user_field_definitionReferencesuser_field_enum_definition")]
        public XPCollection<modification_user_field_definition> modification_user_field_definitions
        {
            get
            {
                return GetCollection<modification_user_field_definition>("modification_user_field_definitions");
            }
        }
        [Association("address_description_definitionReferencesuser_field_enum_definition")]
        public XPCollection<address_description_definition> address_description_definitions
        {
            get
            {
                return GetCollection<address_description_definition>("address_description_definitions");
            }
        }
    }
}
