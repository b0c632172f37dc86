/*
 * Holds data types for Lora traffic. They are event arguments describing one device activity, a
 * token shape for OAuth-style JSON replies, and a register list. The register list finds values in
 * a device payload by adding up register sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PowerExt;

using SQLDriver2;

namespace PowerHttpServer
{
    public class ActivityEventArgs : EventArgs
    {
        public DateTime Time { get; set; }
        public string DevAddr { get; set; }
        public int Port { get; set; }
        public string Data { get; set; }
        public byte Dir { get; set; }
        public LoraProfiles Profile { get; set; }
        public float Rssi { get; set; }

        public bool Error { get; set; }

        public ActivityEventArgs(DateTime date, string devaddr, int port, LoraProfiles loraProfiles, string data, float rssi, byte dir, bool error = false)
        {
            this.Time = date;
            this.DevAddr = devaddr;
            this.Port = port;
            this.Data = data;
            this.Dir = dir;
            this.Profile = loraProfiles;
            this.Rssi = rssi;
            this.Error = error;
        }

        /// <summary>
        /// Works like the enum overload but takes the profile by name; a name that does not parse
        /// to a LoraProfiles member becomes nothing.
        /// </summary>
        public ActivityEventArgs(DateTime date, string devaddr, int port, string loraProfiles, string data, float rssi, byte dir, bool error = false)
        {
            this.Time = date;
            this.DevAddr = devaddr;
            this.Port = port;
            this.Data = data;
            this.Dir = dir;
            this.Error = error;
            this.Rssi = rssi;
            LoraProfiles profile;
            if (Enum.TryParse<LoraProfiles>(loraProfiles, out profile))
                this.Profile = profile;
            else this.Profile = LoraProfiles.nothing;
        }
    }

    /// <summary>
    /// The JsonProperty attributes map the snake_case fields of a token reply, such as
    /// access_token, to these properties.
    /// </summary>
    public class Token
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
        [JsonProperty("token_type")]
        public string TokenType { get; set; }
        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }
        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }
    }

    public class Registers : List<Register>
    {
        /// <summary>
        /// Walks regs in order, adding each register's size to offset until it reaches id, then
        /// reads at that offset. With regs [5, 7] and register 5 of size 2, id 7 is read at offset
        /// 2. An unknown id along the way, or an id missing from regs, gives false with value 0.
        /// </summary>
        internal bool GetValue(byte[] data, int[] regs, int id, out double value)
        {
            int offset = 0;
            value = 0;
            foreach(int i in regs)
            {
                Register reg = this.FirstOrDefault(r => r.id == i);
                if (reg == null)
                    return false;
                if (id == reg.id)
                {
                    double temp;
                    if(reg.GetValue(data, offset, out temp))
                    {
                        value = temp;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                offset += reg.size;
            }
            return false;
        }

        /// <summary>
        /// Scans the payload in two-byte steps, matching each pair against the register modbus
        /// addresses. An unmatched pair advances one step; a match of size 2 advances one step, and
        /// any other size two steps. With 6 bytes, a size-2 match at step 0 and then a size-4 match
        /// at step 1 end the scan at step 3.
        /// </summary>
        internal int[] GetRegisters(byte[] data)
        {
            List<int> ids = new List<int>();
            int offset = 0;
            while (offset * 2 < data.Length)
            {
                string modbus = Utils.ToByteString(data, offset * 2, 2);
                Register reg = this.FirstOrDefault(r => r.modbus_address == modbus);
                if (reg == null)
                {
                    offset++;
                    continue;
                }
                if(reg.size == 2)
                    offset++;
                else 
                    offset += 2;
                ids.Add(reg.id);
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Ids not found in the list add 0 to the total.
        /// </summary>
        public int GetLength(int[] regs)
        {
            int size = 0;
            foreach(int id in regs)
            {
                Register reg = this.Find(r => r.id == id);
                size += reg?.size ?? 0;
            }
            return size;
        }
    }
}
