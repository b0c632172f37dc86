/*
 * Persists a schedule with a name, a binary file and optional crc, event_count, date and zipped
 * values, linked to an acc_groups row through the group_id column. The int, date and bool fields
 * are nullable, so null means no value was stored.
 */
using DevExpress.Xpo;
namespace PowerExt {
	public class schedules : XPLiteObject {
		int fid;
		string fname;
		PowerExt.acc_groups fgroup;
		byte[] ffile;
		int? fcrc;
		int? fevent_count;
		System.DateTime? fdate;
		bool? fzipped;
		public schedules() : base(Session.DefaultSession) {}
		public schedules(Session session) : base(session) {}
		public override void AfterConstruction() {
			base.AfterConstruction();
		}
		[Key(true)]
		public int id {
			get { return fid; }
			set { SetPropertyValue<int>("id", ref fid, value); }
		}
		public string name {
			get { return fname; }
			set { SetPropertyValue<string>("name", ref fname, value); }
		}
		[Persistent(@"group_id")]
		[Association(@"schedulesReferencesacc_groups")]
		public PowerExt.acc_groups group {
			get { return fgroup; }
			set { SetPropertyValue<PowerExt.acc_groups>("group", ref fgroup, value); }
		}
		/// <summary>
		/// MemberDesignTimeVisibility(true) shows this byte array member in design-time tools.
		/// </summary>
		[MemberDesignTimeVisibility(true)]
		public byte[] file {
			get { return ffile; }
			set { SetPropertyValue<byte[]>("file", ref ffile, value); }
		}
		public int? crc {
			get { return fcrc; }
			set { SetPropertyValue<int?>("crc", ref fcrc, value); }
		}
		public int? event_count {
			get { return fevent_count; }
			set { SetPropertyValue<int?>("event_count", ref fevent_count, value); }
		}
		public System.DateTime? date {
			get { return fdate; }
			set { SetPropertyValue<System.DateTime?>("date", ref fdate, value); }
		}
		public bool? zipped {
			get { return fzipped; }
			set { SetPropertyValue<bool?>("zipped", ref fzipped, value); }
		}
	}
	
}
