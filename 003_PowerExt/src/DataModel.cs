/*
 * Maps database tables to XPO persistent classes. Each class derives from XPLiteObject and keeps
 * every column in a private field behind a property. Each setter goes through SetPropertyValue, so
 * the Session is told about the change. Links between tables are pairs of Association attributes
 * that share a name: a reference property on the child side and an XPCollection from GetCollection
 * on the parent side. new_entities, for example, is linked this way to its fields and rows, and
 * new_entities_values joins one row to one field. Several value tables keep one typed column per
 * kind of value (text, integer, double, date, enum). okonh alone adds behaviour: it implements
 * IReference with a tree of groups through GroupID, a modal edit form, and saving that reloads the
 * object when the write fails.
 */
namespace PowerExt
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Windows.Forms;
	using DevExpress.Xpo;

	/// <summary>
	/// Holds the value of a user field definition for one acc_RealDevice, with a separate nullable
	/// column for each kind of value, so a null column means that kind of value is not set.
	/// </summary>
	public class device_user_field_values : XPLiteObject
	{
		int fID;
		/// <summary>
		/// Key(true) makes XPO generate the ID when the object is first saved, so a new object
		/// should leave it at its default of 0.
		/// </summary>
		[Key(true)]
		public int ID
		{
			get { return fID; }
			set { SetPropertyValue<int>("ID", ref fID, value); }
		}
		device_user_field_definition fDEVICE_USER_FIELD_ID;
		/// <summary>
		/// XPO pairs this reference with the collection that carries the same association name, so
		/// the string must stay identical on both sides for the link to load.
		/// </summary>
		[Association(@"device_user_field_valuesReferencesdevice_user_field_definition")]
		public device_user_field_definition DEVICE_USER_FIELD_ID
		{
			get { return fDEVICE_USER_FIELD_ID; }
			set { SetPropertyValue<device_user_field_definition>("DEVICE_USER_FIELD_ID", ref fDEVICE_USER_FIELD_ID, value); }
		}
		acc_RealDevice fREALDEVICE_ID;
		[Association(@"device_user_field_valuesReferencesacc_RealDevice")]
		public acc_RealDevice REALDEVICE_ID
		{
			get { return fREALDEVICE_ID; }
			set { SetPropertyValue<acc_RealDevice>("REALDEVICE_ID", ref fREALDEVICE_ID, value); }
		}
		string fVALUE_TEXT;
		/// <summary>
		/// Size(-1) asks XPO for an unlimited-length text column instead of its default string
		/// column size.
		/// </summary>
		[Size(-1)]
		public string VALUE_TEXT
		{
			get { return fVALUE_TEXT; }
			set { SetPropertyValue<string>("VALUE_TEXT", ref fVALUE_TEXT, value); }
		}
		int? fVALUE_INT;
		public int? VALUE_INT
		{
			get { return fVALUE_INT; }
			set { SetPropertyValue<int?>("VALUE_INT", ref fVALUE_INT, value); }
		}
		double? fVALUE_DOUBLE;
		public double? VALUE_DOUBLE
		{
			get { return fVALUE_DOUBLE; }
			set { SetPropertyValue<double?>("VALUE_DOUBLE", ref fVALUE_DOUBLE, value); }
		}
		DateTime? fVALUE_DATETIME;
		public DateTime? VALUE_DATETIME
		{
			get { return fVALUE_DATETIME; }
			set { SetPropertyValue<DateTime?>("VALUE_DATETIME", ref fVALUE_DATETIME, value); }
		}
		string fVALUE_ENUM;
		/// <summary>
		/// The enum value can be kept both as text of up to 200 characters and as a
		/// user_field_enum_values reference; setting one of the two properties does not change the
		/// other.
		/// </summary>
		[Size(200)]
		public string VALUE_ENUM
		{
			get { return fVALUE_ENUM; }
			set { SetPropertyValue<string>("VALUE_ENUM", ref fVALUE_ENUM, value); }
		}
		user_field_enum_values fVALUE_ENUM_ID;
		[Association(@"device_user_field_valuesReferencesuser_field_enum_values")]
		public user_field_enum_values VALUE_ENUM_ID
		{
			get { return fVALUE_ENUM_ID; }
			set { SetPropertyValue<user_field_enum_values>("VALUE_ENUM_ID", ref fVALUE_ENUM_ID, value); }
		}
        /// <summary>
        /// The parameterless constructor attaches the object to Session.DefaultSession; use the
        /// Session overload when the object must belong to a particular session or unit of work.
        /// </summary>
        public device_user_field_values() : base(Session.DefaultSession) { }
        public device_user_field_values(Session session) : base(session) { }
        /// <summary>
        /// Only calls the base. XPO runs AfterConstruction for newly created objects, not for ones
        /// loaded from the database, so defaults for new records belong here.
        /// </summary>
        public override void AfterConstruction() { base.AfterConstruction(); }
    }
}

