/*
 * Maps the metering tables to DevExpress XPO persistent classes. A real meter (acc_RealDevice)
 * links to its type, address, producer, model, measure, config and multicast groups. An accounting
 * point holds resources, and each resource holds installed devices whose extra parameters are kept
 * as XML text. Address levels, event types, multicast groups, user bindings and device history
 * fill out the model. Each class keeps values in backing fields and writes them through
 * SetPropertyValue, so the owning Session sees each change before it commits. Association
 * attributes join a reference on one class to a collection on another by a shared name, which must
 * be spelled identically on both ends for XPO to pair them.
 */
using System;
using System.Xml.Linq;
using DevExpress.Xpo;

namespace PowerExt
{
	/// <summary>
	/// Прибор учета (table acc_realdevice). Column names follow the raw SQL of the device
	/// controller: id_real_device, code, id_post_address, id_device_type.
	/// </summary>
	public class acc_RealDevice : XPLiteObject
	{
		int fId_RealDevice;
		[Key(true)]
		[Persistent(@"id_real_device")]
		public int Id_RealDevice
		{
			get { return fId_RealDevice; }
			set { SetPropertyValue<int>("Id_RealDevice", ref fId_RealDevice, value); }
		}
		/// <summary>
		/// Read-only alias of Id_RealDevice, marked NonPersistent so no second column is mapped; it
		/// cannot be used to set the key.
		/// </summary>
		[NonPersistent]
		public int Id { get { return Id_RealDevice; } }
		/// <summary>
		/// A plain nullable integer column rather than an object reference, so XPO neither loads
		/// the parent device nor checks that it exists; null means no parent.
		/// </summary>
		int? fId_Parent;
		[Persistent(@"id_parent")]
		public int? Id_Parent
		{
			get { return fId_Parent; }
			set { SetPropertyValue<int?>("Id_Parent", ref fId_Parent, value); }
		}
		/// <summary>
		/// Size sets the column length XPO uses when it builds the schema: 255 here, 50 for
		/// SERIAL_NUM and code.
		/// </summary>
		string fName;
		[Size(255)]
		public string Name
		{
			get { return fName; }
			set { SetPropertyValue<string>("Name", ref fName, value); }
		}
		string fSERIAL_NUM;
		[Size(50)]
		public string SERIAL_NUM
		{
			get { return fSERIAL_NUM; }
			set { SetPropertyValue<string>("SERIAL_NUM", ref fSERIAL_NUM, value); }
		}
		string fcode;
		[Size(50)]
		public string code
		{
			get { return fcode; }
			set { SetPropertyValue<string>("code", ref fcode, value); }
		}
		DateTime? fPRODUCT_DATE;
		public DateTime? PRODUCT_DATE
		{
			get { return fPRODUCT_DATE; }
			set { SetPropertyValue<DateTime?>("PRODUCT_DATE", ref fPRODUCT_DATE, value); }
		}
		/// <summary>
		/// Both CHECK_DATE and CHECK_PERIOD are nullable, so any code combining them must handle
		/// either one missing.
		/// </summary>
		DateTime? fCHECK_DATE;
		public DateTime? CHECK_DATE
		{
			get { return fCHECK_DATE; }
			set { SetPropertyValue<DateTime?>("CHECK_DATE", ref fCHECK_DATE, value); }
		}
		/// <summary>
		/// Межповерочный интервал в месяцах.
		/// </summary>
		int? fCHECK_PERIOD;
		public int? CHECK_PERIOD
		{
			get { return fCHECK_PERIOD; }
			set { SetPropertyValue<int?>("CHECK_PERIOD", ref fCHECK_PERIOD, value); }
		}
		/// <summary>
		/// Stores the key of a Devices_Type in column id_device_type; the association name pairs it
		/// with a collection on Devices_Type, so assigning here also updates that collection within
		/// the session.
		/// </summary>
		Devices_Type fDeviceType;
		[Persistent(@"id_device_type")]
		[Association(@"acc_RealDeviceReferencesDevices_Type")]
		public Devices_Type DeviceType
		{
			get { return fDeviceType; }
			set { SetPropertyValue<Devices_Type>("DeviceType", ref fDeviceType, value); }
		}
		acc_PostAdress fPost_Address;
		[Persistent(@"id_post_address")]
		[Association(@"acc_RealDeviceReferencesacc_PostAdress")]
		public acc_PostAdress Post_Address
		{
			get { return fPost_Address; }
			set { SetPropertyValue<acc_PostAdress>("Post_Address", ref fPost_Address, value); }
		}
		/// <summary>
		/// The producer is a customers row in id_producer; it has its own association name,
		/// separate from acc_Point's customer link, so the two back collections on customers stay
		/// apart.
		/// </summary>
		customers fPRODUCER;
		[Persistent(@"id_producer")]
		[Association(@"acc_RealDeviceReferencescustomers")]
		public customers PRODUCER
		{
			get { return fPRODUCER; }
			set { SetPropertyValue<customers>("PRODUCER", ref fPRODUCER, value); }
		}
		devices fdevice;
		[Persistent(@"id_device")]
		[Association(@"acc_RealDeviceReferencesdevices")]
		public devices device
		{
			get { return fdevice; }
			set { SetPropertyValue<devices>("device", ref fdevice, value); }
		}
		modifications fmodification;
		[Persistent(@"id_model")]
		[Association(@"acc_RealDeviceReferencesmodifications")]
		public modifications modification
		{
			get { return fmodification; }
			set { SetPropertyValue<modifications>("modification", ref fmodification, value); }
		}
		param_measures fmeasure;
		[Persistent(@"id_measure")]
		[Association(@"acc_RealDeviceReferencesparam_measures")]
		public param_measures measure
		{
			get { return fmeasure; }
			set { SetPropertyValue<param_measures>("measure", ref fmeasure, value); }
		}
		pt_config fconfig;
		[Persistent(@"id_config")]
		[Association(@"acc_RealDeviceReferencespt_config")]
		public pt_config config
		{
			get { return fconfig; }
			set { SetPropertyValue<pt_config>("config", ref fconfig, value); }
		}
		/// <summary>
		/// Unlike the references above, group and old_group carry no Association, so acc_groups
		/// keeps no collection of devices and XPO stores only the keys in id_group and
		/// id_old_group.
		/// </summary>
		acc_groups fgroup;
		/// <summary>
		/// Группа рассылки (multicast), в которой устройство сейчас; old_group — прежняя, пока
		/// устройство не подтвердило новое расписание.
		/// </summary>
		[Persistent(@"id_group")]
		public acc_groups group
		{
			get { return fgroup; }
			set { SetPropertyValue<acc_groups>("group", ref fgroup, value); }
		}
		acc_groups fold_group;
		[Persistent(@"id_old_group")]
		public acc_groups old_group
		{
			get { return fold_group; }
			set { SetPropertyValue<acc_groups>("old_group", ref fold_group, value); }
		}
		/// <summary>
		/// Many-side collections for associations whose references live on acc_ref_adapters,
		/// acc_realdevice_history and device_user_field_values; the string given to GetCollection
		/// must equal the property's own name.
		/// </summary>
		[Association(@"acc_ref_adaptersReferencesacc_RealDevice")]
		public XPCollection<acc_ref_adapters> acc_ref_adapterss { get { return GetCollection<acc_ref_adapters>("acc_ref_adapterss"); } }
		[Association(@"acc_realdevice_historyReferencesacc_RealDevice")]
		public XPCollection<acc_realdevice_history> acc_realdevice_historys { get { return GetCollection<acc_realdevice_history>("acc_realdevice_historys"); } }
		[Association(@"device_user_field_valuesReferencesacc_RealDevice")]
		public XPCollection<device_user_field_values> device_user_field_valuess { get { return GetCollection<device_user_field_values>("device_user_field_valuess"); } }
		/// <summary>
		/// Binds to Session.DefaultSession; an object created this way is not part of a
		/// dbPowerExtDataContext and is not written by that context's commit, so code inside a
		/// context uses the session constructor.
		/// </summary>
		public acc_RealDevice() : base(Session.DefaultSession) { }
		public acc_RealDevice(Session session) : base(session) { }
		/// <summary>
		/// Adds nothing to the base; XPO calls AfterConstruction only for objects created in code,
		/// not for rows loaded from the database.
		/// </summary>
		public override void AfterConstruction() { base.AfterConstruction(); }
	}

