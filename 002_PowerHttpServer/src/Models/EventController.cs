/*
 * Turns device history records into serializable events grouped per device. GroupedEvents reuses
 * IdNameModel for the device id and name, then builds one Event per record in the grouping's
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using PowerExt;
using System.Net.Http.Formatting;
using Newtonsoft.Json.Linq;
using Dravonex;

namespace PowerHttpServer.Models
{
    [System.Runtime.Serialization.DataContractAttribute]
    public class GroupedEvents: IdNameModel
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public List<Event> events { get; set; }

        /// <summary>
        /// id and name come only from real, not from the grouping's own key.
        /// </summary>
        public GroupedEvents(acc_RealDevice real, IGrouping<acc_RealDevice, acc_realdevice_history> gr)
        {
            id = real.Id_RealDevice;
            name = real.Name;
            events = gr.Select(g => new Event(g)).ToList();
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class Event
    {
        /// <summary>
        /// These are public fields rather than properties, and each is written under its own name.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public string name;
        [System.Runtime.Serialization.DataMemberAttribute]
        public DateTime begin_date;
        [System.Runtime.Serialization.DataMemberAttribute]
        public DateTime? end_date;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string comment;


        public Event(acc_realdevice_history ev)
        {
            name = ev.event_type.Name;
            // event_begin must be set, because .Value on a null one throws
            // InvalidOperationException. event_type must not be null either. An event not ended
            // yet has no end_date.
            begin_date = ev.event_begin.Value;
            end_date = ev.event_end;
            comment = ev.comment;
        }
    }
}
