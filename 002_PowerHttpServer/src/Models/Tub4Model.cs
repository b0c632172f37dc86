/*
 * Models a device of the LoraProfiles.pulse_tub4 profile for JSON output and holds its register
 * layout, input-type decoding and command encoding. An instance is built from a database
 * acc_RealDevice and exposes id, name, serial, network address and a place summary; status is left
 * at its default false here. The static helpers turn a command enum into payload bytes, wrap them
 * in a JSON downlink packet addressed by devaddr, and add it to the server-wide
 * DravonexPowerHttpServer.CurrentQueue. The byte-pair overload of Command maps a received command
 * and sub-command back to the enum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using PowerHttpServer.Queue;
using PowerExt;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;

namespace PowerHttpServer.Models
{
    [DataContract]
    public class Tub4Model
    {
        [DataMember]
        public uint id { get; set; }
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string serial { get; set; }
        [DataMember]
        public string devaddr { get; set; }
        [DataMember]
        public Place place { get; set; }
        [DataMember]
        public bool status { get; set; }

        private static Thread send_thread = null;

        /// <summary>
        /// Flattened address summary copied from the device's Post_Address; the constructor puts
        /// sentinel values here when there is none.
        /// </summary>
        public struct Place
        {
            public uint id;
            public int parent_id;
            public string name;
        }

        //id,adress,steep,multipler,code
        // id - logic_id,
        //adress - номер регистра в устройстве,
        //steep - размер регистра,
        //multipler - масштаб,
        //codе - код параметра в таблице параметров устройства. 
        private Registers tub = new Registers() {   new Register(0, 0, 4, 1, "0000", false, false, false),
                                            new Register(1, 1, 4, 1, "0002", false, false, false),
                                            new Register(2, 2, 4, 1, "0004", false, false, false),
                                            new Register(3, 3, 4, 1, "0006", false, false, false),
                                            new Register(4, 4, 2, 1, "000C", false, false, true),
                                            new Register(5, 5, 2, 0.001, "000D", false, false, false),
                                            new Register(6, 6, 2, 0.001, "000F", false, false, false),
                                            new Register(7, 7, 4, 1, "0010", false, false, false),
                                            new Register(8, 8, 4, 1, "0012", false, false, false),
                                            new Register(9, 9, 4, 1, "0014", false, false, false),
                                            new Register(10, 10, 4, 1, "0016", false, false, false),
                                            new Register(11, 11, 2, 0.01, "0018", false, false, false),
                                            new Register(12, 12, 2, 0.01, "0019", false, false, false),
                                            new Register(13, 13, 2, 0.01, "001A", false, false, false),
                                            new Register(14, 14, 2, 0.01, "001B", false, false, false),
                                            new Register(15, 15, 2, 0.01, "002C", false, false, false),
                                            new Register(16, 16, 2, 0.01, "002D", false, false, false),
                                            new Register(17, 17, 2, 0.01, "002E", false, false, false),
                                            new Register(18, 18, 2, 0.01, "002F", false, false, false),
                                            new Register(19, 19, 2, 0.01, "0030", true, false, false),
                                            new Register(20, 20, 2, 0.01, "0031", true, false, false),
                                            new Register(21, 21, 2, 0.01, "0032", true, false, false),
                                            new Register(22, 22, 2, 0.01, "0033", true, false, false),
                                            new Register(23, 23, 2, 0.001, "0034", false, false, false),
                                            new Register(24, 24, 2, 0.001, "0035", false, false, false),
                                            new Register(25, 25, 2, 0.001, "0036", false, false, false),
                                            new Register(26, 26, 2, 0.001, "0037", false, false, false),
                                            new Register(27, 27, 4, 1, "0038", false, false, true),
                                            new Register(28, -1, 2, 1, "000E", false, false, true) };
        /// <summary>
        /// Each value is the first constructor argument (id) of an entry in tub, so this picks a
        /// subset of those registers in a fixed order. Entry 28 is the one register whose address
        /// argument is -1.
        /// </summary>
        private int[] DefaultRegistrs = new int[] { 28, 19, 20, 21, 10, 4, 5, 27 };

        /// <summary>
        /// Keeps the source record. The constructor dereferences it without a null check, so a null
        /// argument throws.
        /// </summary>
        private PowerExt.acc_RealDevice _real = null;
        public Tub4Model(acc_RealDevice real)
        {
            _real = real;
            this.id = (uint)_real.Id_RealDevice;
            this.name = real.Name;
            this.serial = real.SERIAL_NUM;
            this.devaddr = real.code;
            // Without a Post_Address the place becomes name "", id uint.MaxValue and parent_id -1.
            // With an address but a null ParentID, only parent_id falls back to -1.
            this.place = new Place {
                name = real.Post_Address == null ? "" : real.Post_Address.ToFullString(),
                id = real.Post_Address == null ? uint.MaxValue : (uint)real.Post_Address.Id_PostAdress,
                parent_id = real.Post_Address == null ? -1 : (real.Post_Address.ParentID == null ? -1 : (int)real.Post_Address.ParentID)
            };
        }

        /// <summary>
        /// Input types as 4-bit codes, one per input, produced by Config. Nibble values 11–15 still
        /// cast but match no named member.
        /// </summary>
        enum EnterType : byte
        {
            None = 0,
            ImpulsCounterF = 1,
            ImpulsCounterR = 2,
            ImpulsCounterFR = 3,
            SecurityF = 4,
            SecurityR = 5,
            SecurityFR = 6,
            ACP = 7,
            Current = 8,
            Temperature = 9,
            CurrentControl = 10
        }

        /// <summary>
        /// Splits one configuration value into four input types, one per 4-bit group of the
        /// byte-swapped value.
        /// </summary>
        private EnterType[] Config(double data)
        {
            EnterType[] en_type = new EnterType[4];

            // The cast to ushort drops the fractional part. BitConverter writes and reads with the
            // same byte order, so Reverse always swaps the two bytes, whatever the host's
            // endianness.
            var cfg_types = BitConverter.ToUInt16(BitConverter.GetBytes((ushort)data)
                                       .Reverse().ToArray(), 0);
            for (int i = 0; i < 4; i++)
            {
                // Input i takes bits 4i to 4i+3 of the swapped value. For data 0x1234 the swapped
                // value is 0x3412, giving codes 2, 1, 4, 3, that is ImpulsCounterR,
                // ImpulsCounterF, SecurityF, ImpulsCounterFR.
                byte dat = (byte)(((byte)(cfg_types >> (4 * i))) & (byte)0x0F);
                en_type[i] = (EnterType)dat;
            }

            return en_type;
        }

        /// <summary>
        /// Maps a device status byte to a message. 0x03 falls through to the final return, so 0x03,
        /// zero and every unlisted code give an empty string.
        /// </summary>
        internal string ErrorCode(byte code)
        {
            switch (code)
            {
                case 0x01: return "неизвестная команда";
                case 0x02: return "ошибка при выполнении";
                case 0x03: /* next reserv */ break;
                case 0x04: return "ошибка в данных";
                case 0x08: return "неисправность устройства";
                default: return ""; // ok
            }
            return "";
        }

        /// <summary>
        /// Recognises a reply by its command and sub-command bytes. Only the pair 0x07, 0x00 is
        /// known and yields Read_regs; any other pair returns null.
        /// </summary>
        internal static ETub4_Command? Command(byte cmd, byte subcmd)
        {
            if (cmd == 0x07 && subcmd == 0x00)
                return ETub4_Command.Read_regs;
            
            return null;
        }

        /// <summary>
        /// Gives the command bytes that SendCommand appends after its fixed header. Read_params
        /// becomes 0x07 0x00, while Read_regs and any other value add nothing.
        /// </summary>
        internal static byte[] Command(ETub4_Command comm, byte subcom = 0)
        {
            switch (comm)
            {
                case ETub4_Command.Read_regs: return new byte[] { };
                case ETub4_Command.Read_params: return new byte[] { 0x07, 0x00 };
            }
            return new byte[] { };
        }

        /// <summary>
        /// Overload that sends to the device's DevAddr.
        /// </summary>
        internal static bool SendCommand(Device device, ETub4_Command command, byte sub_comm, object data = null, bool individual = true)
        {
            return SendCommand(device.DevAddr, command, sub_comm, data, individual);
        }

        internal static bool SendCommand(string devaddr, ETub4_Command command, byte sub_comm, object data = null, bool individual = true)
        {
            // Fixed four-byte prefix, then the command bytes. For Read_params the plain payload is
            // 03 01 01 00 07 00 before Data_with_CryptoLora transforms it together with the device
            // address.
            List<byte> list = new List<byte> { 0x03, 0x01, 0x01, 0x00 };
            list.AddRange(Command(command, sub_comm));
            // The packet is marked for immediate sending on port 3 for a single device or port 2
            // otherwise. The same port and the negated individual flag go into the QueueItem.
            JObject lora_packet = new JObject(
                new JProperty("devaddr", devaddr),
                new JProperty("port", individual ? 3 : 2),
                new JProperty("time", "immediately"),
                new JProperty("data", Utils.ToByteString(Utils.Data_with_CryptoLora(list.ToArray(), devaddr), 0, -1)));
            var item = new QueueItem(devaddr, individual ? 3 : 2, LoraProfiles.pulse_tub4, lora_packet.ToString(Formatting.None), 0, !individual);
            DravonexPowerHttpServer.CurrentQueue.Add(item);
            // Returns true as soon as the item is queued. Delivery happens later through
            // CurrentQueue, so nothing that happens there is reported by this return value.
            return true;
        }

        /// <summary>
        /// Static, so one pair of lists is shared by every Tub4Model and every thread that uses the
        /// type.
        /// </summary>
        public static List<QueueItem> queue = new List<QueueItem>();
        public static List<QueueItem> answers = new List<QueueItem>();
    }
}