	/// <summary>
	/// Точка учета: адрес и абонент; на ней ресурсы (acc_AP_Resurs).
	/// </summary>
	public class acc_Point : XPLiteObject
	{
		/// <summary>
		/// With no Persistent attribute the column takes the property name, here Id_acc_point, as
		/// do the reference columns Id_cusromer and Id_Adress below.
		/// </summary>
		int fId_acc_point;
		[Key(true)]
		public int Id_acc_point
		{
			get { return fId_acc_point; }
			set { SetPropertyValue<int>("Id_acc_point", ref fId_acc_point, value); }
		}
		string fName;
		[Size(255)]
		public string Name
		{
			get { return fName; }
			set { SetPropertyValue<string>("Name", ref fName, value); }
		}
		/// <summary>
		/// Holds the customers object itself; XPO stores its key in the column.
		/// </summary>
		customers fId_cusromer;
		[Association(@"acc_PointReferencescustomers")]
		public customers Id_cusromer
		{
			get { return fId_cusromer; }
			set { SetPropertyValue<customers>("Id_cusromer", ref fId_cusromer, value); }
		}
		acc_PostAdress fId_Adress;
		[Association(@"acc_PointReferencesacc_PostAdress")]
		public acc_PostAdress Id_Adress
		{
			get { return fId_Adress; }
			set { SetPropertyValue<acc_PostAdress>("Id_Adress", ref fId_Adress, value); }
		}
		/// <summary>
		/// Filled from acc_AP_Resurs.Id_acc_Point, which carries the same association name, so
		/// setting that reference on a resource adds it here.
		/// </summary>
		[Association(@"acc_AP_ResursReferencesacc_Point")]
		public XPCollection<acc_AP_Resurs> acc_AP_Resurss { get { return GetCollection<acc_AP_Resurs>("acc_AP_Resurss"); } }
		public acc_Point() : base(Session.DefaultSession) { }
		public acc_Point(Session session) : base(session) { }
		public override void AfterConstruction() { base.AfterConstruction(); }
	}

