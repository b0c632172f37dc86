/*
 * Holds a yearly schedule, parsed from semicolon-separated text lines, that maps calendar dates to
 * scene indexes, plus a list of scenes with timed boolean events. The date map can be flattened
 * into a 366-slot day array or split into two half-year bitmasks per scene. Both the map alone and
 * the map together with the scenes can be checksummed.
 */
using Dravonex.Checksums;
using PowerExt;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PowerHttpServer.Models
{
    class Timing
    {
        public Dictionary<DateTime, byte> timing { get; set; }
        public List<Scene> scenes { get; set; }
        internal Timing(byte[] file)
        {
            string fileStr = Encoding.ASCII.GetString(file);
            string[] strings = fileStr.Split('\n');
            Fill(strings);
        }
        internal Timing(string[] file)
        {
            Fill(file);
        }

        internal void Fill(string[] file)
        {
            timing = new Dictionary<DateTime, byte>();
            scenes = new List<Scene>();

            // Strips a trailing carriage return so that CRLF input parses the same as LF input.
            file = file.Select(f => f.TrimEnd('\r')).ToArray();
            foreach (var s in file)
            {
                if (string.IsNullOrEmpty(s))
                    continue;
                // Empty fields are dropped before counting. Two fields mean date;scene-index,
                // three mean scene-index;time;flag with "1" as true, and any other count is
                // ignored.
                var temp = s.Split(';').Where(x => !string.IsNullOrEmpty(x)).ToArray();
                if(temp.Length == 2)
                {
                    try
                    {
                        // 29 February lines are dropped. A repeated date makes Add throw, so only
                        // its first entry is kept; unparsable lines are skipped the same way.
                        if (!temp[0].Trim().StartsWith("29.02")) timing.Add(DateTime.Parse(temp[0]), byte.Parse(temp[1]));
                    }
                    catch { continue; }
                }
                else if (temp.Length == 3)
                {
                    try
                    {
                        byte ind = byte.Parse(temp[0]);
                        // A scene is created by the first line carrying its index; later lines
                        // append events in file order.
                        var scene = scenes.FirstOrDefault(sc => sc.index == ind);
                        if (scene == null)
                        {
                            scene = new Scene(ind);
                            scenes.Add(scene);
                        }
                        TimeSpan scenetime = TimeSpan.Parse(temp[1]);
                        scene.events.Add(new Scene_Event(scenetime, temp[2] == "1"));
                    }
                    catch { continue; }
                }
            }
        }

        /// <summary>
        /// Slots follow leap-year numbering: in other years, dates from 1 March move one slot on,
        /// so slot 59 (29 February) stays 0. For example, 1 March 2023 (day 60) and 1 March 2024
        /// (day 61) both land in slot 60.
        /// </summary>
        public byte[] ConvertToArray()
        {
            byte[] arr = new byte[366];
            foreach (var t in timing)
            {
                int day = t.Key.DayOfYear - 1;
                if (!DateTime.IsLeapYear(t.Key.Year) && t.Key >= new DateTime(t.Key.Year, 3, 1))
                    day++;
                arr[day] = t.Value;
            }
            return arr;
        }

        /// <summary>
        /// Yields two messages per distinct scene index, in ascending order. Each starts with the
        /// index byte, with 0x80 set for the second half-year, followed by a 23-byte, 184-bit mask.
        /// The first half covers 1 January to 2 July (bits 0-183), and the second covers 3 July
        /// onward, shifted down by 184.
        /// </summary>
        public IEnumerable<byte[]> Lora_message(int length)
        {
            var scene_indx = timing.Select(t => t.Value).Distinct().ToList();
            scene_indx.Sort();
            foreach (var id in scene_indx)
            {
                bool sec_halfyear = false;
                do
                {
                    List<byte> msg = new List<byte>() { (byte)(id | (sec_halfyear ? 0x80 : 0)) };
                    byte[] masks = new byte[23];
                    var msk = new System.Collections.BitArray(masks);
                    foreach (var date in timing.Where(t => t.Value == id).Select(t => t.Key))
                    {
                        int day = date.DayOfYear - 1 - (sec_halfyear ? 184 : 0);
                        if (sec_halfyear && date < new DateTime(date.Year, 7, 3)) continue;
                        // In non-leap years, 1 March sets both the 29 February bit and its own
                        // shifted bit.
                        if (date == new DateTime(date.Year, 3, 1) && !DateTime.IsLeapYear(date.Year))
                            msk.Set(day, true);
                        if (date >= new DateTime(date.Year, 3, 1) && !DateTime.IsLeapYear(date.Year))
                            day++;
                        // Stops scanning this scene's dates at the first one from 3 July onward,
                        // in the dictionary's order.
                        if(!sec_halfyear && date >= new DateTime(date.Year, 7, 3)) break;
                        msk.Set(day, true);
                    }
                    masks = msk.ToByteArray();
                    msg.AddRange(masks);
                    yield return msg.ToArray();
                    sec_halfyear = !sec_halfyear;
                } while (sec_halfyear);
            }
        }

        /// <summary>
        /// Uses the same leap-year slot layout as ConvertToArray and checksums it with DallasCRC8.
        /// </summary>
        public byte CalculateMaskCRC()
        {
            byte[] arr = new byte[366];
            foreach (var t in timing)
                if (t.Key >= new DateTime(t.Key.Year, 3, 1) && !DateTime.IsLeapYear(t.Key.Year))
                    arr[t.Key.DayOfYear] = t.Value;
                else
                    arr[t.Key.DayOfYear - 1] = t.Value;
            var resCRC = new DallasCRC8(arr);
            return resCRC.getResult();
        }

        /// <summary>
        /// Starts from the CRC16 of the day array, then XORs in each scene's CRC16, resetting the
        /// calculator before each scene.
        /// </summary>
        public ushort CalculateCRC()
        {
            var resCRC = new ModbusCRC16(ConvertToArray());
            ushort result = resCRC.getResult();
            foreach (var s in scenes)
            {
                resCRC.reset();
                resCRC.putBytes(s.ConvertToArray());
                result = (ushort)(result ^ resCRC.getResult());
            }
            return result;
        }
    }
}
