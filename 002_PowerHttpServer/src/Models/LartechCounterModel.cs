/*
 * Wraps a device for serialization with its id, name, serial, deveui taken from code, and a Place
 * built from its postal address. The private helpers decode packed binary payloads: 24 signed
 * consumption values and a compact date and time.
 */
using System;
using System.Net.Http;
using PowerExt;
using System.Net.Http.Formatting;
using PowerHttpServer.Queue;

namespace PowerHttpServer.Models
{
    [System.Runtime.Serialization.DataContractAttribute]
    public partial class LartechCounterModel
    {
        private static System.Threading.Thread send_thread;

        [System.Runtime.Serialization.DataMemberAttribute]
        public uint id { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string name { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string serial { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public string deveui { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public Place place { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public bool status { get; set; }

        private PowerExt.acc_RealDevice _real = null;

        public LartechCounterModel(PowerExt.acc_RealDevice real)
        {
            _real = real;
            id = (uint)real.Id_RealDevice;
            name = real.Name;
            serial = real.SERIAL_NUM;
            deveui = real.code;
            // With no address, -1 cast to uint makes place.id 4294967295, while parent_id keeps -1
            // as an int.
            place = new Place()
            {
                name = real.Post_Address == null ? "" : real.Post_Address.ToFullString(),
                id = (uint)(real.Post_Address == null ? -1 : real.Post_Address.Id_PostAdress),
                parent_id = real.Post_Address?.ParentID ?? -1
            };
        }

        /// <summary>
        /// Reads 24 fields of 13 bits each, taking the least significant bit of each byte first, as
        /// BitArray orders them. Bits 0 to 11 are the magnitude and bit 12 the sign, so bits 1 and
        /// 3 with the sign set give -(2+8) = -10, and values run from -4095 to 4095. Data shorter
        /// than 39 bytes throws once a bit past the end is read.
        /// </summary>
        private int[] GetConsumptions(byte[] data)
        {
            int[] cons = new int[24];
            System.Collections.BitArray bits = new System.Collections.BitArray(data);
            for (int i = 0; i < 24; i++)
            {
                int val = 0;
                for (int j = 0; j < 13; j++)
                {
                    if (j == 12) val = bits.Get(i * 13 + j) ? -val : val;
                    else val += bits.Get(i * 13 + j) ? (1 << j) : 0;
                }
                cons[i] = val;
            }
            return cons;
        }

        private DateTime GetDateTime(byte[] data)
        {
            // Fewer than 5 bytes yields MinValue. Otherwise bytes 2 and 3 hold the date, and the
            // low bits of bytes 1, 0 and 4 hold the hour, minute and second.
            if (data.Length < 5) return DateTime.MinValue;
            DateTime date = GetDate(new byte[] { data[2], data[3] });
            date = date.AddHours(data[1] & 0b00011111);
            date = date.AddMinutes(data[0] & 0b00111111);
            date = date.AddSeconds(data[4] & 0b00111111);
            return date;
        }
        private DateTime GetDate(byte[] data, int index = 0)
        {
            int day = data[index + 0] & 0b00011111;
            int month = data[index + 1] & 0b00001111;
            // The year offset from 2000 has its low 3 bits at the top of byte 0 and its high 4
            // bits at the top of byte 1, shifted right by 1 into place, which gives years 2000 to
            // 2127. A day or month of 0 makes the DateTime constructor throw.
            int year = ((data[index + 0] & 0b11100000) >> 5) + ((data[index + 1] & 0b11110000) >> 1) + 100 + 1900;
            return new DateTime(year, month, day);
        }

        public struct Place
        {
            public uint id;
            public int parent_id;
            public string name;
        }
    }
}