namespace PowerExt
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Windows.Forms;
	using DevExpress.Xpo;

	/// <summary>
	/// A group row tied to a devices record. Unlike most classes here, it has only the Session
	/// constructor, so every instance must be created with an explicit session.
	/// </summary>
	public class groups : XPLiteObject
	{
		short fID_GROUP;
		/// <summary>
		/// Plain [Key] without true means XPO does not generate ID_GROUP, so the caller must assign
		/// a unique short value before saving.
		/// </summary>
		[Key]
		public short ID_GROUP
		{
			get { return fID_GROUP; }
			set { SetPropertyValue<short>("ID_GROUP", ref fID_GROUP, value); }
		}
		short fID_OWNER;
		public short ID_OWNER
		{
			get { return fID_OWNER; }
			set { SetPropertyValue<short>("ID_OWNER", ref fID_OWNER, value); }
		}
		string fGROUP_NAME;
		[Size(200)]
		public string GROUP_NAME
		{
			get { return fGROUP_NAME; }
			set { SetPropertyValue<string>("GROUP_NAME", ref fGROUP_NAME, value); }
		}
		int fGROUP_TYPE;
		public int GROUP_TYPE
		{
			get { return fGROUP_TYPE; }
			set { SetPropertyValue<int>("GROUP_TYPE", ref fGROUP_TYPE, value); }
		}
		short fGROUP_ORDER;
		public short GROUP_ORDER
		{
			get { return fGROUP_ORDER; }
			set { SetPropertyValue<short>("GROUP_ORDER", ref fGROUP_ORDER, value); }
		}
		/// <summary>
		/// The reference column links the group to a devices record through the association named
		/// here.
		/// </summary>
		devices fDEVICE_ID;
		[Association(@"groupsReferencesdevices")]
		public devices DEVICE_ID
		{
			get { return fDEVICE_ID; }
			set { SetPropertyValue<devices>("DEVICE_ID", ref fDEVICE_ID, value); }
		}
		string fGROUP_OPTIONS;
		[Size(-1)]
		public string GROUP_OPTIONS
		{
			get { return fGROUP_OPTIONS; }
			set { SetPropertyValue<string>("GROUP_OPTIONS", ref fGROUP_OPTIONS, value); }
		}
		string fGROUP_DESCRIPTION;
		[Size(-1)]
		public string GROUP_DESCRIPTION
		{
			get { return fGROUP_DESCRIPTION; }
			set { SetPropertyValue<string>("GROUP_DESCRIPTION", ref fGROUP_DESCRIPTION, value); }
		}
        public groups(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }
    }
}

