/*
 * Maps one scheduled job row to an XPO persistent object: a name, a numeric job type with its
 * display name, an enable flag, the request text and the timing fields last_execute,
 * periodic_type, exec_time, offset_time and in_time_on. Every setter stores through
 * SetPropertyValue, so the session sees each change and writes it on save.
 */
using System;
using DevExpress.Xpo;

namespace PowerExt {
    public class api_Scheduler : XPLiteObject {
        /// <summary>
        /// Without an argument the object joins Session.DefaultSession, so it belongs to whatever
        /// default session exists at the moment it is constructed.
        /// </summary>
        public api_Scheduler() : base(Session.DefaultSession) { }
        public api_Scheduler(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }

        int fid;
        /// <summary>
        /// Key(true) lets the store generate the key when the object is first saved, so id stays 0
        /// on a new object until then.
        /// </summary>
        [Key(true)]
        public int id
        {
            get { return fid; }
            set { SetPropertyValue<int>("id", ref fid, value); }
        }

        string fname;
        public string name
        {
            get { return fname; }
            set { SetPropertyValue<string>("name", ref fname, value); }
        }

        byte fjob_type;
        public byte job_type
        {
            get { return fjob_type; }
            set { SetPropertyValue<byte>("job_type", ref fjob_type, value); }
        }

        string fjob_type_name;
        public string job_type_name
        {
            get { return fjob_type_name; }
            set { SetPropertyValue<string>("job_type_name", ref fjob_type_name, value); }
        }

        bool fenable;
        public bool enable
        {
            get { return fenable; }
            set { SetPropertyValue<bool>("enable", ref fenable, value); }
        }

        string frequest;
        /// <summary>
        /// Unlimited size lets request hold text longer than the default string column length.
        /// </summary>
        [Size(SizeAttribute.Unlimited)]
        public string request
        {
            get { return frequest; }
            set { SetPropertyValue<string>("request", ref frequest, value); }
        }

        DateTime flast_execute;
        public DateTime last_execute
        {
            get { return flast_execute; }
            set { SetPropertyValue<DateTime>("last_execute", ref flast_execute, value); }
        }

        short fperiodic_type;
        public short periodic_type
        {
            get { return fperiodic_type; }
            set { SetPropertyValue<short>("periodic_type", ref fperiodic_type, value); }
        }

        DateTime fexec_time;
        public DateTime exec_time
        {
            get { return fexec_time; }
            set { SetPropertyValue<DateTime>("exec_time", ref fexec_time, value); }
        }

        DateTime foffset_time;
        public DateTime offset_time
        {
            get { return foffset_time; }
            set { SetPropertyValue<DateTime>("offset_time", ref foffset_time, value); }
        }

        bool fin_time_on;
        public bool in_time_on
        {
            get { return fin_time_on; }
            set { SetPropertyValue<bool>("in_time_on", ref fin_time_on, value); }
        }
    }
}
