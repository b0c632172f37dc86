/*
 * Persists a report with a name, an unlimited-length REPORT_LAYOUT string, creation and
 * modification times, an integer LAYOUT_TYPE and a PARAMS string of at most 255 characters. Each
 * report may point to an acc_ResursType through ID_RESOURCETYPE, whose association pairs it with a
 * collection on that type.
 */
using DevExpress.Xpo;
namespace PowerExt {
	public class reports : XPLiteObject {
		int fID_REPORT;
		string fREPORT_NAME;
		PowerExt.acc_ResursType fID_RESOURCETYPE;
		string fREPORT_LAYOUT;
		System.DateTime fDATE_CREATED;
		System.DateTime fDATE_MODIFIED;
		int fLAYOUT_TYPE;
		string fPARAMS;
		public reports() : base(Session.DefaultSession) {}
		public reports(Session session) : base(session) {}
		public override void AfterConstruction() {
			base.AfterConstruction();
		}
		[Key(true)]
		public int ID_REPORT {
			get { return fID_REPORT; }
			set { SetPropertyValue<int>("ID_REPORT", ref fID_REPORT, value); }
		}
		public string REPORT_NAME {
			get { return fREPORT_NAME; }
			set { SetPropertyValue<string>("REPORT_NAME", ref fREPORT_NAME, value); }
		}
		/// <summary>
		/// Holds the referenced object; XPO stores its key in the ID_RESOURCETYPE column.
		/// </summary>
		[Association(@"reportsReferencesacc_ResursType")]
		public PowerExt.acc_ResursType ID_RESOURCETYPE {
			get { return fID_RESOURCETYPE; }
			set { SetPropertyValue<PowerExt.acc_ResursType>("ID_RESOURCETYPE", ref fID_RESOURCETYPE, value); }
		}
		[Size(-1)]
		public string REPORT_LAYOUT {
			get { return fREPORT_LAYOUT; }
			set { SetPropertyValue<string>("REPORT_LAYOUT", ref fREPORT_LAYOUT, value); }
		}
		/// <summary>
		/// DATE_CREATED and DATE_MODIFIED are non-nullable, so an unset date stays
		/// DateTime.MinValue, and nothing here updates them on save.
		/// </summary>
		public System.DateTime DATE_CREATED {
			get { return fDATE_CREATED; }
			set { SetPropertyValue<System.DateTime>("DATE_CREATED", ref fDATE_CREATED, value); }
		}
		public System.DateTime DATE_MODIFIED {
			get { return fDATE_MODIFIED; }
			set { SetPropertyValue<System.DateTime>("DATE_MODIFIED", ref fDATE_MODIFIED, value); }
		}
		public int LAYOUT_TYPE {
			get { return fLAYOUT_TYPE; }
			set { SetPropertyValue<int>("LAYOUT_TYPE", ref fLAYOUT_TYPE, value); }
		}
		[Size(255)]
		public string PARAMS {
			get { return fPARAMS; }
			set { SetPropertyValue<string>("PARAMS", ref fPARAMS, value); }
		}
	}
	
}
