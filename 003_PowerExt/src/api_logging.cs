/*
 * Maps one logged exchange row: the send time, device address and port, profile, command code,
 * data text of at most 255 characters, signal strength and an input flag. Each setter goes through
 * SetPropertyValue so the session tracks the change.
 */
using System;
using DevExpress.Xpo;

namespace PowerExt
{
    public class api_logging : XPLiteObject
    {
        public api_logging() : base(Session.DefaultSession) { }
        public api_logging(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }

        int fid;
        /// <summary>
        /// Store-generated key; it is 0 on a new object until the session saves it.
        /// </summary>
        [Key(true)]
        public int id
        {
            get { return fid; }
            set { SetPropertyValue<int>("id", ref fid, value); }
        }

        DateTime fdate_send;
        public DateTime date_send
        {
            get { return fdate_send; }
            set { SetPropertyValue<DateTime>("date_send", ref fdate_send, value); }
        }

        string fdevaddr;
        public string devaddr
        {
            get { return fdevaddr; }
            set { SetPropertyValue<string>("devaddr", ref fdevaddr, value); }
        }

        short fport;
        public short port
        {
            get { return fport; }
            set { SetPropertyValue<short>("port", ref fport, value); }
        }

        string fprofile;
        public string profile
        {
            get { return fprofile; }
            set { SetPropertyValue<string>("profile", ref fprofile, value); }
        }

        short fcommand;
        public short command
        {
            get { return fcommand; }
            set { SetPropertyValue<short>("command", ref fcommand, value); }
        }

        string fdata;
        [Size(255)]
        public string data
        {
            get { return fdata; }
            set { SetPropertyValue<string>("data", ref fdata, value); }
        }

        float fRssi;
        /// <summary>
        /// The property is named Rssi but the column is rssi; criteria and SetPropertyValue use the
        /// property name, and the mapping only affects the SQL side.
        /// </summary>
        [Persistent("rssi")]
        public float Rssi 
        {
            get { return fRssi; }
            set { SetPropertyValue<float>("Rssi", ref fRssi, value); }
        }

        bool finput;
        public bool input
        {
            get { return finput; }
            set { SetPropertyValue<bool>("input", ref finput, value); }
        }

    }
}