	/// <summary>
	/// Ресурс (вид учета) на точке учета, по договору; на нем приборы (acc_Devices).
	/// </summary>
	public class acc_AP_Resurs : XPLiteObject
	{
		int fId_AP_Resurs;
		[Key(true)]
		public int Id_AP_Resurs
		{
			get { return fId_AP_Resurs; }
			set { SetPropertyValue<int>("Id_AP_Resurs", ref fId_AP_Resurs, value); }
		}
		/// <summary>
		/// The resource type, point and contract below are each stored as the key of the referenced
		/// row.
		/// </summary>
		acc_ResursType fId_ResursType;
		[Association(@"acc_AP_ResursReferencesacc_ResursType")]
		public acc_ResursType Id_ResursType
		{
			get { return fId_ResursType; }
			set { SetPropertyValue<acc_ResursType>("Id_ResursType", ref fId_ResursType, value); }
		}
		acc_Point fId_acc_Point;
		[Association(@"acc_AP_ResursReferencesacc_Point")]
		public acc_Point Id_acc_Point
		{
			get { return fId_acc_Point; }
			set { SetPropertyValue<acc_Point>("Id_acc_Point", ref fId_acc_Point, value); }
		}
		contracts fcontract;
		[Association(@"acc_AP_ResursReferencescontracts")]
		public contracts contract
		{
			get { return fcontract; }
			set { SetPropertyValue<contracts>("contract", ref fcontract, value); }
		}
		/// <summary>
		/// Pairs with acc_Devices.resurs through the shared association name; us_resource_params
		/// pairs with a reference on us_resource_param.
		/// </summary>
		[Association(@"acc_DevicesReferencesacc_AP_Resurs")]
		public XPCollection<acc_Devices> acc_Devicess { get { return GetCollection<acc_Devices>("acc_Devicess"); } }
		[Association(@"us_resource_paramReferencesacc_AP_Resurs")]
		public XPCollection<us_resource_param> us_resource_params { get { return GetCollection<us_resource_param>("us_resource_params"); } }
		public acc_AP_Resurs() : base(Session.DefaultSession) { }
		public acc_AP_Resurs(Session session) : base(session) { }
		public override void AfterConstruction() { base.AfterConstruction(); }
	}

