/*
 * Persists the definition of one user field for an address level type: its name, its type text and
 * an optional enum definition that supplies its allowed values. The values entered for the field
 * are the address_description_values rows in address_description_valuess.
 */
using System;
using DevExpress.Xpo;

namespace PowerExt
{
    public partial class address_description_definition : XPLiteObject
    {
        int fid;
        [Key(true)]
        public int id
        {
            get { return fid; }
            set { SetPropertyValue<int>("id", ref fid, value); }
        }
        /// <summary>
        /// leveltype is stored in leveltype_id and ties the field to one level type.
        /// </summary>
        acc_LevelType fleveltype;
        [Persistent(@"leveltype_id")]
        [Association(@"address_description_definitionReferencesacc_LevelType")]
        public acc_LevelType leveltype
        {
            get { return fleveltype; }
            set { SetPropertyValue<acc_LevelType>("leveltype", ref fleveltype, value); }
        }
        string ffield_name;
        public string field_name
        {
            get { return ffield_name; }
            set { SetPropertyValue<string>("field_name", ref ffield_name, value); }
        }
        string ffield_type;
        public string field_type
        {
            get { return ffield_type; }
            set { SetPropertyValue<string>("field_type", ref ffield_type, value); }
        }
        /// <summary>
        /// Enum is stored in id_enum. It refers to an enum definition that can supply the field's
        /// allowed values.
        /// </summary>
        user_field_enum_definition fEnum;
        [Persistent(@"id_enum")]
        [Association(@"address_description_definitionReferencesuser_field_enum_definition")]
        public user_field_enum_definition Enum
        {
            get { return fEnum; }
            set { SetPropertyValue<user_field_enum_definition>("Enum", ref fEnum, value); }
        }

        /// <summary>
        /// The inverse of the values' reference to their definition, listing every stored value of
        /// this field.
        /// </summary>
        [Association(@"address_description_valuesReferencesaddress_description_definition")]
        public XPCollection<address_description_values> address_description_valuess
        {
            get { return GetCollection<address_description_values>("address_description_valuess"); }
        }

        /// <summary>
        /// The parameterless constructor binds the object to Session.DefaultSession.
        /// </summary>
        public address_description_definition() : base(Session.DefaultSession) { }
        public address_description_definition(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }
    }
}
