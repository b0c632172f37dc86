/*
 * Maps the version 2 database to XPO classes: user accounts and their permission rows, object
 * types with their parameters, objects, and parameter values recorded against objects. The read
 * and change checks on parameters and objects all call Allowed from the base dbPowerv2Object,
 * passing the user, the Type_Permission kind, the row's key and a selector that picks the read or
 * modify flag from a permissions row. param_data and data_list map the same data_list table under
 * different property names, so a schema change there affects both.
 */
using System;
using DevExpress.Xpo;

namespace SQLDriver2
{
    /// <summary>
    /// Учетная запись (та же таблица user_account, что у PowerExt.user_accounts) с правами v2.
    /// </summary>
    [Persistent("user_account")]
    public class user_accounts : XPLiteObject
    {
        int fid;
        [Key(true)]
        public int id
        {
            get { return fid; }
            set { SetPropertyValue<int>("id", ref fid, value); }
        }
        /// <summary>
        /// Login maps to column login; the other columns take their property names.
        /// </summary>
        string fLogin;
        [Persistent("login")]
        public string Login
        {
            get { return fLogin; }
            set { SetPropertyValue<string>("Login", ref fLogin, value); }
        }
        short faccount_type;
        public short account_type
        {
            get { return faccount_type; }
            set { SetPropertyValue<short>("account_type", ref faccount_type, value); }
        }
        bool? fauthority;
        /// <summary>
        /// Администратор объектов v2.
        /// </summary>
        public bool? authority
        {
            get { return fauthority; }
            set { SetPropertyValue<bool?>("authority", ref fauthority, value); }
        }
        bool? fsend;
        public bool? send
        {
            get { return fsend; }
            set { SetPropertyValue<bool?>("send", ref fsend, value); }
        }
        /// <summary>
        /// Only the session constructor is declared, so accounts exist only within a session.
        /// </summary>
        public user_accounts(Session session) : base(session) { }
    }

    /// <summary>
    /// Право пользователя на объект, тип или параметр (type_permission — Type_Permission, id — его ключ).
    /// </summary>
    public class permissions : XPLiteObject
    {
        long fid_permission;
        [Key(true)]
        public long id_permission
        {
            get { return fid_permission; }
            set { SetPropertyValue<long>("id_permission", ref fid_permission, value); }
        }
        /// <summary>
        /// Stored as user_id without an Association, so user_accounts keeps no list of its
        /// permissions.
        /// </summary>
        user_accounts fUser;
        [Persistent("user_id")]
        public user_accounts User
        {
            get { return fUser; }
            set { SetPropertyValue<user_accounts>("User", ref fUser, value); }
        }
        int ftype_permission;
        public int type_permission
        {
            get { return ftype_permission; }
            set { SetPropertyValue<int>("type_permission", ref ftype_permission, value); }
        }
        long fid;
        public long id
        {
            get { return fid; }
            set { SetPropertyValue<long>("id", ref fid, value); }
        }
        /// <summary>
        /// Three independent flags; CanRead selects read and CanChange selects modify.
        /// </summary>
        bool fcreate;
        public bool create
        {
            get { return fcreate; }
            set { SetPropertyValue<bool>("create", ref fcreate, value); }
        }
        bool fmodify;
        public bool modify
        {
            get { return fmodify; }
            set { SetPropertyValue<bool>("modify", ref fmodify, value); }
        }
        bool fread;
        public bool read
        {
            get { return fread; }
            set { SetPropertyValue<bool>("read", ref fread, value); }
        }
        public permissions(Session session) : base(session) { }
    }

    /// <summary>
    /// An object type: a name plus its parameters, filled from parameters.object_type through the
    /// shared association name.
    /// </summary>
    public class objects_types : dbPowerv2Object
    {
        int fid_type;
        [Key(true)]
        public int id_type
        {
            get { return fid_type; }
            set { SetPropertyValue<int>("id_type", ref fid_type, value); }
        }
        string fname;
        public string name
        {
            get { return fname; }
            set { SetPropertyValue<string>("name", ref fname, value); }
        }
        [Association("parametersReferencesobjects_types")]
        public XPCollection<parameters> parameters { get { return GetCollection<parameters>("parameters"); } }
        public objects_types(Session session) : base(session) { }
        public objects_types(bool exists) : base(exists) { }
    }