namespace PowerExt
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Windows.Forms;
	using DevExpress.Xpo;

	/// <summary>
	/// A job row whose short key is assigned by the caller. It holds an enable flag stored as a
	/// single char, a start mode as an int, three DateTime timing values and a binary option block.
	/// </summary>
	public class jobs : XPLiteObject
	{
		short fID_JOB;
		[Key]
		public short ID_JOB
		{
			get { return fID_JOB; }
			set { SetPropertyValue<short>("ID_JOB", ref fID_JOB, value); }
		}
		string fJOB_NAME;
		public string JOB_NAME
		{
			get { return fJOB_NAME; }
			set { SetPropertyValue<string>("JOB_NAME", ref fJOB_NAME, value); }
		}
		/// <summary>
		/// The flag is stored as a char rather than a bool, so callers compare it against the
		/// character values the table uses; on a new object it is '\0'.
		/// </summary>
		char fIS_ENABLED;
		public char IS_ENABLED
		{
			get { return fIS_ENABLED; }
			set { SetPropertyValue<char>("IS_ENABLED", ref fIS_ENABLED, value); }
		}
		int fSTART_MODE;
		public int START_MODE
		{
			get { return fSTART_MODE; }
			set { SetPropertyValue<int>("START_MODE", ref fSTART_MODE, value); }
		}
		DateTime fSTART_TIME;
		public DateTime START_TIME
		{
			get { return fSTART_TIME; }
			set { SetPropertyValue<DateTime>("START_TIME", ref fSTART_TIME, value); }
		}
		DateTime fOFFSET_TIME;
		public DateTime OFFSET_TIME
		{
			get { return fOFFSET_TIME; }
			set { SetPropertyValue<DateTime>("OFFSET_TIME", ref fOFFSET_TIME, value); }
		}
		DateTime fMAX_EXEC_TIME;
		public DateTime MAX_EXEC_TIME
		{
			get { return fMAX_EXEC_TIME; }
			set { SetPropertyValue<DateTime>("MAX_EXEC_TIME", ref fMAX_EXEC_TIME, value); }
		}
		byte[] fJOB_OPTION;
		/// <summary>
		/// Size(-1) gives an unlimited binary column. MemberDesignTimeVisibility(true) keeps the
		/// property visible in design-time tools.
		/// </summary>
		[Size(-1)]
		[MemberDesignTimeVisibility(true)]
		public byte[] JOB_OPTION
		{
			get { return fJOB_OPTION; }
			set { SetPropertyValue<byte[]>("JOB_OPTION", ref fJOB_OPTION, value); }
		}
        public jobs(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }
    }
}

namespace PowerExt
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Windows.Forms;
	using DevExpress.Xpo;

	/// <summary>
	/// A log entry with a database-generated key, a link to a devices record, a status code and a
	/// message of up to 300 characters.
	/// </summary>
	public class log : XPLiteObject
	{
		int fID_LOG;
		[Key(true)]
		[DbType("int unsigned")]
		public int ID_LOG
		{
			get { return fID_LOG; }
			set { SetPropertyValue<int>("ID_LOG", ref fID_LOG, value); }
		}
		int fID_SESSION;
		/// <summary>
		/// The index named log_fk covers ID_SESSION. The column is a plain int rather than an
		/// association, so reading it loads no related object.
		/// </summary>
		[Indexed(Name = @"log_fk")]
		public int ID_SESSION
		{
			get { return fID_SESSION; }
			set { SetPropertyValue<int>("ID_SESSION", ref fID_SESSION, value); }
		}
		DateTime fDATE_TIME;
		public DateTime DATE_TIME
		{
			get { return fDATE_TIME; }
			set { SetPropertyValue<DateTime>("DATE_TIME", ref fDATE_TIME, value); }
		}
		devices fID_DEVICE;
		[Association(@"logReferencesdevices")]
		public devices ID_DEVICE
		{
			get { return fID_DEVICE; }
			set { SetPropertyValue<devices>("ID_DEVICE", ref fID_DEVICE, value); }
		}
		int fSTATUS;
		public int STATUS
		{
			get { return fSTATUS; }
			set { SetPropertyValue<int>("STATUS", ref fSTATUS, value); }
		}
		string fMESSAGE;
		[Size(300)]
		public string MESSAGE
		{
			get { return fMESSAGE; }
			set { SetPropertyValue<string>("MESSAGE", ref fMESSAGE, value); }
		}
        public log(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }
    }
}

