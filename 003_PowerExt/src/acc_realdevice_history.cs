/*
 * Records one event of a real device as an XPO row. Each row points to the device and to the event
 * type, has optional begin and end times, and has a free-text comment. Both references are stored
 * as foreign-key columns named with the Persistent attributes.
 */
using System;
using DevExpress.Xpo;

namespace PowerExt
{
    public class acc_realdevice_history : XPLiteObject
    {
        int fid;
        [Key(true)]
        public int id
        {
            get { return fid; }
            set { SetPropertyValue<int>("id", ref fid, value); }
        }
        /// <summary>
        /// event_type is stored in the event_type_id column.
        /// </summary>
        acc_EventType fevent_type;
        [Persistent(@"event_type_id")]
        [Association(@"acc_realdevice_historyReferencesacc_EventType")]
        public acc_EventType event_type
        {
            get { return fevent_type; }
            set { SetPropertyValue<acc_EventType>("event_type", ref fevent_type, value); }
        }
        /// <summary>
        /// Both times are nullable, so a row can be stored before its begin or end is known.
        /// </summary>
        DateTime? fevent_begin;
        public DateTime? event_begin
        {
            get { return fevent_begin; }
            set { SetPropertyValue<DateTime?>("event_begin", ref fevent_begin, value); }
        }
        DateTime? fevent_end;
        public DateTime? event_end
        {
            get { return fevent_end; }
            set { SetPropertyValue<DateTime?>("event_end", ref fevent_end, value); }
        }
        /// <summary>
        /// device is stored in device_id. Its association name pairs it with a collection on
        /// acc_RealDevice, where XPO lists this row.
        /// </summary>
        acc_RealDevice fdevice;
        [Persistent(@"device_id")]
        [Association(@"acc_realdevice_historyReferencesacc_RealDevice")]
        public acc_RealDevice device
        {
            get { return fdevice; }
            set { SetPropertyValue<acc_RealDevice>("device", ref fdevice, value); }
        }
        string fcomment;
        public string comment
        {
            get { return fcomment; }
            set { SetPropertyValue<string>("comment", ref fcomment, value); }
        }

        /// <summary>
        /// The parameterless constructor binds the object to Session.DefaultSession.
        /// </summary>
        public acc_realdevice_history() : base(Session.DefaultSession) { }
        public acc_realdevice_history(Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }
    }
}
