/*
 * Persists one dictionary entry that ties a device type name, a CLSID string, an adapter index and
 * a parameter index to a param_types row and a pt_config row. Both references use named
 * associations, and the matching collections on param_types and pt_config list these entries from
 * the other side.
 */
using DevExpress.Xpo;
namespace PowerExt {
	public class param_dictionary : XPLiteObject {
		int fID;
		string fDEVICE_TYPE_NAME;
		string fDEVICE_CLSID;
		int fADAPTER_INDEX;
		int fPARAM_INDEX;
		PowerExt.param_types fID_PARAMTYPE;
		string fPARAM_NAME;
		PowerExt.pt_config fID_PT_CONFIG;
		public param_dictionary() : base(Session.DefaultSession) {}
		public param_dictionary(Session session) : base(session) {}
		public override void AfterConstruction() {
			base.AfterConstruction();
		}
		[Key(true)]
		public int ID {
			get { return fID; }
			set { SetPropertyValue<int>("ID", ref fID, value); }
		}
		/// <summary>
		/// Size(200) caps the column length; PARAM_NAME uses the same limit.
		/// </summary>
		[Size(200)]
		public string DEVICE_TYPE_NAME {
			get { return fDEVICE_TYPE_NAME; }
			set { SetPropertyValue<string>("DEVICE_TYPE_NAME", ref fDEVICE_TYPE_NAME, value); }
		}
		/// <summary>
		/// Limited to 40 characters by Size(40).
		/// </summary>
		[Size(40)]
		public string DEVICE_CLSID {
			get { return fDEVICE_CLSID; }
			set { SetPropertyValue<string>("DEVICE_CLSID", ref fDEVICE_CLSID, value); }
		}
		public int ADAPTER_INDEX {
			get { return fADAPTER_INDEX; }
			set { SetPropertyValue<int>("ADAPTER_INDEX", ref fADAPTER_INDEX, value); }
		}
		public int PARAM_INDEX {
			get { return fPARAM_INDEX; }
			set { SetPropertyValue<int>("PARAM_INDEX", ref fPARAM_INDEX, value); }
		}
		/// <summary>
		/// The association name must match the one on param_types.param_dictionarys, or XPO cannot
		/// pair the two ends.
		/// </summary>
		[Association(@"param_dictionaryReferencesparam_types")]
		public PowerExt.param_types ID_PARAMTYPE {
			get { return fID_PARAMTYPE; }
			set { SetPropertyValue<PowerExt.param_types>("ID_PARAMTYPE", ref fID_PARAMTYPE, value); }
		}
		[Size(200)]
		public string PARAM_NAME {
			get { return fPARAM_NAME; }
			set { SetPropertyValue<string>("PARAM_NAME", ref fPARAM_NAME, value); }
		}
		[Association(@"param_dictionaryReferencespt_config")]
		public PowerExt.pt_config ID_PT_CONFIG {
			get { return fID_PT_CONFIG; }
			set { SetPropertyValue<PowerExt.pt_config>("ID_PT_CONFIG", ref fID_PT_CONFIG, value); }
		}
	}
	
}