namespace PowerExt
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Windows.Forms;
	using DevExpress.Xpo;

	/// <summary>
	/// Defines a user field for modifications with a name, a type kept as text and an optional enum
	/// definition. Its values collection is the parent side of
	/// modification_user_field_values.definition.
	/// </summary>
	public class modification_user_field_definition : XPLiteObject
	{
		int fid;
		[Key(true)]
		public int id
		{
			get { return fid; }
			set { SetPropertyValue<int>("id", ref fid, value); }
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
		user_field_enum_definition fuser_enum;
		/// <summary>
		/// Persistent maps this reference to the column id_enum, so the property name and the
		/// column name differ; criteria on the column use id_enum.
		/// </summary>
		[Persistent("id_enum")]
		[Association(@"modification_user_field_definitionReferencesuser_field_enum_definition")]
		public user_field_enum_definition user_enum
		{
			get { return fuser_enum; }
			set { SetPropertyValue<user_field_enum_definition>("user_enum", ref fuser_enum, value); }
		}
		/// <summary>
		/// This is the collection side of the association and must keep the same name as the
		/// definition reference in modification_user_field_values. GetCollection returns the
		/// related values for this definition.
		/// </summary>
		[Association(@"modification_user_field_valuesReferencesmodification_user_field_definition")]
		public XPCollection<modification_user_field_values> modification_user_field_valuess { get { return GetCollection<modification_user_field_values>("modification_user_field_valuess"); } }
        public modification_user_field_definition() : base(Session.DefaultSession) { }
        public modification_user_field_definition(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }
    }
}

namespace PowerExt
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Windows.Forms;
	using DevExpress.Xpo;

	/// <summary>
	/// Stores one value of a modification user field, tied to its definition and to a modifications
	/// record, with one nullable column per kind of value plus an optional enum reference.
	/// </summary>
	public class modification_user_field_values : XPLiteObject
	{
		int fid;
		[Key(true)]
		public int id
		{
			get { return fid; }
			set { SetPropertyValue<int>("id", ref fid, value); }
		}
		modification_user_field_definition fdefinition;
		/// <summary>
		/// The property is named definition but is stored in the column definition_id.
		/// </summary>
		[Persistent("definition_id")]
		[Association(@"modification_user_field_valuesReferencesmodification_user_field_definition")]
		public modification_user_field_definition definition
		{
			get { return fdefinition; }
			set { SetPropertyValue<modification_user_field_definition>("definition", ref fdefinition, value); }
		}
		string fvalue_text;
		public string value_text
		{
			get { return fvalue_text; }
			set { SetPropertyValue<string>("value_text", ref fvalue_text, value); }
		}
		int? fvalue_int;
		public int? value_int
		{
			get { return fvalue_int; }
			set { SetPropertyValue<int?>("value_int", ref fvalue_int, value); }
		}
		double? fvalue_double;
		public double? value_double
		{
			get { return fvalue_double; }
			set { SetPropertyValue<double?>("value_double", ref fvalue_double, value); }
		}
		DateTime? fvalue_datetime;
		public DateTime? value_datetime
		{
			get { return fvalue_datetime; }
			set { SetPropertyValue<DateTime?>("value_datetime", ref fvalue_datetime, value); }
		}
		string fvalue_enum;
		/// <summary>
		/// Unlike VALUE_ENUM in device_user_field_values, this string has no Size attribute, so XPO
		/// uses its default string column size.
		/// </summary>
		public string value_enum
		{
			get { return fvalue_enum; }
			set { SetPropertyValue<string>("value_enum", ref fvalue_enum, value); }
		}
		user_field_enum_values fvalue_enum_id;
		[Association(@"modification_user_field_valuesReferencesuser_field_enum_values")]
		public user_field_enum_values value_enum_id
		{
			get { return fvalue_enum_id; }
			set { SetPropertyValue<user_field_enum_values>("value_enum_id", ref fvalue_enum_id, value); }
		}
		modifications fmodification;
		/// <summary>
		/// The property is named modification but is stored in the column modification_id; the
		/// association links each value to one modifications record.
		/// </summary>
		[Persistent("modification_id")]
		[Association(@"modification_user_field_valuesReferencesmodifications")]
		public modifications modification
		{
			get { return fmodification; }
			set { SetPropertyValue<modifications>("modification", ref fmodification, value); }
		}
        public modification_user_field_values() : base(Session.DefaultSession) { }
        public modification_user_field_values(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }
    }
}

