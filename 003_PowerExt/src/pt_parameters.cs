/*
 * Persists a parameter of a pt_adapters row, with a name, an integer Logical_id and an
 * acc_ResursType stored in the type_id column.
 */
using DevExpress.Xpo;
namespace PowerExt {
	public class pt_parameters : XPLiteObject {
		int fId;
		PowerExt.pt_adapters fadapter_id;
		string fName;
		int fLogical_id;
		PowerExt.acc_ResursType fParamType;
		public pt_parameters() : base(Session.DefaultSession) {}
		public pt_parameters(Session session) : base(session) {}
		public override void AfterConstruction() {
			base.AfterConstruction();
		}
		[Key(true)]
		public int Id {
			get { return fId; }
			set { SetPropertyValue<int>("Id", ref fId, value); }
		}
		/// <summary>
		/// Stored in pt_adapter_id; this is the many side of the association whose collection is
		/// pt_adapters.pt_parameters.
		/// </summary>
		[Persistent(@"pt_adapter_id")]
		[Association(@"pt_parametersReferencespt_adapters")]
		public PowerExt.pt_adapters adapter_id {
			get { return fadapter_id; }
			set { SetPropertyValue<PowerExt.pt_adapters>("adapter_id", ref fadapter_id, value); }
		}
		public string Name {
			get { return fName; }
			set { SetPropertyValue<string>("Name", ref fName, value); }
		}
		public int Logical_id {
			get { return fLogical_id; }
			set { SetPropertyValue<int>("Logical_id", ref fLogical_id, value); }
		}
		/// <summary>
		/// Unlike adapter_id, ParamType carries no Association, so acc_ResursType gets no
		/// collection of these parameters through it.
		/// </summary>
		[Persistent(@"type_id")]
		public PowerExt.acc_ResursType ParamType {
			get { return fParamType; }
			set { SetPropertyValue<PowerExt.acc_ResursType>("ParamType", ref fParamType, value); }
		}
	}
	
}
