/*
 * XPO persistent record for one value of a user-defined enumeration: a text VALUE, a numeric
 * VALUE_INDEX, a description, and an ID_ENUM reference to the owning user_field_enum_definition.
 * The reference and the definition's user_field_enum_valuess collection are the two ends of one
 * association. Four collections list the device, customer, modification and address description
 * values that pick this value. Both constructors exist so a value can be created in the default
 * session or in a given one.
 */
using DevExpress.Xpo;


namespace PowerExt
{
    /// <summary>
    /// значения перечислений
    /// </summary>
    public class user_field_enum_values : XPLiteObject
    {
    public user_field_enum_values()
        : base(Session.DefaultSession) { }

    public user_field_enum_values(Session session)
        : base(session) { }

    public override void AfterConstruction()
    {
        base.AfterConstruction();
    }
        private int fID;

        /// <summary>
        /// Owning enumeration.
        /// </summary>
        private user_field_enum_definition fID_ENUM;

        private string fVALUE;

        /// <summary>
        /// Integer stored beside the text value; 0 on a new object until set.
        /// </summary>
        private int fVALUE_INDEX;

        private string fDESCRIPTION;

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

        /// <summary>
        /// Stored as the key of the definition; XPO keeps this reference and the definition's
        /// user_field_enum_valuess collection in step once that collection is loaded.
        /// </summary>
        [Association("user_field_enum_valuesReferencesuser_field_enum_definition")]
        public user_field_enum_definition ID_ENUM
        {
            get
            {
                return fID_ENUM;
            }
            set
            {
                SetPropertyValue<user_field_enum_definition>("ID_ENUM", ref fID_ENUM, value);
            }
        }

        /// <summary>
        /// Text and description are each limited to 200 characters.
        /// </summary>
        [Size(200)]
        public string VALUE
        {
            get
            {
                return fVALUE;
            }
            set
            {
                SetPropertyValue<string>("VALUE", ref fVALUE, value);
            }
        }

        public int VALUE_INDEX
        {
            get
            {
                return fVALUE_INDEX;
            }
            set
            {
                SetPropertyValue<int>("VALUE_INDEX", ref fVALUE_INDEX, value);
            }
        }

        [Size(200)]
        public string DESCRIPTION
        {
            get
            {
                return fDESCRIPTION;
            }
            set
            {
                SetPropertyValue<string>("DESCRIPTION", ref fDESCRIPTION, value);
            }
        }
        /// <summary>
        /// Device field values that pick this enumeration value.
        /// </summary>
        [Association("device_user_field_valuesReferencesuser_field_enum_values")]
        public XPCollection<device_user_field_values> device_user_field_valuess
        {
            get
            {
                return GetCollection<device_user_field_values>("device_user_field_valuess");
            }
        }
        /// <summary>
        /// Customer field values that pick this value; the next two collections do the same for
        /// modifications and address descriptions.
        /// </summary>
        [Association("customer_user_field_valuesReferencesuser_field_enum_values")]
        public XPCollection<customer_user_field_values> customer_user_field_valuess
        {
            get
            {
                return GetCollection<customer_user_field_values>("customer_user_field_valuess");
            }
        }
        [Association("modification_user_field_valuesReferencesuser_field_enum_values")]
        public XPCollection<modification_user_field_values> modification_user_field_valuess
        {
            get
            {
                return GetCollection<modification_user_field_values>("modification_user_field_valuess");
            }
        }
        [Association("address_description_valuesReferencesuser_field_enum_values")]
        public XPCollection<address_description_values> address_description_valuess
        {
            get
            {
                return GetCollection<address_description_values>("address_description_valuess");
            }
        }
    }
}