namespace PowerExt
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Windows.Forms;
	using DevExpress.Xpo;

	/// <summary>
	/// Defines an entity type in a generic structure: new_entities names the type,
	/// new_entities_fields lists its fields, new_entities_rows holds its instances, and
	/// new_entities_values stores one cell per row and field.
	/// </summary>
	public class new_entities : XPLiteObject
	{
		int fid;
		[Key(true)]
		public int id
		{
			get { return fid; }
			set { SetPropertyValue<int>("id", ref fid, value); }
		}
		string fname;
		public string name
		{
			get { return fname; }
			set { SetPropertyValue<string>("name", ref fname, value); }
		}
		int fentity_class;
		public int entity_class
		{
			get { return fentity_class; }
			set { SetPropertyValue<int>("entity_class", ref fentity_class, value); }
		}
		/// <summary>
		/// The fields collection is paired with new_entities_fields.id_entity_type through this
		/// association name.
		/// </summary>
		[Association(@"new_entities_fieldsReferencesnew_entities")]
		public XPCollection<new_entities_fields> new_entities_fieldss { get { return GetCollection<new_entities_fields>("new_entities_fieldss"); } }
		/// <summary>
		/// The rows collection is paired with new_entities_rows.id_entity_type through this
		/// association name.
		/// </summary>
		[Association(@"new_entities_rowsReferencesnew_entities")]
		public XPCollection<new_entities_rows> new_entities_rowss { get { return GetCollection<new_entities_rows>("new_entities_rowss"); } }
        public new_entities() : base(Session.DefaultSession) { }
        public new_entities(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }
    }
}

namespace PowerExt
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Windows.Forms;
	using DevExpress.Xpo;

	/// <summary>
	/// One field of an entity type, with a name and a type given as text. Its values collection
	/// holds the cells for this field across all rows.
	/// </summary>
	public class new_entities_fields : XPLiteObject
	{
		int fid;
		[Key(true)]
		public int id
		{
			get { return fid; }
			set { SetPropertyValue<int>("id", ref fid, value); }
		}
		new_entities fid_entity_type;
		[Association(@"new_entities_fieldsReferencesnew_entities")]
		public new_entities id_entity_type
		{
			get { return fid_entity_type; }
			set { SetPropertyValue<new_entities>("id_entity_type", ref fid_entity_type, value); }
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
		[Association(@"new_entities_valuesReferencesnew_entities_fields")]
		public XPCollection<new_entities_values> new_entities_valuess { get { return GetCollection<new_entities_values>("new_entities_valuess"); } }
        public new_entities_fields() : base(Session.DefaultSession) { }
        public new_entities_fields(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }
    }
}

