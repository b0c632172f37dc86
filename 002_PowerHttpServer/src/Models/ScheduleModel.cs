/*
 * Flattens a stored schedule into a serializable model with its id, name, event count and date,
 * plus the id and name of every real device in the schedule's group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using DevExpress.Xpo;
using PowerExt;

namespace PowerHttpServer.Models
{
    [DataContract]
    public class ScheduleModel: IdNameModel
    {
        [DataMember]
        public int count_event;
        [DataMember]
        public DateTime date;
        [DataMember]
        public List<IdNameModel> devices;

        /// <summary> Расписание и устройства его группы </summary>
        public ScheduleModel(schedules schedule)
        {
            id = schedule.id;
            name = schedule.name;
            // A missing count becomes 0 and a missing date becomes DateTime.MinValue. Devices are
            // queried in the schedule's own session by matching group, and a schedule without a
            // group gets an empty list.
            count_event = schedule.event_count ?? 0;
            date = schedule.date ?? DateTime.MinValue;
            devices = schedule.group == null ? new List<IdNameModel>() : schedule.Session.QueryInTransaction<acc_RealDevice>()
                .Where(r => r.group == schedule.group).Select(r => new IdNameModel { id = r.Id_RealDevice, name = r.Name }).ToList();
        }
    }
}