	/// <summary>
	/// Прибор, установленный на ресурсе; ADDIN_PARAMS — дополнительные параметры (XML).
	/// </summary>
	public class acc_Devices : XPLiteObject
	{
		int fId_acc_devices;
		[Key(true)]
		public int Id_acc_devices
		{
			get { return fId_acc_devices; }
			set { SetPropertyValue<int>("Id_acc_devices", ref fId_acc_devices, value); }
		}
		acc_AP_Resurs fresurs;
		[Association(@"acc_DevicesReferencesacc_AP_Resurs")]
		public acc_AP_Resurs resurs
		{
			get { return fresurs; }
			set { SetPropertyValue<acc_AP_Resurs>("resurs", ref fresurs, value); }
		}
		/// <summary>
		/// No Association, so acc_RealDevice keeps no list of the resources it is installed on; the
		/// column is named real_device after the property.
		/// </summary>
		acc_RealDevice freal_device;
		public acc_RealDevice real_device
		{
			get { return freal_device; }
			set { SetPropertyValue<acc_RealDevice>("real_device", ref freal_device, value); }
		}
		/// <summary>
		/// Raw XML text in column ADDIN_PARAMS; Size Unlimited maps it to a large-text column, and
		/// this string is all that is stored.
		/// </summary>
		string fAddin_Params;
		[Size(SizeAttribute.Unlimited)]
		[Persistent("ADDIN_PARAMS")]
		public string Addin_Params
		{
			get { return fAddin_Params; }
			set { SetPropertyValue<string>("Addin_Params", ref fAddin_Params, value); }
		}
		/// <summary>
		/// Not stored: each get converts Addin_Params anew through XMLConverter, and each set
		/// converts the element back and writes it through Addin_Params so change tracking sees it.
		/// Editing the returned element alone leaves Addin_Params unchanged; assign it back. If the
		/// converter returns a type other than XElement or string, the as cast gives null.
		/// </summary>
		[NonPersistent]
		public XElement ADDIN_PARAMS
		{
			get { return new XMLConverter().ConvertFromStorageType(Addin_Params) as XElement; }
			set { Addin_Params = new XMLConverter().ConvertToStorageType(value) as string; }
		}
		public acc_Devices() : base(Session.DefaultSession) { }
		public acc_Devices(Session session) : base(session) { }
		public override void AfterConstruction() { base.AfterConstruction(); }
	}

	/// <summary>
	/// Параметр прибора учета: связь acc_Devices с параметром адаптера (acc_ref_parameter).
	/// </summary>
	public class acc_Devices_Parameters : XPLiteObject
	{
		int fid;
		[Key(true)]
		public int id
		{
			get { return fid; }
			set { SetPropertyValue<int>("id", ref fid, value); }
		}
		/// <summary>
		/// Reference to the device without an Association, stored in column acc_devices.
		/// </summary>
		acc_Devices facc_devices;
		public acc_Devices acc_devices
		{
			get { return facc_devices; }
			set { SetPropertyValue<acc_Devices>("acc_devices", ref facc_devices, value); }
		}
		acc_ref_parameter facc_ref_parameter;
		[Association(@"acc_Devices_ParametersReferencesacc_ref_parameter")]
		public acc_ref_parameter acc_ref_parameter
		{
			get { return facc_ref_parameter; }
			set { SetPropertyValue<acc_ref_parameter>("acc_ref_parameter", ref facc_ref_parameter, value); }
		}
		/// <summary>
		/// Only a session constructor is declared, so instances must be created inside a session;
		/// device_binding and acc_Deices_History follow the same rule.
		/// </summary>
		public acc_Devices_Parameters(Session session) : base(session) { }
		public override void AfterConstruction() { base.AfterConstruction(); }
	}

	/// <summary>
	/// Уровень адреса (регион, город, улица, ТП ...); LevelType — вышестоящий уровень.
	/// </summary>
	public class acc_LevelType : XPLiteObject
	{
		int fId_LevelType;
		[Key(true)]
		public int Id_LevelType
		{
			get { return fId_LevelType; }
			set { SetPropertyValue<int>("Id_LevelType", ref fId_LevelType, value); }
		}
		string fName;
		[Size(255)]
		public string Name
		{
			get { return fName; }
			set { SetPropertyValue<string>("Name", ref fName, value); }
		}
		string fSocr;
		[Size(50)]
		public string Socr
		{
			get { return fSocr; }
			set { SetPropertyValue<string>("Socr", ref fSocr, value); }
		}
		/// <summary>
		/// Self-reference to the level above, stored in parent_id without an Association, so a
		/// level has no collection of its children; null means no level above.
		/// </summary>
		acc_LevelType fLevelType;
		[Persistent(@"parent_id")]
		public acc_LevelType LevelType
		{
			get { return fLevelType; }
			set { SetPropertyValue<acc_LevelType>("LevelType", ref fLevelType, value); }
		}
		/// <summary>
		/// Back collections for references on acc_PostAdress and address_description_definition
		/// that use these association names.
		/// </summary>
		[Association(@"acc_PostAdressReferencesacc_LevelType")]
		public XPCollection<acc_PostAdress> acc_PostAdresss { get { return GetCollection<acc_PostAdress>("acc_PostAdresss"); } }
		[Association(@"address_description_definitionReferencesacc_LevelType")]
		public XPCollection<address_description_definition> address_description_definitions { get { return GetCollection<address_description_definition>("address_description_definitions"); } }
		public acc_LevelType() : base(Session.DefaultSession) { }
		public acc_LevelType(Session session) : base(session) { }
		public override void AfterConstruction() { base.AfterConstruction(); }
	}