    /// <summary>
    /// Параметр типа объектов: name/type — те же значения, что name_param/type_param.
    /// </summary>
    public class parameters : dbPowerv2Object
    {
        long fid_parameter;
        [Key(true)]
        public long id_parameter
        {
            get { return fid_parameter; }
            set { SetPropertyValue<long>("id_parameter", ref fid_parameter, value); }
        }
        /// <summary>
        /// Pairs with objects_types.parameters, so setting it adds the parameter to that type's
        /// collection within the session.
        /// </summary>
        objects_types fobject_type;
        [Association("parametersReferencesobjects_types")]
        public objects_types object_type
        {
            get { return fobject_type; }
            set { SetPropertyValue<objects_types>("object_type", ref fobject_type, value); }
        }
        string fname_param;
        public string name_param
        {
            get { return fname_param; }
            set { SetPropertyValue<string>("name_param", ref fname_param, value); }
        }
        string ftype_param;
        public string type_param
        {
            get { return ftype_param; }
            set { SetPropertyValue<string>("type_param", ref ftype_param, value); }
        }
        string funit;
        public string unit
        {
            get { return funit; }
            set { SetPropertyValue<string>("unit", ref funit, value); }
        }
        /// <summary>
        /// The aliases write through the name_param and type_param setters, so change tracking
        /// records the persistent property and nothing extra is stored.
        /// </summary>
        [NonPersistent]
        public string name { get { return name_param; } set { name_param = value; } }
        [NonPersistent]
        public string type { get { return type_param; } set { type_param = value; } }
        /// <summary>
        /// Asks Allowed about a permission of kind parameters for this id_parameter, using the read
        /// flag.
        /// </summary>
        public bool CanRead(user_accounts user)
        {
            return Allowed(user, Type_Permission.parameters, id_parameter, p => p.read);
        }
        public parameters(Session session) : base(session) { }
        public parameters(bool exists) : base(exists) { }
    }

    public class objects : dbPowerv2Object
    {
        long fid_object;
        [Key(true)]
        public long id_object
        {
            get { return fid_object; }
            set { SetPropertyValue<long>("id_object", ref fid_object, value); }
        }
        /// <summary>
        /// Nullable, so null, false and true are three states; a filter on deleted == false skips
        /// rows where it is null.
        /// </summary>
        bool? fdeleted;
        public bool? deleted
        {
            get { return fdeleted; }
            set { SetPropertyValue<bool?>("deleted", ref fdeleted, value); }
        }
        string fname;
        public string name
        {
            get { return fname; }
            set { SetPropertyValue<string>("name", ref fname, value); }
        }
        string flabel;
        public string label
        {
            get { return flabel; }
            set { SetPropertyValue<string>("label", ref flabel, value); }
        }
        string fdiler;
        public string diler
        {
            get { return fdiler; }
            set { SetPropertyValue<string>("diler", ref fdiler, value); }
        }
        string foperat;
        public string operat
        {
            get { return foperat; }
            set { SetPropertyValue<string>("operat", ref foperat, value); }
        }
        /// <summary>
        /// A plain integer, not a reference to user_accounts.
        /// </summary>
        int fid_create_user;
        public int id_create_user
        {
            get { return fid_create_user; }
            set { SetPropertyValue<int>("id_create_user", ref fid_create_user, value); }
        }
        /// <summary>
        /// Non-nullable doubles, so a missing coordinate reads as 0.
        /// </summary>
        double fpos_x;
        public double pos_x
        {
            get { return fpos_x; }
            set { SetPropertyValue<double>("pos_x", ref fpos_x, value); }
        }
        double fpos_y;
        public double pos_y
        {
            get { return fpos_y; }
            set { SetPropertyValue<double>("pos_y", ref fpos_y, value); }
        }
        double fpos_z;
        public double pos_z
        {
            get { return fpos_z; }
            set { SetPropertyValue<double>("pos_z", ref fpos_z, value); }
        }
        /// <summary>
        /// No Association here, unlike parameters.object_type, so objects_types keeps no collection
        /// of its objects.
        /// </summary>
        objects_types fobject_type;
        public objects_types object_type
        {
            get { return fobject_type; }
            set { SetPropertyValue<objects_types>("object_type", ref fobject_type, value); }
        }
        [Association("data_listReferencesobjects")]
        public XPCollection<data_list> data_list { get { return GetCollection<data_list>("data_list"); } }
        /// <summary>
        /// CanRead uses the read flag and CanChange the modify flag, both for permissions of kind
        /// objects keyed by id_object.
        /// </summary>
        public bool CanRead(user_accounts user)
        {
            return Allowed(user, Type_Permission.objects, id_object, p => p.read);
        }
        public bool CanChange(user_accounts user)
        {
            return Allowed(user, Type_Permission.objects, id_object, p => p.modify);
        }
        public objects(Session session) : base(session) { }
        public objects(bool exists) : base(exists) { }
    }