namespace PowerExt
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Windows.Forms;
	using DevExpress.Xpo;

	/// <summary>
	/// One instance of an entity type, with a name and optional links to a postal address record
	/// and an acc_groups record. Its values collection holds this row's cells.
	/// </summary>
	public class new_entities_rows : XPLiteObject
	{
		int fid;
		[Key(true)]
		public int id
		{
			get { return fid; }
			set { SetPropertyValue<int>("id", ref fid, value); }
		}
		new_entities fid_entity_type;
		[Association(@"new_entities_rowsReferencesnew_entities")]
		public new_entities id_entity_type
		{
			get { return fid_entity_type; }
			set { SetPropertyValue<new_entities>("id_entity_type", ref fid_entity_type, value); }
		}
		string fname;
		public string name
		{
			get { return fname; }
			set { SetPropertyValue<string>("name", ref fname, value); }
		}
		acc_PostAdress fid_postaddress;
		[Association(@"new_entities_rowsReferencesacc_PostAdress")]
		public acc_PostAdress id_postaddress
		{
			get { return fid_postaddress; }
			set { SetPropertyValue<acc_PostAdress>("id_postaddress", ref fid_postaddress, value); }
		}
		acc_groups fid_group;
		[Association(@"new_entities_rowsReferencesacc_groups")]
		public acc_groups id_group
		{
			get { return fid_group; }
			set { SetPropertyValue<acc_groups>("id_group", ref fid_group, value); }
		}
		[Association(@"new_entities_valuesReferencesnew_entities_rows")]
		public XPCollection<new_entities_values> new_entities_valuess { get { return GetCollection<new_entities_values>("new_entities_valuess"); } }
        public new_entities_rows() : base(Session.DefaultSession) { }
        public new_entities_rows(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }
    }
}

namespace PowerExt
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Windows.Forms;
	using DevExpress.Xpo;

	/// <summary>
	/// A single cell that joins a new_entities_rows record to a new_entities_fields record and
	/// carries the value in typed columns.
	/// </summary>
	public class new_entities_values : XPLiteObject
	{
		int fid;
		[Key(true)]
		public int id
		{
			get { return fid; }
			set { SetPropertyValue<int>("id", ref fid, value); }
		}
		new_entities_rows fid_entity_row;
		[Association(@"new_entities_valuesReferencesnew_entities_rows")]
		public new_entities_rows id_entity_row
		{
			get { return fid_entity_row; }
			set { SetPropertyValue<new_entities_rows>("id_entity_row", ref fid_entity_row, value); }
		}
		new_entities_fields fid_entity_field;
		[Association(@"new_entities_valuesReferencesnew_entities_fields")]
		[NoForeignKey]
		public new_entities_fields id_entity_field
		{
			get { return fid_entity_field; }
			set { SetPropertyValue<new_entities_fields>("id_entity_field", ref fid_entity_field, value); }
		}
		string fvalue_text;
		public string value_text
		{
			get { return fvalue_text; }
			set { SetPropertyValue<string>("value_text", ref fvalue_text, value); }
		}
		/// <summary>
		/// Unlike the other value tables, these value columns are not nullable, so an unset value
		/// reads as 0, 0.0 or DateTime.MinValue instead of null.
		/// </summary>
		int fvalue_int;
		public int value_int
		{
			get { return fvalue_int; }
			set { SetPropertyValue<int>("value_int", ref fvalue_int, value); }
		}
		double fvalue_double;
		public double value_double
		{
			get { return fvalue_double; }
			set { SetPropertyValue<double>("value_double", ref fvalue_double, value); }
		}
		DateTime fvalue_datetime;
		public DateTime value_datetime
		{
			get { return fvalue_datetime; }
			set { SetPropertyValue<DateTime>("value_datetime", ref fvalue_datetime, value); }
		}
        public new_entities_values() : base(Session.DefaultSession) { }
        public new_entities_values(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }
    }
}