	/// <summary>
	/// Тип события в истории прибора учета.
	/// </summary>
	public class acc_EventType : XPLiteObject
	{
		int fEvent_Id;
		[Key(true)]
		public int Event_Id
		{
			get { return fEvent_Id; }
			set { SetPropertyValue<int>("Event_Id", ref fEvent_Id, value); }
		}
		string fName;
		[Size(255)]
		public string Name
		{
			get { return fName; }
			set { SetPropertyValue<string>("Name", ref fName, value); }
		}
		/// <summary>
		/// Pairs with a reference on acc_realdevice_history that carries this association name.
		/// </summary>
		[Association(@"acc_realdevice_historyReferencesacc_EventType")]
		public XPCollection<acc_realdevice_history> acc_realdevice_historys { get { return GetCollection<acc_realdevice_history>("acc_realdevice_historys"); } }
		public acc_EventType() : base(Session.DefaultSession) { }
		public acc_EventType(Session session) : base(session) { }
		public override void AfterConstruction() { base.AfterConstruction(); }
	}

	/// <summary>
	/// Группа рассылки LoRa (multicast): адрес и ключи сессии, расписания группы.
	/// </summary>
	public class acc_groups : XPLiteObject
	{
		int fid;
		[Key(true)]
		public int id
		{
			get { return fid; }
			set { SetPropertyValue<int>("id", ref fid, value); }
		}
		string fName;
		[Size(255)]
		public string Name
		{
			get { return fName; }
			set { SetPropertyValue<string>("Name", ref fName, value); }
		}
		/// <summary>
		/// The address and both session keys are kept as strings of at most 20 and 50 characters;
		/// nothing here checks their format.
		/// </summary>
		string fdevaddr;
		[Size(20)]
		public string devaddr
		{
			get { return fdevaddr; }
			set { SetPropertyValue<string>("devaddr", ref fdevaddr, value); }
		}
		string fnwskey;
		[Size(50)]
		public string nwskey
		{
			get { return fnwskey; }
			set { SetPropertyValue<string>("nwskey", ref fnwskey, value); }
		}
		string fappskey;
		[Size(50)]
		public string appskey
		{
			get { return fappskey; }
			set { SetPropertyValue<string>("appskey", ref fappskey, value); }
		}
		/// <summary>
		/// Back collections for references on schedules and new_entities_rows named by these
		/// associations.
		/// </summary>
		[Association(@"schedulesReferencesacc_groups")]
		public XPCollection<schedules> schedulesCollection { get { return GetCollection<schedules>("schedulesCollection"); } }
		[Association(@"new_entities_rowsReferencesacc_groups")]
		public XPCollection<new_entities_rows> new_entities_rowss { get { return GetCollection<new_entities_rows>("new_entities_rowss"); } }
		public acc_groups() : base(Session.DefaultSession) { }
		public acc_groups(Session session) : base(session) { }
		public override void AfterConstruction() { base.AfterConstruction(); }
	}

	/// <summary>
	/// Привязка прибора учета к пользователю (ключ — Guid, задается при создании).
	/// </summary>
	public class device_binding : XPLiteObject
	{
		Guid fID;
		/// <summary>
		/// Plain Key without true, so XPO does not generate the Guid; it must be assigned before
		/// commit, and two bindings with the same Guid collide on the key.
		/// </summary>
		[Key]
		public Guid ID
		{
			get { return fID; }
			set { SetPropertyValue<Guid>("ID", ref fID, value); }
		}
		/// <summary>
		/// A plain integer column, not a reference, so XPO does not check that such a user exists.
		/// </summary>
		int fID_DEVICE_USER;
		public int ID_DEVICE_USER
		{
			get { return fID_DEVICE_USER; }
			set { SetPropertyValue<int>("ID_DEVICE_USER", ref fID_DEVICE_USER, value); }
		}
		acc_RealDevice fID_REALDEVICE;
		public acc_RealDevice ID_REALDEVICE
		{
			get { return fID_REALDEVICE; }
			set { SetPropertyValue<acc_RealDevice>("ID_REALDEVICE", ref fID_REALDEVICE, value); }
		}
		public device_binding(Session session) : base(session) { }
		public override void AfterConstruction() { base.AfterConstruction(); }
	}

	/// <summary>
	/// История приборов учета (acc_Devices); в схему входит через список ConnectionHelper.
	/// </summary>
	public class acc_Deices_History : XPLiteObject
	{
		int fid;
		[Key(true)]
		public int id
		{
			get { return fid; }
			set { SetPropertyValue<int>("id", ref fid, value); }
		}
		public acc_Deices_History(Session session) : base(session) { }
		public override void AfterConstruction() { base.AfterConstruction(); }
	}
}
