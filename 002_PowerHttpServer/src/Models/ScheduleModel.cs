using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using PowerExt;

namespace PowerHttpServer.Models
{
    /// <summary>
    /// Schedule summary; devices are given only by id and name.
    /// </summary>
    [DataContract]
    public class ScheduleModel: IdNameModel
    {
        [DataMember]
        public int count_event;
        [DataMember]
        public DateTime date;
        [DataMember]
        public List<IdNameModel> devices;
    }
}
