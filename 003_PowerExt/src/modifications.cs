using DevExpress.Xpo;
namespace PowerExt {
	public class modifications : XPLiteObject {
		int fid;
		string fname;
		PowerExt.Devices_Type fdevice_type;
		string fphoto;
		public modifications() : base(Session.DefaultSession) {}
		public modifications(Session session) : base(session) {}
		public override void AfterConstruction() {
			base.AfterConstruction();
		}
		/// <summary>
		/// The key is generated by the database and mapped to the id_model column, so raw SQL must
		/// use that name rather than id.
		/// </summary>
		[Key(true)]
		[Persistent(@"id_model")]
		public int id {
			get { return fid; }
			set { SetPropertyValue<int>("id", ref fid, value); }
		}
		public string name {
			get { return fname; }
			set { SetPropertyValue<string>("name", ref fname, value); }
		}
		/// <summary>
		/// The column is id_device_type; XPO writes the key of the referenced Devices_Type there on
		/// save.
		/// </summary>
		[Persistent(@"id_device_type")]
		[Association(@"modificationsReferencesDevices_Type")]
		public PowerExt.Devices_Type device_type {
			get { return fdevice_type; }
			set { SetPropertyValue<PowerExt.Devices_Type>("device_type", ref fdevice_type, value); }
		}
		/// <summary>
		/// Size(-1) maps the column with unlimited length.
		/// </summary>
		[Size(-1)]
		public string photo {
			get { return fphoto; }
			set { SetPropertyValue<string>("photo", ref fphoto, value); }
		}
		[Association(@"modification_user_field_valuesReferencesmodifications")]
		public DevExpress.Xpo.XPCollection<modification_user_field_values> modification_user_field_valuess { get { return GetCollection<modification_user_field_values>("modification_user_field_valuess"); } }
		[Association(@"acc_RealDeviceReferencesmodifications")]
		public DevExpress.Xpo.XPCollection<acc_RealDevice> acc_RealDevices { get { return GetCollection<acc_RealDevice>("acc_RealDevices"); } }

	}
	
}
