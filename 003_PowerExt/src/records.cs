/*
 * Persists a record with a time, a status and an index, linked to an adapters row and owning data
 * rows. ID_ADAPTER offers the linked adapter as a plain number and sets the link from one.
 */
using DevExpress.Xpo;
namespace PowerExt
{
	public class records : XPLiteObject
	{
		int fID_RECORD;
		public records(Session session) : base(session) { }
		public override void AfterConstruction()
		{
			base.AfterConstruction();
		}
		/// <summary>
		/// NonPersistent keeps XPO from mapping this as a second ID_ADAPTER column, since the
		/// adapters reference already uses that column name.
		/// </summary>
		[NonPersistent]
		public uint ID_ADAPTER
		{
			// No linked adapter reads as 0; the setter looks the adapter up by key in this
			// Session, and GetObjectByKey returns null when no row has that key, which clears the
			// link.
			get { return (uint)(adapters == null ? 0 : adapters.ID_ADAPTER); }
			set { this.adapters = this.Session.GetObjectByKey<adapters>(value); }
		}

		[Key(true)]
		public int ID_RECORD
		{
			get { return fID_RECORD; }
			set { SetPropertyValue<int>("ID_RECORD", ref fID_RECORD, value); }
		}
		adapters fadapters;
		[Persistent("ID_ADAPTER")]
		[Association(@"recordsReferencesadapters")]
		public adapters adapters
		{
			get { return fadapters; }
			set { SetPropertyValue<adapters>("adapters", ref fadapters, value); }
		}
		System.DateTime fRECORD_TIME;
		public System.DateTime RECORD_TIME
		{
			get { return fRECORD_TIME; }
			set { SetPropertyValue<System.DateTime>("RECORD_TIME", ref fRECORD_TIME, value); }
		}
		int fSTATUS;
		public int STATUS
		{
			get { return fSTATUS; }
			set { SetPropertyValue<int>("STATUS", ref fSTATUS, value); }
		}
		int fRECORD_INDEX;
		public int RECORD_INDEX
		{
			get { return fRECORD_INDEX; }
			set { SetPropertyValue<int>("RECORD_INDEX", ref fRECORD_INDEX, value); }
		}
		[Association(@"dataReferencesrecords")]
		public XPCollection<data> data { get { return GetCollection<data>("data"); } }
	}

}