namespace PowerExt
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Windows.Forms;
	using DevExpress.Xpo;
    using PowerExt.References;

	public partial class okonh : XPLiteObject, IReference
	{
		/// <summary>
		/// The generated key is stored in the column OKONHID. Id exposes the same value as a uint.
		/// </summary>
		int fokonhID;
		[Key(true)]
		[Persistent("OKONHID")]
		public int okonhID
		{
			get { return fokonhID; }
			set { SetPropertyValue<int>("okonhID", ref fokonhID, value); }
		}
		string fCode;
		/// <summary>
		/// Code is limited to a 10-character column named CODE.
		/// </summary>
		[Size(10)]
		[Persistent("CODE")]
		public string Code
		{
			get { return fCode; }
			set { SetPropertyValue<string>("Code", ref fCode, value); }
		}
		string fName;
		[Size(250)]
		[Persistent("NAME")]
		public string Name
		{
			get { return fName; }
			set { SetPropertyValue<string>("Name", ref fName, value); }
		}
		bool fisGroup;
		[Persistent("ISGROUP")]
		public bool isGroup
		{
			get { return fisGroup; }
			set { SetPropertyValue<bool>("isGroup", ref fisGroup, value); }
		}
		int? fGroupID;
		/// <summary>
		/// Holds the okonhID of the parent group record. Parent looks that record up, and Group_ID
		/// and set_GroupId read and write this value as a uint.
		/// </summary>
		[Indexed(Name = @"okonh_IX_okonh")]
		[Persistent("GROUPID")]
		public int? GroupID
		{
			get { return fGroupID; }
			set { SetPropertyValue<int?>("GroupID", ref fGroupID, value); }
		}
        /// <summary>
        /// Lists the customers records that reference this okonh record through the association
        /// named here.
        /// </summary>
        [Association(@"customersReferencesokonh")]
		public XPCollection<customers> customersCollection { get { return GetCollection<customers>("customersCollection"); } }
        public okonh(Session session) : base(session) { }
        public okonh() : base() { }
        public override void AfterConstruction() { base.AfterConstruction(); }
        /// <summary>
        /// Returns the same constant for every instance. NonPersistent keeps this property and the
        /// others marked with it out of the mapped columns.
        /// </summary>
        [NonPersistent]
        public string TableName { get { return "okonh"; } }

        /// <summary>
        /// A new array is built on each get, so a caller may change the returned array without
        /// affecting later calls.
        /// </summary>
        [NonPersistent]
        public string[] FieldNames 
        {
            get 
            {
                return new string[] { "okonhID", "Code", "Name", "isGroup", "Group_ID" };
            }
        }

        /// <summary>
        /// The getter returns "" for a null Name and otherwise the trimmed Name, so "  Farming "
        /// reads as "Farming". The setter trims before storing, and a null value throws
        /// NullReferenceException.
        /// </summary>
        [NonPersistent]
        public string FullName 
        {
            get 
            {
                return this.Name == null ? "" : this.Name.Trim();
            }
            set 
            {
                this.Name = value.Trim();
            }
        }

        /// <summary>
        /// Holds the StorageNetExt whose StorageContext receives SubmitChanges from Save and
        /// Update. It must be set before either of them runs, because neither checks it for null.
        /// </summary>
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
        /// A null GroupID gives 0. A value is cast to uint without a range check, so in the default
        /// unchecked context -1 would come back as 4294967295.
        /// </summary>
        public uint Group_ID()
        {
            return (uint)(GroupID == null ? 0 : GroupID.Value);
        }

        /// <summary>
        /// The uint is cast to int unchecked, so 3000000000 would be stored as -1294967296. Passing
        /// 0 stores 0 rather than null.
        /// </summary>
        public void set_GroupId(uint id)
        {
            GroupID = (int)id;
        }

        /// <summary>
        /// An unsaved object still has okonhID 0, so Id is 0 until the key is generated.
        /// </summary>
        [NonPersistent]
        public uint Id 
        {
            get 
            {
                return (uint)okonhID;
            }
        }

        /// <summary>
        /// Exposes isGroup under the name Is_Group, so reading and writing through either name
        /// changes the same stored value.
        /// </summary>
        [NonPersistent]
        public bool Is_Group 
        {
            get { return isGroup; }
            set { isGroup = value; }
        }

        /// <summary>
        /// Shows FReference modally for this record with an empty caption, owned by the given form.
        /// Only an OK result leads to Save and returns its result; any other result returns false
        /// and leaves unsaved edits in the object.
        /// </summary>
        public bool Edit(Form Owner)
        {
            Form fp = new PowerExt.References.Forms.FReference(this);
            fp.Owner = Owner;
            fp.Text = "";
            fp.ShowDialog();
            if (fp.DialogResult == DialogResult.OK)
            {
                return Id < 0 || this.Save();
            }
            return false;
        }

        public bool IsParent(IReference parent)
        {
            // Walks up this record's group chain one level per call through Parent and compares
            // each group with parent by Id. The walk ends with false at a record without a group.
            IReference up = Parent;
            // Example: record C is in group B, and B is in group A. C.IsParent(A) fetches B, whose
            // Id differs from A's, so it calls B.IsParent(A); that fetches A, the Ids match, and
            // the result is true.
            return parent == null || up == null ? false : up.Id == parent.Id || up.IsParent(parent);
        }

        /// <summary>
        /// Only calls SubmitChanges on the storage context. Unlike Save, it does not call base.Save
        /// first and does not catch exceptions, so a failure reaches the caller.
        /// </summary>
        public void Update()
        {
            _storage.StorageContext.SubmitChanges();
        }

        /// <summary>
        /// Saves through XPO and then submits through the storage context, in that order. If either
        /// step throws, the exception is swallowed and the result is false.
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
                // Reload replaces the in-memory values with the stored ones, so the edits that
                // failed to save are discarded before false is returned.
                this.Reload();
                return false;
            }
            return true;
        }

        public IReference Parent
        {
            get
            {
                // Casts Session to dbPowerExtDataContext, which fails if the object lives in
                // another kind of session. A null GroupID becomes 0, so the query looks for
                // okonhID 0 and yields null when no such record exists; IsParent stops its walk on
                // that null.
                return ((dbPowerExtDataContext)Session).okonh.FirstOrDefault(o => o.okonhID == (GroupID ?? 0));
            }
        }
    }
}

