/*
 * Persists one address as a street id plus house, building and flat texts, keyed by a generated
 * integer id. The street is held as a bare indexed number, not as an XPO reference, so no street
 * object is loaded with the address.
 */
using DevExpress.Xpo;

namespace PowerExt
{
    public partial class addresses : XPLiteObject
    {
        int fid;
        [Key(true)]
        public int id
        {
            get { return fid; }
            set { SetPropertyValue<int>("id", ref fid, value); }
        }
        int fstreet_id;
        /// <summary>
        /// The index on street_id makes lookups of all addresses on one street cheaper.
        /// </summary>
        [Indexed(Name = "istreet_id_addresses")]
        public int street_id
        {
            get { return fstreet_id; }
            set { SetPropertyValue<int>("street_id", ref fstreet_id, value); }
        }
        string fhome;
        /// <summary>
        /// home and build are limited to 10 characters and flat to 20.
        /// </summary>
        [Size(10)]
        public string home
        {
            get { return fhome; }
            set { SetPropertyValue<string>("home", ref fhome, value); }
        }
        string fbuild;
        [Size(10)]
        public string build
        {
            get { return fbuild; }
            set { SetPropertyValue<string>("build", ref fbuild, value); }
        }
        string fflat;
        [Size(20)]
        public string flat
        {
            get { return fflat; }
            set { SetPropertyValue<string>("flat", ref fflat, value); }
        }

        public addresses() : base(Session.DefaultSession) { }
        public addresses(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }
    }
}