    /// <summary>
    /// Значение параметра объекта на момент list_date.
    /// </summary>
    public class data_list : dbPowerv2Object
    {
        long fid;
        [Key(true)]
        public long id
        {
            get { return fid; }
            set { SetPropertyValue<long>("id", ref fid, value); }
        }
        /// <summary>
        /// Unlimited size maps the value to a large-text column; values of every parameter type are
        /// kept as text.
        /// </summary>
        string fdata;
        [Size(SizeAttribute.Unlimited)]
        public string data
        {
            get { return fdata; }
            set { SetPropertyValue<string>("data", ref fdata, value); }
        }
        objects fobject_id;
        [Association("data_listReferencesobjects")]
        public objects object_id
        {
            get { return fobject_id; }
            set { SetPropertyValue<objects>("object_id", ref fobject_id, value); }
        }
        /// <summary>
        /// Reference without an Association, stored in column parameter.
        /// </summary>
        parameters fparameter;
        public parameters parameter
        {
            get { return fparameter; }
            set { SetPropertyValue<parameters>("parameter", ref fparameter, value); }
        }
        DateTime fchandle_time;
        public DateTime chandle_time
        {
            get { return fchandle_time; }
            set { SetPropertyValue<DateTime>("chandle_time", ref fchandle_time, value); }
        }
        DateTime flist_date;
        public DateTime list_date
        {
            get { return flist_date; }
            set { SetPropertyValue<DateTime>("list_date", ref flist_date, value); }
        }
        public data_list(Session session) : base(session) { }
        public data_list(bool exists) : base(exists) { }
    }

    /// <summary>
    /// Чтение значений параметров: строки той же таблицы data_list (Value = data, datetime = list_date).
    /// </summary>
    [Persistent("data_list")]
    public class param_data : XPLiteObject
    {
        long fid;
        [Key(true)]
        public long id
        {
            get { return fid; }
            set { SetPropertyValue<long>("id", ref fid, value); }
        }
        /// <summary>
        /// Mapped by Persistent to the same columns as data_list.object_id and parameter; neither
        /// has an Association, so objects.data_list never includes param_data instances.
        /// </summary>
        objects fObject;
        [Persistent("object_id")]
        public objects Object
        {
            get { return fObject; }
            set { SetPropertyValue<objects>("Object", ref fObject, value); }
        }
        parameters fParameter;
        [Persistent("parameter")]
        public parameters Parameter
        {
            get { return fParameter; }
            set { SetPropertyValue<parameters>("Parameter", ref fParameter, value); }
        }
        /// <summary>
        /// LINQ filters use the property name datetime, which XPO maps to column list_date.
        /// </summary>
        DateTime fdatetime;
        [Persistent("list_date")]
        public DateTime datetime
        {
            get { return fdatetime; }
            set { SetPropertyValue<DateTime>("datetime", ref fdatetime, value); }
        }
        string fValue;
        [Size(SizeAttribute.Unlimited)]
        [Persistent("data")]
        public string Value
        {
            get { return fValue; }
            set { SetPropertyValue<string>("Value", ref fValue, value); }
        }
        /// <summary>
        /// Only the session constructor is declared, so rows are read and created within a session.
        /// </summary>
        public param_data(Session session) : base(session) { }
    }
}
