/*
 * Defines small data types for device data. Register reads a number from a byte buffer at an
 * offset, using its size, sign, BCD and byte-order flags. schedule_ixlavia parses
 * semicolon-separated lines into entries keyed by date and time, then answers per-day questions
 * about the first off time and the next on time. Device holds a node's keys and position and picks
 * a LoraProfiles value from the first two payload bytes and the port. Multicast holds a group's
 * address, keys and profiles, and DataContract marks which members are serialized.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;

namespace PowerHttpServer
{ 
    public class Register
    {
        /// <summary>
        /// By default a register is unsigned, binary, big-endian and has an empty modbus address.
        /// </summary>
        public Register(short id, sbyte logicid, byte size, double koeff, string modbus = "", bool sign = false, bool bcd = false, bool bigending = true)
        {
            this.id = id;
            this.logic_id = logicid;
            this.size = size;
            this.koeff = koeff;
            this.sign = sign;
            this.bcd = bcd;
            this.bigending = bigending;
            this.modbus_address = modbus;
        }

        public short id;
        public byte size;
        public double koeff;
        public sbyte logic_id;
        public bool sign;
        public bool bcd;
        public bool bigending;
        public string modbus_address;

        public bool GetValue(byte[] data, int index, out double retVal)
        {
            bool retBool = true;
            retVal = 0;
            // Returns false with retVal 0 when fewer than size bytes remain from index. For
            // example, size 4 at index 6 needs at least 10 bytes.
            if(data.Length < index + size)
                return false;

            if (bcd)
            {
                // BCD reads the bytes as hex digits and parses them as decimal. For example, 0x12
                // 0x34 becomes "1234", which is 1234. A nibble above 9 makes Int32.Parse throw
                // FormatException.
                if (bigending)
                    retVal = Int32.Parse(BitConverter.ToString(data, index, size).Replace("-", ""));
                else
                {
                    // Little-endian BCD reverses a copy first, so 0x34 0x12 also gives 1234, and
                    // the caller's buffer is not changed.
                    byte[] tmp = new byte[size];
                    Array.Copy(data, index, tmp, 0, size);
                    tmp = tmp.Reverse<byte>().ToArray();
                    retVal = Int32.Parse(BitConverter.ToString(tmp).Replace("-", ""));
                }
                return retBool;
            }
            
            // For sizes other than 1, 2 or 4, retVal stays 0 but the method still returns true.
            switch (size)
            {
                case 1:
                    // A single byte is always read unsigned, so 0xFF gives 255 whatever sign says.
                    retVal = data[index];
                    break;
                case 2:
                    if (bigending)
                        retVal = Utils.ToShortFromBigending(data, index, sign);
                    else
                    {
                        // BitConverter uses the machine's byte order, which is why it is used only
                        // on the non-big-endian path.
                        if (sign)
                            retVal = BitConverter.ToInt16(data, index);
                        else
                            retVal = BitConverter.ToUInt16(data, index);
                    }
                    break;
                case 4:
                    if (bigending)
                        retVal = Utils.ToIntFromBigending(data, index, sign);
                    else
                    {
                        if (sign)
                            retVal = BitConverter.ToInt32(data, index);
                        else
                            retVal = BitConverter.ToUInt32(data, index);
                    }
                    break;
            }

            return retBool;
        }
    }

    public class schedule_ixlavia
    {
        private Dictionary<DateTime, string[]> schedule = new Dictionary<DateTime, string[]>();

        /// <summary>
        /// Each line is date;time;state;field;percent. The date and time combine into the key. A
        /// missing fifth field stores "0", and a trailing '%' is trimmed, so "50%" is stored as
        /// "50". A repeated date and time overwrites the earlier line, and a line with fewer than
        /// four fields throws.
        /// </summary>
        public schedule_ixlavia(string[] csv)
        {
            foreach (string s in csv)
            {
                string[] t = s.Split(new char[]{';'});
                schedule[DateTime.Parse(t[0]).Add(TimeSpan.Parse(t[1]))] = new string [] {t[2], t[3], t.Length < 5 ? "0" : t[4].Trim(new char[]{'%'})};
            }
        }

        public Dictionary<TimeSpan, string[]> this [DateTime today]
        {
            get
            {
                // Matches only day and month, ignoring the year, and keys the result by time of
                // day. Two years' entries at the same time of the same day make ToDictionary throw
                // ArgumentException.
                return schedule.Where(s => s.Key.Day == today.Day && s.Key.Month == today.Month).ToDictionary(s => s.Key.TimeOfDay, s => s.Value);
            }
        }

        public TimeSpan? Off(DateTime today)
        {
            KeyValuePair<TimeSpan, string[]>? res = null;
            foreach (KeyValuePair<TimeSpan, string[]> d in this[today])
            {
                // The first entry of the day with state "0" counts as the off time.
                if (d.Value[0] == "0")
                {
                    res = d;
                    break;
                }
            }
            return res.HasValue ? res.Value.Key : (TimeSpan?)null;
        }

        public TimeSpan? On(DateTime today)
        {
            TimeSpan? off = Off(today);

            // With no off entry the result is midnight (zero). Otherwise it is the first later
            // entry with state "1", or null when none follows.
            return off.HasValue ? (from d in this[today].SkipWhile(d => d.Key <= off.Value) where d.Value[0] == "1" select (TimeSpan?)d.Key).FirstOrDefault() : new TimeSpan(0, 0, 0);
        }

        private List<KeyValuePair<TimeSpan, int>> BrightsBeforOff(DateTime today)
        {
            // Takes the day's leading entries with a positive percent and stops at the first entry
            // with a zero percent.
            return (from s in this[today] select new KeyValuePair<TimeSpan, int>(s.Key, Int32.Parse(s.Value[2]))).TakeWhile(s => s.Value > 0).ToList();
        }

        private List<KeyValuePair<TimeSpan, int>> BrightsAfterOff(DateTime today)
        {
            // Skips the leading positive entries, then the zero entries after them, and keeps
            // everything from the next positive one on.
            return (from s in this[today] select new KeyValuePair<TimeSpan, int>(s.Key, Int32.Parse(s.Value[2]))).SkipWhile(s => s.Value > 0).SkipWhile(s => s.Value == 0).ToList();
        }
    }

    public class Device
    {
        public string DevAddr { get; set; }
        public LoraProfiles Profile { get; set; }
        public string ServerProfile { get; set; }
        public string DevEUI { get; set; }
        public string NwksKey { get; set; }
        public string AppsKey { get; set; }
        public string AppKey { get; set; }
        public float Latitude { get; set; }
        public float Longitude { get; set; }
        public DateTime LastRecv { get; set; }

        public void SetProfile(byte[] data, byte port = 255)
        {
            // With fewer than two bytes, Profile is left unchanged.
            if (data.Length < 2)
                return;

            // The top bit of the first byte is cleared, so 0x85 0x09 is matched as 5, 9.
            byte [] cmd = new byte [] { (byte)(data[0] & 0x7F), data[1]};

            // Ports 13 and 75 decide the profile whatever the payload holds. The default port 255
            // matches no port-specific branch.
            if (port == 13)
                Profile = LoraProfiles.ixlavia_cml;
            else if (port == 75)
                Profile = LoraProfiles.ixlavia_nema_v2;

            else if (cmd[0] == 5 && cmd[1] == 9)
            {
                // For example, 5, 9 on port 15 gives uart_comm_neva, while any other port gives
                // ixlavia_cml.
                if(port == 15)
                    Profile = LoraProfiles.uart_comm_neva;
                else
                    Profile = LoraProfiles.ixlavia_cml;
            }
            else if (cmd[0] == 7 && cmd[1] == 8)
            {
                Profile = LoraProfiles.ixlavia_nema;
            }
            else if ((cmd[0] == 7 && cmd[1] == 10) || (cmd[0] == 13 && cmd[1] == 10))
            {
                Profile = LoraProfiles.ixlavia_nema_v2;
            }
            else if((cmd[0] == 5 || cmd[0] == 9) && cmd[1] == 6)
            {
                Profile = LoraProfiles.uart_comm_ee1;
            }
            else if (cmd[0] == 5 && cmd[1] == 7)
            {
                Profile = LoraProfiles.uart_comm_ttr;
            }
            else if ((cmd[0] == 1 || cmd[0] == 3 || cmd[0] == 5 || cmd[0] == 6) && cmd[1] == 3)
            {
                Profile = LoraProfiles.uart_comm_elf;
            }
            else if ((cmd[0] == 1 || cmd[0] == 2 || cmd[0] == 5 || cmd[0] == 6 || cmd[0] == 10) && (cmd[1] == 1 || cmd[1] == 2))
            {
                // Branch order matters: 1, 1 on port 162 is caught here as pulse_counter and never
                // reaches the lartech_counter test.
                if (cmd[0] == 10 && cmd[1] == 1)
                    Profile = LoraProfiles.pulse_lr_as;
                else
                    Profile = LoraProfiles.pulse_counter;
            }
            else if (cmd[0] == 8 && cmd[1] == 12)
            {
                Profile = LoraProfiles.mfca;
            }
            else if (cmd[0] == 8 && cmd[1] == 14)
            {
                Profile = LoraProfiles.pulse_stk;
            }
            else if (cmd[0] == 11 && cmd[1] == 15)
            {
                Profile = LoraProfiles.smart_socket;
            }
            else if (cmd[0] == 3 && cmd[1] == 1)
            {
                Profile = LoraProfiles.pulse_tub4;
            }
            else if ((cmd[0] == 14 && cmd[1] == 17) || (cmd[0] == 15 && cmd[1] == 18))
            {
                Profile = LoraProfiles.wristband;
            }
            else if((cmd[0] == 16 && port == 160) || (cmd[0] == 1 && port == 162) || (cmd[0] == 21 && port == 161) || (cmd[0] == 0 && (cmd[1] == 3 || cmd[1] == 4 || cmd[1] == 7 || cmd[1] == 8 || cmd[1] == 9) && port == 201))
            {
                // This branch only applies when no earlier pair matched. If nothing matches at
                // all, Profile keeps its previous value.
                Profile = LoraProfiles.lartech_counter;
            }
        }
    }

    /// <summary>
    /// Only DevAddr, profiles, NwksKey and AppsKey are serialized; Ref, Profiles and DevEUI are
    /// left out.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class Multicast
    {
        public string Ref { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string DevAddr { get; set; }
        public LoraProfiles[] Profiles { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string[] profiles
        {
            get
            {
                // Computed from Profiles on each read, so it always reflects the current array.
                return Profiles.Select(p => p.ToString()).ToArray();
            }
        }
        public string DevEUI { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string NwksKey { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string AppsKey { get; set; }
    }
}
