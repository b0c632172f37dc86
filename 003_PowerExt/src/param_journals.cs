using DevExpress.Xpo;
namespace PowerExt {
	public class param_journals : XPLiteObject {
		int fID_JOURNAL;
		string fJOURNAL_NAME;
		public param_journals() : base(Session.DefaultSession) {}
		public param_journals(Session session) : base(session) {}
		public override void AfterConstruction() {
			base.AfterConstruction();
		}
		[Key(true)]
		public int ID_JOURNAL {
			get { return fID_JOURNAL; }
			set { SetPropertyValue<int>("ID_JOURNAL", ref fID_JOURNAL, value); }
		}
		[Size(-1)]
		public string JOURNAL_NAME {
			get { return fJOURNAL_NAME; }
			set { SetPropertyValue<string>("JOURNAL_NAME", ref fJOURNAL_NAME, value); }
		}
		/// <summary>
		/// Built by GetCollection from the param_types rows linked through the same association
		/// name.
		/// </summary>
		[Association(@"param_typesReferencesparam_journals")]
		public DevExpress.Xpo.XPCollection<param_types> param_typess { get { return GetCollection<param_types>("param_typess"); } }

	}
	
}
