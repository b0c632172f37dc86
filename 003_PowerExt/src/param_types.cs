/*
 * Persists a parameter type with a name of up to 255 characters, an integer CODE, a Main_Param
 * flag and a reference to the param_journals row it belongs to. Three associations expose the
 * param_association, param_dictionary and acc_ref_parameter rows that point at a type, while
 * ID_JOURNAL is the many-to-one end of the journal association.
 */
using DevExpress.Xpo;
namespace PowerExt {
	public class param_types : XPLiteObject {
		int fID;
		string fTYPE_NAME;
		int fCODE;
		PowerExt.param_journals fID_JOURNAL;
		bool fMain_Param;
		public param_types() : base(Session.DefaultSession) {}
		public param_types(Session session) : base(session) {}
		public override void AfterConstruction() {
			base.AfterConstruction();
		}
		[Key(true)]
		public int ID {
			get { return fID; }
			set { SetPropertyValue<int>("ID", ref fID, value); }
		}
		[Size(255)]
		public string TYPE_NAME {
			get { return fTYPE_NAME; }
			set { SetPropertyValue<string>("TYPE_NAME", ref fTYPE_NAME, value); }
		}
		public int CODE {
			get { return fCODE; }
			set { SetPropertyValue<int>("CODE", ref fCODE, value); }
		}
		/// <summary>
		/// Holds the journal object, not a raw key; XPO writes that object's key to the ID_JOURNAL
		/// column on save.
		/// </summary>
		[Association(@"param_typesReferencesparam_journals")]
		public PowerExt.param_journals ID_JOURNAL {
			get { return fID_JOURNAL; }
			set { SetPropertyValue<PowerExt.param_journals>("ID_JOURNAL", ref fID_JOURNAL, value); }
		}
		/// <summary>
		/// The column is spelled Main_param; the attribute keeps the property name and the column
		/// name apart.
		/// </summary>
		[Persistent("Main_param")]
		public bool Main_Param {
			get { return fMain_Param; }
			set { SetPropertyValue<bool>("Main_Param", ref fMain_Param, value); }
		}
		[Association(@"param_associationReferencesparam_types")]
		public DevExpress.Xpo.XPCollection<param_association> param_associations { get { return GetCollection<param_association>("param_associations"); } }
		[Association(@"param_dictionaryReferencesparam_types")]
		public DevExpress.Xpo.XPCollection<param_dictionary> param_dictionarys { get { return GetCollection<param_dictionary>("param_dictionarys"); } }
		[Association(@"acc_ref_parameterReferencesparam_types")]
		public DevExpress.Xpo.XPCollection<acc_ref_parameter> acc_ref_parameters { get { return GetCollection<acc_ref_parameter>("acc_ref_parameters"); } }

	}
	
}
