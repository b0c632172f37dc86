/*
 * Stores a postal address tree through XPO: each address points to an optional parent, and the
 * same association exposes its children. ParentID reads or sets the parent by key, loading it from
 * the object's own session. ToFullString climbs the parent links to the root to build a
 * comma-separated address. Deleting an address first deletes its children, and each child's own
 * delete removes its children in turn.
 */
using System.Data.SqlClient;
using DevExpress.Xpo;
using Newtonsoft.Json;

namespace PowerExt
{
	public  class acc_PostAdress : XPLiteObject
	{
		int fId_PostAdress;
		/// <summary>
		/// Key(true) lets the database generate the value on save, so a new object keeps its
		/// default until it is saved.
		/// </summary>
		[Key(true)]
		public int Id_PostAdress
		{
			get { return fId_PostAdress; }
			set { SetPropertyValue<int>("Id_PostAdress", ref fId_PostAdress, value); }
		}
		string fName;
		[Size(255)]
		public string Name
		{
			get { return fName; }
			set { SetPropertyValue<string>("Name", ref fName, value); }
		}
		acc_PostAdress fParent_Id;
		/// <summary>
		/// This shares its association name with acc_PostAdressCollection, so XPO pairs the two:
		/// setting a parent puts the object in that parent's child collection.
		/// </summary>
		[Association(@"acc_PostAdressReferencesacc_PostAdress")]
		public acc_PostAdress Parent_Id
		{
			get { return fParent_Id; }
			set { SetPropertyValue<acc_PostAdress>("Parent_Id", ref fParent_Id, value); }
		}
		acc_LevelType fLevelType_Id;
		[Association(@"acc_PostAdressReferencesacc_LevelType")]
		public acc_LevelType LevelType_Id
		{
			get { return fLevelType_Id; }
			set { SetPropertyValue<acc_LevelType>("LevelType_Id", ref fLevelType_Id, value); }
		}
		bool fisPrint;
		public bool isPrint
		{
			get { return fisPrint; }
			set { SetPropertyValue<bool>("isPrint", ref fisPrint, value); }
		}
		string fCode;
		[Size(255)]
		public string Code
		{
			get { return fCode; }
			set { SetPropertyValue<string>("Code", ref fCode, value); }
		}
		double? fLatitude;
		public double? Latitude
		{
			get { return fLatitude; }
			set { SetPropertyValue<double?>("Latitude", ref fLatitude, value); }
		}
		double? fLongitude;
		public double? Longitude
		{
			get { return fLongitude; }
			set { SetPropertyValue<double?>("Longitude", ref fLongitude, value); }
		}
	   [Association("acc_PointReferencesacc_PostAdress")]
		public XPCollection<acc_Point> acc_Points { get { return GetCollection<acc_Point>("acc_Points"); } }
	   [Association("acc_PostAdressReferencesacc_PostAdress")]
		public XPCollection<acc_PostAdress> acc_PostAdressCollection { get { return GetCollection<acc_PostAdress>("acc_PostAdressCollection"); } }
	   [Association("acc_RealDeviceReferencesacc_PostAdress")]
		public XPCollection<acc_RealDevice> acc_RealDevices { get { return GetCollection<acc_RealDevice>("acc_RealDevices"); } }
	   [Association("customersReferencesacc_PostAdress")]
		public XPCollection<customers> customersCollection { get { return GetCollection<customers>("customersCollection"); } }
	   [Association("address_description_valuesReferencesacc_PostAdress")]
		public XPCollection<address_description_values> address_description_valuess { get { return GetCollection<address_description_values>("address_description_valuess"); } }
	   [Association("new_entities_rowsReferencesacc_PostAdress")]
		public XPCollection<new_entities_rows> new_entities_rowss { get { return GetCollection<new_entities_rows>("new_entities_rowss"); } }
	   [NonPersistent]
		public int? ParentID
		{
			// A root address yields null here rather than 0.
			get { return Parent_Id == null ? (int?)null : this.Parent_Id.Id_PostAdress; }
			// The parent is fetched from this object's own session, so the parent and the child
			// stay in one session.
			set { if (value == null) Parent_Id = null; else Parent_Id = this.Session.GetObjectByKey<acc_PostAdress>(value); }
		}

		public string ToFullString()
		{
			// The recursion reaches the root first, so text runs from the top down: root
			// "Alpha"/"r" and child "Beta"/"st" give "Alpha r, Beta st".
			string _string = Parent_Id == null ? "" : Parent_Id.ToFullString() + ", ";

			// With no level type or no abbreviation, the name ends with a trailing space.
			_string += Name + " " + (LevelType_Id == null ? "" : LevelType_Id.Socr ?? "");

			return _string;
		}

		public string FullStringAddress
		{
			get { return ToFullString();}
	   }

		protected override void OnDeleting()
		{
			base.OnDeleting();
			acc_PostAdress acc_postadress= null;
			// This reads index 0 and checks Count again each time, relying on each Delete to
			// remove that child from this collection.
			while(acc_PostAdressCollection.Count > 0)
			{
				 acc_postadress = acc_PostAdressCollection[0];
				 acc_postadress.Delete();
			}
		}

		public acc_PostAdress() : base(DevExpress.Xpo.Session.DefaultSession) { }

		public acc_PostAdress(Session session) : base(session) { }

		public override void AfterConstruction() { base.AfterConstruction(); }
	}
}