namespace PowerExt
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Windows.Forms;
	using DevExpress.Xpo;

	/// <summary>
	/// Links an adapter_parameters record to a param_types record and an acc_ref_parameter record,
	/// with a free-text comment and a nullable flag whose null is a third state besides true and
	/// false.
	/// </summary>
	public class param_association : XPLiteObject
	{
		int fID;
		[Key(true)]
		public int ID
		{
			get { return fID; }
			set { SetPropertyValue<int>("ID", ref fID, value); }
		}
		adapter_parameters fID_ADAPTER_PARAMETER;
		[Association(@"param_associationReferencesadapter_parameters")]
		public adapter_parameters ID_ADAPTER_PARAMETER
		{
			get { return fID_ADAPTER_PARAMETER; }
			set { SetPropertyValue<adapter_parameters>("ID_ADAPTER_PARAMETER", ref fID_ADAPTER_PARAMETER, value); }
		}
		param_types fID_PARAM_TYPE;
		[Association(@"param_associationReferencesparam_types")]
		public param_types ID_PARAM_TYPE
		{
			get { return fID_PARAM_TYPE; }
			set { SetPropertyValue<param_types>("ID_PARAM_TYPE", ref fID_PARAM_TYPE, value); }
		}
		string fComment;
		public string Comment
		{
			get { return fComment; }
			set { SetPropertyValue<string>("Comment", ref fComment, value); }
		}
		bool? fAssignedInd;
		public bool? AssignedInd
		{
			get { return fAssignedInd; }
			set { SetPropertyValue<bool?>("AssignedInd", ref fAssignedInd, value); }
		}
		acc_ref_parameter fID_REF_PARAMETER;
		[Association(@"param_associationReferencesacc_ref_parameter")]
		public acc_ref_parameter ID_REF_PARAMETER
		{
			get { return fID_REF_PARAMETER; }
			set { SetPropertyValue<acc_ref_parameter>("ID_REF_PARAMETER", ref fID_REF_PARAMETER, value); }
		}
        public param_association() : base(Session.DefaultSession) { }
        public param_association(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }
    }
}
