/*
 * Links a device, an adapter, an adapter parameter and two customers under a code of at most 20
 * characters and a name of at most 250. On the customers side, ID_CUSTOMER pairs with
 * customers.code_relationss and ID_OWNER with customers.code_owner.
 */
using DevExpress.Xpo;

namespace PowerExt {
	public class code_relations : XPLiteObject {
		/// <summary>
		/// Only the session constructor exists, so every instance is created inside an explicit
		/// session.
		/// </summary>
		public code_relations(Session session) : base(session) { }
		public override void AfterConstruction() {
			base.AfterConstruction();
		}
		int fID;
		[Key(true)]
		public int ID {
			get { return fID; }
			set { SetPropertyValue<int>("ID", ref fID, value); }
		}
		devices fID_DEVICE;
		[Association("code_relationsReferencesdevices"), Aggregated]
		public devices ID_DEVICE {
			get { return fID_DEVICE; }
			set { SetPropertyValue<devices>("ID_DEVICE", ref fID_DEVICE, value); }
		}
		adapters fID_ADAPTER;
		[Association("code_relationsReferencesadapters")]
		public adapters ID_ADAPTER {
			get { return fID_ADAPTER; }
			set { SetPropertyValue<adapters>("ID_ADAPTER", ref fID_ADAPTER, value); }
		}
		adapter_parameters fID_PARAMETER;
		[Association("code_relationsReferencesadapter_parameters")]
		public adapter_parameters ID_PARAMETER {
			get { return fID_PARAMETER; }
			set { SetPropertyValue<adapter_parameters>("ID_PARAMETER", ref fID_PARAMETER, value); }
		}
		customers fID_CUSTOMER;
		[Association("code_relationsReferencescustomers")]
		public customers ID_CUSTOMER {
			get { return fID_CUSTOMER; }
			set { SetPropertyValue<customers>("ID_CUSTOMER", ref fID_CUSTOMER, value); }
		}
		customers fID_OWNER;
		/// <summary>
		/// A second association name is needed because ID_CUSTOMER and ID_OWNER both point at
		/// customers; the suffix 1 keeps the two pairings apart.
		/// </summary>
		[Association("code_relationsReferencescustomers1")]
		public customers ID_OWNER {
			get { return fID_OWNER; }
			set { SetPropertyValue<customers>("ID_OWNER", ref fID_OWNER, value); }
		}
		string fCODE;
		[Size(20)]
		public string CODE {
			get { return fCODE; }
			set { SetPropertyValue<string>("CODE", ref fCODE, value); }
		}
		string fNAME;
		[Size(250)]
		public string NAME {
			get { return fNAME; }
			set { SetPropertyValue<string>("NAME", ref fNAME, value); }
		}
	}

}
