/*
 * Turns a yearly lighting schedule text, one "date;time;NN%" line per switching event, into device
 * data. Both Schedule constructors run Fill, which parses lines into Event objects and sets
 * events_on_day, and then ConvertToArray, which builds a 31-day-per-month byte image and one
 * Modbus CRC16 per month. PrepareMessages compares those CRCs with ones the caller supplies and
 * yields queue items: an opening command, chunked day data from Lora_message for each month whose
 * CRC differs, and a closing command. Days are matched by month and day on the leap year 1980, so
 * 29 February exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Description;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using DevExpress.Xpo;
using Unity.SelfHostWebApiOwin;
using PowerHttpServer.Models;
using Newtonsoft.Json;
using Dravonex.Checksums;
using System.Text;

namespace PowerHttpServer.Controllers
{
    /// <summary>
    /// One switching event: date, time of day and dimming percent; as a comparer it treats events
    /// with equal dates as equal, ignoring time and dimming.
    /// </summary>
    class Event:IEqualityComparer<Event>
    {
        public byte dimm ;
        public DateTime date { get; set; }
        public TimeSpan time { get; set; }
        public Event(DateTime date, TimeSpan time, byte dimm)
        {
            this.date = date;
            this.time = time;
            this.dimm = dimm;
        }
        public Event()
        { }

        public bool Equals(Event x, Event y)
        {
            return x.date == y.date;
        }

        public int GetHashCode(Event obj)
        {
           return obj.date.GetHashCode();
        }

        /// <summary>
        /// Three-byte wire form: minutes, hours, dimming in tens of percent; 18:30 at 75% gives
        /// {30, 18, 7}.
        /// </summary>
        public byte[] GetBytes()
        {
            return new byte[] { (byte)time.Minutes, (byte)time.Hours, (byte)((dimm)/10) };
        }
    }
    class Schedule
    {
        public List<Event> events { get; set; }
        /// <summary>
        /// CRC16 of each month's unpadded event bytes, with index 0 for January; a month with no
        /// events keeps 0.
        /// </summary>
        public UInt16[] month_crc;
     

        public bool hasError = false;
        public string Error = string.Empty;
        /// <summary>
        /// Number of lines whose date equals the first parsed line's date, because prev_date is set
        /// only once; it stays -1 until a line parses, and it later sizes the opening command and
        /// the chunk length.
        /// </summary>
        public int events_on_day = -1;
        /// <summary>
        /// Decodes the bytes as ASCII and splits on '\n'; Fill strips the '\r' left by CRLF lines.
        /// After a parse error no byte image or CRCs are built.
        /// </summary>
        internal Schedule(byte[] file)
        {
            string fileStr = Encoding.ASCII.GetString(file);
            string[] lines = fileStr.Split('\n');
            Fill(lines);
            if (hasError)
                return;
            ConvertToArray();
        }

        internal Schedule(string[] file)
        {
            Fill(file);
            if (hasError)
                return;
            ConvertToArray();
        }

        internal void Fill(string[] file)
		{
			events = new List<Event>();
			file = file.Select(f => f.TrimEnd('\r')).ToArray();
			int line = 1;
            DateTime prev_date = DateTime.MinValue;
			foreach (var item in file)
			{
				if (String.IsNullOrEmpty(item) && line<file.Length)
				{ hasError = true; Error = $"Строка {line} пустая";return;}
				// Empty fields are dropped before the count check, so "d;t;;50%" still counts as
				// three fields.
				string[] fields = item.Split(';').Where(s=> !String.IsNullOrEmpty(s)).ToArray();
				if (fields.Length<3)
				{ hasError = true; Error = $"Строка {line} меньше 3 полей";return;}
				DateTime currentdate;
				if (!DateTime.TryParse(fields[0],out currentdate))
				{ hasError = true; Error = $"Строка {line} первое поле не дата";return;}
                if (prev_date == DateTime.MinValue)
                {
                    prev_date = currentdate;
                    events_on_day = 0;
                }

                if(prev_date==currentdate)
                    events_on_day++;

                TimeSpan currenttime;
				if (!TimeSpan.TryParse(fields[1],out currenttime))
				{ hasError = true; Error = $"Строка {line} второе поле не время";return;}

				byte? dimm=null;
				// Any field from the third on that contains '%' is read as the dimming value, and
				// the last one wins; it must fit a byte, 0 to 255.
				for(int i=2; i<fields.Length;i++)
				{
					if (!fields[i].Contains("%"))
						continue;
					byte tmp;
					if (!byte.TryParse(fields[i].TrimEnd('%'),out tmp))
					{ hasError = true; Error = $"Строка {line} поле {i} некорректное число диммирование";return;}
					dimm=tmp;
				}
				if (dimm==null)
				{ hasError = true; Error = $"Строка {line} не обнаружено поле диммирование";return;}

				events.Add(new Event(currentdate, currenttime, dimm.Value));
				line++;
			}
			// The total must be a multiple of 366, one block of events for each day of a leap
			// year: 366 lines for one event a day, 732 for two.
			if (events.Count % 366 != 0)
			{ hasError = true; Error = $"Неверное кол-во строк. {events.Count} строк найдено";}
		}
        public byte[] ConvertToArray()
        {
            List<byte> total = new List<byte>();
            Event prev = new Event();
            month_crc = new UInt16[12];
            foreach (var month in events.ToLookup(k => k.date.Month))
            {
                int cur_month = month.Key;
                int cur_day = 0;
                Event cur = null;
                var data = new List<byte>();
                foreach (var day in month.ToLookup(k => k.date.Day))
                {
                    cur_day = day.Key;
                    foreach (var s in day)
                    {
                        cur = s;
                        data.AddRange(new List<byte> { { (byte)s.time.Minutes }, { (byte)(s.time.Hours) }, { (byte)(((s.dimm)) / 10) } });
                    }               
                }
                total.AddRange(data);
                // The CRC covers only the month's real events and is computed before the padding
                // below is appended.
                ModbusCRC16 crc = new ModbusCRC16(data.ToArray());
                month_crc[cur_month - 1] = crc.getResult();
                // Pads the month to 31 days with one 3-byte copy of its last event per missing
                // day; February 1980, with 29 days, gets two copies.
                while (cur_day < 31)
                {
                    total.AddRange(new List<byte>() { (byte)(cur.time.Minutes), (byte)(cur.time.Hours), (byte)((cur.dimm) / 10) });
                    cur_day++;
                }
            }
            byte[] ret = total.ToArray();
            return ret;
        }
        public IEnumerable<Queue.QueueItem> PrepareMessages(string devaddr, UInt16[] crcs)
        {
            List<Queue.QueueItem> ret = new List<Queue.QueueItem>();
            // With fewer than 12 device CRCs the iterator yields nothing; items are produced
            // lazily as the caller enumerates.
            if (crcs.Length < 12)
                yield break;
            var jobj = new JObject
            {
                {"port",2},
                {"time","immediately"},
                {"data",Utils.ToByteString(((IEnumerable<byte>)(new byte[] { 0x07, 0x0A, 0x30, (byte)events_on_day})).ToArray().Data_with_CryptoLora(devaddr), 0) }
            };
            // Opening command 07 0A 30 plus events_on_day, encrypted for devaddr by
            // Data_with_CryptoLora and queued on port 2 with the ixlavia_nema_v2 profile.
            Queue.QueueItem item = new Queue.QueueItem(devaddr, (short)2, LoraProfiles.ixlavia_nema_v2, jobj.ToString(Formatting.None), 0, false, true,false);
            yield return item;
            for (int i = 0; i < crcs.Length; i++)
            {              
                if (crcs[i] != month_crc[i])
                {
                    // A month is resent only when its CRC differs; its range runs from the 1st to
                    // the 1st of the next month, and December ends on 1 January 1981.
                    foreach (var data in Lora_message(new DateTime(1980, i+1, 1), new DateTime(i==11?1981:1980, i==11?1:i + 2, 1),false))
                    {
                        jobj = new JObject
                        {
                            {"port",2},
                            {"time","immediately"},
                            {"data",Utils.ToByteString(data.Data_with_CryptoLora(devaddr), 0) }
                        };
                        item = new Queue.QueueItem(devaddr, (short)2, LoraProfiles.ixlavia_nema_v2, jobj.ToString(Formatting.None), 0, false, true,false);
                        yield return item;
                    }
                   
                }
            }
            // Closing command 07 0A 31 goes out on port 3 after all month data.
            jobj = new JObject
            {
                {"port",3},
                {"time","immediately"},
                {"data",Utils.ToByteString(((IEnumerable<byte>)(new byte[] { 0x07, 0x0A, 0x31})).ToArray().Data_with_CryptoLora(devaddr), 0) }
            };
            item = new Queue.QueueItem(devaddr, (short)3, LoraProfiles.ixlavia_nema_v2, jobj.ToString(Formatting.None), 0, false, true,false);
            yield return item;
        }

        public IEnumerable<byte[]> Lora_message(DateTime? beg = null,DateTime? end=null,bool pack=false)
        {
            // Days per chunk keep the event bytes within 45: with two events a day, 45 / 6 gives 7
            // days, or 42 bytes.
            int days_in_pack = 45 / (events_on_day * 3);
            for (var i = beg == null ? new DateTime(1980, 1, 1) : beg.Value; i < (end == null ? new DateTime(1981, 1, 1) : end); i=i.AddDays(1))
            {
                Event[] ee = events.Where(e => e.date.Day == i.Day && e.date.Month == i.Month).ToArray();
                var req = new List<byte> { 0x07, 0x0A, 0x32 };
                int day_count = pack ? Count_days_pack(i) : days_in_pack;
                // Clamping happens only at the end of 1980, not at end, so a chunk that starts
                // late in a month also carries days of the next month.
                if (i.AddDays(day_count) >= new DateTime(1981, 1, 1)) day_count=(new DateTime(1981,1,1)-i).Days;
                if (!pack)
                { 
                    byte month = (byte)i.Month;
                    // Month goes in the low bits and the day count in bits 5 to 7, so at most 7
                    // days fit; 7 days from 5 March give 0x03 | 0xE0 = 0xE3.
                    month |= (byte)(day_count << 5);
                    req.Add(month);
                    req.Add((byte)(i.Day));
                    for (int day = 0; day < day_count; day++)
                    {
                        DateTime cur = i.AddDays(day);
                        ee = events.Where(e => e.date.Day == cur.Day && e.date.Month == cur.Month).ToArray();
                        req.AddRange(ee.SelectMany(m => m.GetBytes()));
                    }
                }
                byte[] total = req.ToArray();
                yield return total;
                // Together with the loop's own step, this moves to the first day after the chunk.
                i = i.AddDays(day_count-1);
            }
        }
        /// <summary>
        /// Counts how many consecutive days after begin repeat its events' times and dimming,
        /// element by element, and stops at the first mismatch.
        /// </summary>
        int Count_days_pack(DateTime begin)
        {
            Event[] tmp = events.Where(e => e.date.Day == begin.Day && e.date.Month == begin.Month).ToArray();
            bool not_eq = true;
            int count = 0;
            do
            {
                begin = begin.AddDays(1);
                Event[] other = events.Where(e => e.date.Day == begin.Day&& e.date.Month == begin.Month).ToArray();
                for (int i = 0; i < tmp.Count() && not_eq; i++)
                {
                    not_eq = (tmp[i].time == other[i].time) && (tmp[i].dimm == other[i].dimm);
                }
                if (not_eq)
                    count++;
            } while (not_eq);
            return count;
        }
    }
}
