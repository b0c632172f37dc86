/*
 * Persists a measure with a type number, a sequence number, a name of at most 50 characters, a
 * double KOEFF and a single-character IS_MULTIPLIER, and exposes the acc_RealDevice and
 * adapter_parameters rows that reference it. It has only the Session constructor, so each instance
 * must be created in an explicit Session.
 */
using DevExpress.Xpo;
namespace PowerExt {
	public class param_measures : XPLiteObject {
		int fID_MEASURE;
		short fMEASURE_TYPE;
		short fMEASURE_NUM;
		string fMEASURE_NAME;
		double fKOEFF;
		char fIS_MULTIPLIER;
		public param_measures(Session session) : base(session) {}
		public override void AfterConstruction() {
			base.AfterConstruction();
		}
		[Key(true)]
		public int ID_MEASURE {
			get { return fID_MEASURE; }
			set { SetPropertyValue<int>("ID_MEASURE", ref fID_MEASURE, value); }
		}
		/// <summary>
		/// MEASURE_TYPE and MEASURE_NUM are 16-bit, so values outside -32768 to 32767 cannot be
		/// stored through these properties.
		/// </summary>
		public short MEASURE_TYPE {
			get { return fMEASURE_TYPE; }
			set { SetPropertyValue<short>("MEASURE_TYPE", ref fMEASURE_TYPE, value); }
		}
		public short MEASURE_NUM {
			get { return fMEASURE_NUM; }
			set { SetPropertyValue<short>("MEASURE_NUM", ref fMEASURE_NUM, value); }
		}
		[Size(50)]
		public string MEASURE_NAME {
			get { return fMEASURE_NAME; }
			set { SetPropertyValue<string>("MEASURE_NAME", ref fMEASURE_NAME, value); }
		}
		public double KOEFF {
			get { return fKOEFF; }
			set { SetPropertyValue<double>("KOEFF", ref fKOEFF, value); }
		}
		public char IS_MULTIPLIER {
			get { return fIS_MULTIPLIER; }
			set { SetPropertyValue<char>("IS_MULTIPLIER", ref fIS_MULTIPLIER, value); }
		}
		[Association(@"acc_RealDeviceReferencesparam_measures")]
		public DevExpress.Xpo.XPCollection<acc_RealDevice> acc_RealDevices { get { return GetCollection<acc_RealDevice>("acc_RealDevices"); } }
		[Association(@"adapter_parametersReferencesparam_measures")]
		public DevExpress.Xpo.XPCollection<adapter_parameters> adapter_parameterss { get { return GetCollection<adapter_parameters>("adapter_parameterss"); } }

	}
	
}
