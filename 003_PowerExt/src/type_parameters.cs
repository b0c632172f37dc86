/*
 * XPO persistent tree of parameter types: each record may point to a parent of the same class, and
 * type_parametersCollection lists its children through the same association name. ParentID exposes
 * the parent as a nullable key for code that works with numbers instead of objects, resolving a
 * key through the object's own session. Name mirrors type_parameters_name and feeds ToString. Two
 * more collections list the adapter_parameters and type_template records that reference a
 * parameter type.
 */
using DevExpress.Xpo;
using DevExpress.Xpo.Metadata;

namespace PowerExt
{
    public class type_parameters : XPLiteObject
    {
        private int ftype_parameters_id;

        /// <summary>
        /// Parent node, null for a root.
        /// </summary>
        private type_parameters ftype_parameters_parent;

        private string ftype_parameters_code;

        private string ftype_parameters_name;

        public type_parameters()
            : base(Session.DefaultSession) { }

        public type_parameters(Session session)
            : base(session) { }

        public override void AfterConstruction()
        {
            base.AfterConstruction();
        }

        [NonPersistent]
        public int? ParentID
        {
            get
            {
                // Gives the parent's key, or null for a root.
                return (type_parameters_parent != null) ? (int?)type_parameters_parent.type_parameters_id : default(int?);
            }
            set
            {
                // Null clears the parent; any other key is loaded through the object's session
                // with GetObjectByKey, which yields null for a key with no record, so an unknown
                // key also leaves no parent.
                if (value == null)
                    type_parameters_parent = null;
                else
                    type_parameters_parent = Session.GetObjectByKey<type_parameters>(value);
            }
        }


        [NonPersistent]
        public string Name
        {
            // Alias of type_parameters_name, so edits stay tracked.
            get { return type_parameters_name; }
            set { type_parameters_name = value; }
        }
        
        public override string ToString()
        {
            return Name;
        }


        [Key(true)]
        public int type_parameters_id
        {
            get
            {
                return ftype_parameters_id;
            }
            set
            {
                SetPropertyValue<int>("type_parameters_id", ref ftype_parameters_id, value);
            }
        }

        /// <summary>
        /// Stored in column type_parameters_parent_id; this end and type_parametersCollection share
        /// one association name, forming a one-to-many link from a parent to its children.
        /// </summary>
        [Persistent("type_parameters_parent_id")]
        [Association("type_parametersReferencestype_parameters")]
        public type_parameters type_parameters_parent
        {
            get
            {
                return ftype_parameters_parent;
            }
            set
            {
                SetPropertyValue<type_parameters>("type_parameters_parent", ref ftype_parameters_parent, value);
            }
        }

        /// <summary>
        /// Code is limited to 25 characters, the name below to 255.
        /// </summary>
        [Size(25)]
        public string type_parameters_code
        {
            get
            {
                return ftype_parameters_code;
            }
            set
            {
                SetPropertyValue<string>("type_parameters_code", ref ftype_parameters_code, value);
            }
        }

        [Size(255)]
        public string type_parameters_name
        {
            get
            {
                return ftype_parameters_name;
            }
            set
            {
                SetPropertyValue<string>("type_parameters_name", ref ftype_parameters_name, value);
            }
        }

        /// <summary>
        /// Children: records whose type_parameters_parent is this one.
        /// </summary>
        [Association("type_parametersReferencestype_parameters")]
        public XPCollection<type_parameters> type_parametersCollection
        {
            get
            {
                return GetCollection<type_parameters>("type_parametersCollection");
            }
        }
        /// <summary>
        /// Adapter parameters and type templates that reference this parameter type.
        /// </summary>
        [Association("adapter_parametersReferencestype_parameters")]
        public XPCollection<adapter_parameters> adapter_parameterss
        {
            get
            {
                return GetCollection<adapter_parameters>("adapter_parameterss");
            }
        }
        [Association("type_templateReferencestype_parameters")]
        public XPCollection<type_template> type_templates
        {
            get
            {
                return GetCollection<type_template>("type_templates");
            }
        }
    }
}
