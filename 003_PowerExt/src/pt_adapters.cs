/*
 * Persists an adapter that belongs to a pt_config and owns pt_parameters rows, with a short
 * Logical_Id and a name. The adapter type is stored as a nullable int in the adapter_type column,
 * and AdapterType converts it to and from EAdapterType.
 */
using System;
using DevExpress.Xpo;
namespace PowerExt {
	public class pt_adapters : XPLiteObject {
		int fId;
		short fLogical_Id;
		PowerExt.pt_config fConfig;
		int? fadapter_type_int;
		string fName;
		public pt_adapters() : base(Session.DefaultSession) {}
		public pt_adapters(Session session) : base(session) {}
		public override void AfterConstruction() {
			base.AfterConstruction();
		}
        public EAdapterType? AdapterType
        {
            get
            {
                // A stored null, or an integer at or above the number of EAdapterType values,
                // yields null; for example, with three enum values a stored 3 gives null and a
                // stored 2 gives 2 cast to the enum.
                if (!(adapter_type_int is int )) return null;
                var at = adapter_type_int.Value;
                if (at >= Enum.GetValues(typeof(EAdapterType)).Length) return null;

                return (EAdapterType)at;
            }
            set
            {
                // Clearing AdapterType writes null to the column; any enum value is written as its
                // integer.
                if (!(value is EAdapterType)) adapter_type_int = null;
                else adapter_type_int = (int)value;
            }
        }

		[Key(true)]
		public int Id {
			get { return fId; }
			set { SetPropertyValue<int>("Id", ref fId, value); }
		}
		public short Logical_Id {
			get { return fLogical_Id; }
			set { SetPropertyValue<short>("Logical_Id", ref fLogical_Id, value); }
		}
		[Persistent(@"config_id")]
		[Association(@"pt_adaptersReferencespt_config")]
		public PowerExt.pt_config Config {
			get { return fConfig; }
			set { SetPropertyValue<PowerExt.pt_config>("Config", ref fConfig, value); }
		}
		[Persistent(@"adapter_type")]
		public int? adapter_type_int {
			get { return fadapter_type_int; }
			set { SetPropertyValue<int?>("adapter_type_int", ref fadapter_type_int, value); }
		}
		public string Name {
			get { return fName; }
			set { SetPropertyValue<string>("Name", ref fName, value); }
		}
		[Association(@"pt_parametersReferencespt_adapters")]
		public DevExpress.Xpo.XPCollection<pt_parameters> pt_parameters { get { return GetCollection<pt_parameters>("pt_parameters"); } }

	}
	
}
