/*
 * XPO persistent directory of adapter types, each with a generated key, a short code and a name,
 * plus links to the adapters and type_template records that refer to it. Name is an unmapped alias
 * of type_adapters_name, and ToString returns it, so a list of these objects shows their names.
 */
using DevExpress.Xpo;

namespace PowerExt
{
    public class type_adapters : XPLiteObject
    {
        private int ftype_adapters_id;

        private string ftype_adapters_code;

        private string ftype_adapters_name;

        public type_adapters()
            : base(Session.DefaultSession) { }

        public type_adapters(Session session)
            : base(session) { }

        public override void AfterConstruction()
        {
            base.AfterConstruction();
        }

        /// <summary>
        /// Reads and writes go through type_adapters_name, so changes are tracked on the mapped
        /// field.
        /// </summary>
        [NonPersistent]
        public string Name
        {
            get { return type_adapters_name; }
            set { type_adapters_name = value; }
        }
        
        /// <summary>
        /// Returns null when no name is set.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }


        [Key(true)]
        public int type_adapters_id
        {
            get
            {
                return ftype_adapters_id;
            }
            set
            {
                SetPropertyValue<int>("type_adapters_id", ref ftype_adapters_id, value);
            }
        }

        /// <summary>
        /// Code is limited to 25 characters.
        /// </summary>
        [Size(25)]
        public string type_adapters_code
        {
            get
            {
                return ftype_adapters_code;
            }
            set
            {
                SetPropertyValue<string>("type_adapters_code", ref ftype_adapters_code, value);
            }
        }

        public string type_adapters_name
        {
            get
            {
                return ftype_adapters_name;
            }
            set
            {
                SetPropertyValue<string>("type_adapters_name", ref ftype_adapters_name, value);
            }
        }

        /// <summary>
        /// Adapters whose association reference points to this type; type_templates below works the
        /// same way.
        /// </summary>
        [Association("adaptersReferencestype_adapters")]
        public XPCollection<adapters> adaptersCollection
        {
            get
            {
                return GetCollection<adapters>("adaptersCollection");
            }
        }
        [Association("type_templateReferencestype_adapters")]
        public XPCollection<type_template> type_templates
        {
            get
            {
                return GetCollection<type_template>("type_templates");
            }
        }

    }
}
