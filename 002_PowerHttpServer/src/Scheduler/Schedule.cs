/*
 * Wraps one api_Scheduler record, exposing its stored bytes, shorts and dates as typed values and
 * persisting changes through the record's session. Next_Execute lives only in memory:
 * RecalcNextExec sets it from the current clock, ExecTime and OffsetTime, and MustExec compares it
 * with now and Last_Execute. Setting Last_Execute triggers the recalculation, so recording a run
 * also schedules the next one.
 */
using System;
using DevExpress.Xpo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PowerExt;

namespace PowerHttpServer.Scheduler
{
    public partial class Schedule
    {
        private api_Scheduler _scheduler;
        public schedule_type ScheduleType
        {
            get { return (schedule_type)_scheduler.job_type; }
            set
            {
                // Stores both the numeric code and the enum name, so the record carries a readable
                // type.
                _scheduler.job_type = (byte)value;
                _scheduler.job_type_name = value.ToString();
            }
        }

        public JobPeriodicType Periodic
        {
            get { return (JobPeriodicType)_scheduler.periodic_type; }
            set
            {
                _scheduler.periodic_type =  (short)value;
            }
        }

        public TimeSpan ExecTime
        {
            get { return _scheduler.exec_time.TimeOfDay; }
            set
            {
                // Only the time of day is used; the date part is whatever day the value was set.
                _scheduler.exec_time = DateTime.Today.Add(value);
            }
        }

        public TimeSpan OffsetTime
        {
            get { return _scheduler.offset_time.TimeOfDay; }
            set
            {
                _scheduler.offset_time = DateTime.Today.Add(value);
            }
        }

        public string Name
        {
            get { return _scheduler.name; }
            set { _scheduler.name = value; }
        }

        public bool Enable
        {
            get { return _scheduler.enable; }
            set { _scheduler.enable = value; }
        }

        public string Request
        {
            get { return _scheduler.request; }
            set { _scheduler.request = value; }
        }

        public DateTime Last_Execute
        {
            get { return _scheduler.last_execute; }
            set
            {
                _scheduler.last_execute = value;
                // Keeps Next_Execute in step with each recorded run.
                RecalcNextExec();
            }
        }

        /// <summary>
        /// Not stored in the record; until RecalcNextExec runs it holds DateTime.MinValue, which
        /// every now compares as past.
        /// </summary>
        public DateTime Next_Execute { get ; set ; }

        public bool In_Timeon
        {
            get { return _scheduler.in_time_on; }
            set { _scheduler.in_time_on = value; }
        }

        public Schedule(api_Scheduler schedule)
        {
            backWork = null;
            _scheduler = schedule;
        }

        public bool MustExec()
        {
            var now = DateTime.Now;
            switch (Periodic)
            {
                case JobPeriodicType.Periodic:
                    // Due once Next_Execute has passed and at least OffsetTime has elapsed since
                    // the last run.
                    return  now >= Next_Execute && now - Last_Execute >= OffsetTime;

                case JobPeriodicType.Dayly:
                    // Due after Next_Execute, but only if the last run fell on an earlier calendar
                    // day.
                    return now >= Next_Execute && now.Date > Last_Execute.Date;
                    
            }
            return false;
        }

        public void RecalcNextExec()
        {
            DateTime now = DateTime.Now;
            TimeSpan timenow = now.TimeOfDay;
            int offtotsec = (int)OffsetTime.TotalSeconds;
            // For Periodic, ExecTime is the interval and tot counts whole intervals since
            // midnight; a zero ExecTime sets tot to 1 so no division by zero occurs.
            int tot = (int)ExecTime.TotalSeconds == 0 ? 1 : (int)timenow.TotalSeconds / (int)ExecTime.TotalSeconds;

            switch (Periodic)
            {
                case JobPeriodicType.Periodic:

                    // Example: interval 900 s, offset 60 s, now 10:07:30 (36450 s) gives tot 40;
                    // 36060 s (10:01:00) is past, so Next_Execute is 41*900+60 = 36960 s,
                    // 10:16:00. With a zero interval both branches give midnight plus the offset.
                    if( now.Date + TimeSpan.FromSeconds((tot*(int)ExecTime.TotalSeconds) +offtotsec) < now)
                        Next_Execute = now.Date + TimeSpan.FromSeconds(((tot+1) * (int)ExecTime.TotalSeconds) + offtotsec);
                    else
                        Next_Execute = now.Date + TimeSpan.FromSeconds((tot * (int)ExecTime.TotalSeconds) + offtotsec);
                    break;
                case JobPeriodicType.Dayly:
                    // Past today's run time the next run moves to the same time tomorrow.
                    if (now.TimeOfDay > ExecTime)
                        Next_Execute = now.Date.AddDays(1).Add(ExecTime);
                    else
                        Next_Execute =now.Date.Add(ExecTime);
                    break;
                    
            }

            if (DravonexPowerHttpServer.Logs)
            {
                // Logs the serialized wrapper with the intermediate numbers used above.
                DravonexPowerHttpServer.AddLog(JsonConvert.SerializeObject(this, Formatting.Indented) +
                                           "\n\t\t" +
                                           $"offset:{offtotsec}, tot:{tot}, exec_sec:{ExecTime.TotalSeconds}");
            }

        }

        public void Save()
        {
            // The cast requires the record's session to be a dbPowerExtDataContext; it throws
            // InvalidCastException otherwise.
            _scheduler.Save();
            ((dbPowerExtDataContext)_scheduler.Session).SubmitChanges();
        }

        public void Remove()
        {
            _scheduler.Delete();
            ((dbPowerExtDataContext)_scheduler.Session).SubmitChanges();
        }

        public void CancelingChanges()
        {
            // Undoing edits means reloading the record's stored values over the in-memory ones.
            Refresh();
        }

        public void Refresh()
        {
            _scheduler.Reload();
        }


    }
}
