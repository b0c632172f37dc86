/*
 * Persists a configuration tied to one Devices_Type through the device_type_id column and named by
 * Name. It is the one end of three associations, listing its pt_adapters, the acc_RealDevice rows
 * and the param_dictionary entries that refer to it.
 */
using DevExpress.Xpo;
namespace PowerExt {
	public class pt_config : XPLiteObject {
		int fId;
		PowerExt.Devices_Type fDevice_Type;
		string fName;
		public pt_config() : base(Session.DefaultSession) {}
		public pt_config(Session session) : base(session) {}
		public override void AfterConstruction() {
			base.AfterConstruction();
		}
		[Key(true)]
		public int Id {
			get { return fId; }
			set { SetPropertyValue<int>("Id", ref fId, value); }
		}
		/// <summary>
		/// The column is device_type_id; the association name is what XPO uses to pair this end
		/// with a collection on Devices_Type.
		/// </summary>
		[Persistent(@"device_type_id")]
		[Association(@"pt_configReferencesDevices_Type")]
		public PowerExt.Devices_Type Device_Type {
			get { return fDevice_Type; }
			set { SetPropertyValue<PowerExt.Devices_Type>("Device_Type", ref fDevice_Type, value); }
		}
		public string Name {
			get { return fName; }
			set { SetPropertyValue<string>("Name", ref fName, value); }
		}
		[Association(@"pt_adaptersReferencespt_config")]
		public DevExpress.Xpo.XPCollection<pt_adapters> pt_adapterss { get { return GetCollection<pt_adapters>("pt_adapterss"); } }
		[Association(@"acc_RealDeviceReferencespt_config")]
		public DevExpress.Xpo.XPCollection<acc_RealDevice> acc_RealDevices { get { return GetCollection<acc_RealDevice>("acc_RealDevices"); } }
		[Association(@"param_dictionaryReferencespt_config")]
		public DevExpress.Xpo.XPCollection<param_dictionary> param_dictionarys { get { return GetCollection<param_dictionary>("param_dictionarys"); } }

	}
	
}
