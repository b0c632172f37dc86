/*
 * Describes a smart socket for serialization and builds the command frames sent to such devices
 * over LoRa. SendCommand starts from a fixed header, appends the two command bytes from Command,
 * then validates and appends the payload. It encrypts the frame with Utils.Data_with_CryptoLora,
 * wraps it in a JSON packet and adds it to the static queue under a lock. If no sender thread is
 * alive, it starts a background thread running SendQueue. The static lists are shared by every
 * instance and caller, and the byte-to-enum Command overload maps received command pairs back to
 * enum values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using PowerExt;
using DevExpress.Xpo;
using Newtonsoft.Json.Linq;

namespace PowerHttpServer.Models
{
    [DataContract]
    public partial class SmartSocketModel
    {
        /// <summary>
        /// Holds the single background sender thread; a new one is created only when none exists or
        /// the previous one has finished.
        /// </summary>
        private static System.Threading.Thread send_thread;
        /// <summary>
        /// Outgoing packets waiting for the sender thread; every addition in this file happens
        /// inside lock(queue).
        /// </summary>
        public static List<Queue.QueueItem> queue = new List<Queue.QueueItem>();
        public static List<Queue.QueueItem> answers = new List<Queue.QueueItem>();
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
        public uint model_id { get; set; }
        [DataMember]
        public string model_name { get; set; }
        [DataMember]
        public bool status { get; set; }

        acc_RealDevice _real = null;

        public SmartSocketModel(acc_RealDevice real)
        {
            _real = real;
            id = (uint)real.Id_RealDevice;
            name = real.Name;
            serial = real.SERIAL_NUM;
            devaddr = real.code;
            // Without a postal address the place name is empty, parent_id is -1, and id is the
            // unsigned cast of -1. In the default unchecked context that cast gives uint.MaxValue.
            place = new Place
            {
                name = real.Post_Address == null ? "" : real.Post_Address.ToFullString(),
                id = (uint)(real.Post_Address == null ? -1 : real.Post_Address.Id_PostAdress),
                parent_id = real.Post_Address == null ? -1 : real.Post_Address.ParentID == null ? -1 : (int)real.Post_Address.ParentID
            };
        }

        /// <summary>
        /// Maps only the single-bit codes 1, 2, 4 and 8. Any other value, including a combination
        /// such as 3, yields an empty string.
        /// </summary>
        internal string ErrorCode(byte code)
        {
            switch (code)
            {
                case 1:
                    return "неизвестная команда";
                case 2:
                    return "ошибка при выполнении";
                case 4:
                    return "ошибка в данных";
                case 8:
                    return "неисправность устройства";
                default:
                    return "";
            }
        }

        /// <summary>
        /// This is the inverse of the enum-to-bytes overload, used for incoming command and
        /// subcommand bytes; it returns null when no pair matches. For example (16, 3) gives
        /// Write_onoff, and (8, 5) gives Write_one_param because any non-zero subcommand after 8
        /// counts as a single-parameter write.
        /// </summary>
        internal static ESmart_Command? Command(byte cmd, byte subcmd)
        {
            if (cmd == 254 && subcmd == 0)
                return ESmart_Command.Read_status; //Чтение состояния
            if (cmd == 7 && subcmd == 0)
                return ESmart_Command.Read_params; //Чтение параметров
            if (cmd == 8 && subcmd == 0)
                return ESmart_Command.Write_params; //Запись параметров
            if (cmd == 8 && subcmd > 0)
                return ESmart_Command.Write_one_param; //Запись параметра
            if (cmd == 16 && subcmd == 1)
                return ESmart_Command.Write_mode; //Запись режима
            if (cmd == 16 && subcmd == 3)
                return ESmart_Command.Write_onoff; //Вкл/Выкл
            if (cmd == 18 && subcmd == 1)
                return ESmart_Command.Read_onwork; //Время работы вкл
            if (cmd == 18 && subcmd == 2)
                return ESmart_Command.Clear_onwork; //Обнуление Время работы вкл
            if (cmd == 243 && subcmd == 10)
                return ESmart_Command.Read_schedule_crc; //Запрос CRC сцен и расписаний
            if (cmd == 243 && subcmd == 2)
                return ESmart_Command.Write_scene; //Запись сценариев
            if (cmd == 243 && subcmd == 3)
                return ESmart_Command.Write_schedule; //Запись расписания
            if ((cmd == 5 || cmd == 6) && subcmd == 1)
                return ESmart_Command.Write_multicast; //Multicast
            return null;
        }
        
        /// <summary>
        /// Returns the pair {command, subcommand}. Only Write_one_param takes its second byte from
        /// subcom. Write_multicast and any unlisted value fall to the default and give an empty
        /// array.
        /// </summary>
        internal static byte[] Command(ESmart_Command comm, byte subcom = 0)
        {
            switch (comm)
            {
                case ESmart_Command.Read_status:
                    return new byte[] { 254, 0 };//Чтение состояния
                case ESmart_Command.Read_params:
                    return new byte[] { 7, 0 }; //Чтение параметров
                case ESmart_Command.Write_params:
                    return new byte[] { 8, 0 }; //Запись параметров
                case ESmart_Command.Write_one_param:
                    return new byte[] { 8, subcom }; //Запись параметра
                case ESmart_Command.Write_mode:
                    return new byte[] { 16, 1 }; //Запись режима
                case ESmart_Command.Write_onoff:
                    return new byte[] { 16, 3 }; //Вкл/Выкл
                case ESmart_Command.Read_onwork:
                    return new byte[] { 18, 1 }; //Время работы вкл
                case ESmart_Command.Clear_onwork:
                    return new byte[] { 18, 2 }; //Обнуление Время работы вкл
                case ESmart_Command.Read_schedule_crc:
                    return new byte[] { 243, 10 };
                case ESmart_Command.Write_scene:
                    return new byte[] { 243, 02 }; //Запись сценариев
                case ESmart_Command.Write_schedule:
                    return new byte[] { 243, 03 }; //Запись расписания
                default:
                    return new byte[] { }; //ничего
            }
        }

        /// <summary>
        /// Forwards to the address-based overload using the device's DevAddr.
        /// </summary>
        internal static bool SendCommand(Device device, ESmart_Command command, byte sub_comm, object data = null, bool individual = true)
        {
            return SendCommand(device.DevAddr, command, sub_comm, data, individual);
        }

        /// <summary>
        /// Returns false when the payload is missing or out of range, and true once the frame, or
        /// every chunk of it, has been queued; nothing is sent synchronously. When individual is
        /// true the packet uses port 3, otherwise port 2.
        /// </summary>
        internal static bool SendCommand(string devaddr, ESmart_Command command, byte sub_comm, object data = null, bool individual = true)
        {
            // Every frame begins with these four header bytes, followed by the two command bytes
            // and then the payload.
            List<byte> bytes = new List<byte> { 0x0B, 0x0F, 0x01, 0x00 };
            bytes.AddRange(Command(command, sub_comm));
            switch (command)
            {
                case ESmart_Command.Read_status:
                case ESmart_Command.Read_params:
                    break;
                case ESmart_Command.Write_one_param:
                    // Each subcommand has its own accepted range, and an out-of-range value
                    // returns false before anything is queued. Convert.ToByte and Convert.ToUInt16
                    // throw OverflowException for values that do not fit, rather than returning
                    // false.
                    switch (sub_comm)
                    {
                        case 0x01:
                            // Brightness accepts 0 or 15 to 250; for example 10 is rejected.
                            byte light = Convert.ToByte(data);
                            //Максимальный уровень яркости светодиодов
                            if(light == 0 || ( light >= 15 && light <= 250))
                                bytes.Add(light);
                            else
                                return false;
                            break;
                        case 0x02:
                            byte sensitivity = Convert.ToByte(data);
                            //Чувствительность датчика движения
                            if (sensitivity >= 10 && sensitivity <= 90)
                                bytes.Add(sensitivity);
                            else
                                return false;
                            break;
                        case 0x03:
                            ushort time_on = Convert.ToUInt16(data);
                            //Время включения реле при срабатывании датчика
                            if (time_on >= 10 && time_on <= 1440)
                                bytes.AddRange(BitConverter.GetBytes(time_on));
                            else
                                return false;
                            break;
                        case 0x04:
                            byte time_period = Convert.ToByte(data);
                            //Период увеличения, мин.
                            if (time_period >= 2 && time_period <= 12)
                                bytes.Add(time_period);
                            else
                                return false;
                            break;
                        case 0x05:
                            byte time_percent = Convert.ToByte(data);
                            //Уровень опорного напряжения
                            if (time_percent >= 1 && time_percent <= 100)
                                bytes.Add(time_percent);
                            else
                                return false;
                            break;
                        default:
                            return false;
                    }
                    break;
                case ESmart_Command.Write_params:
                    // Write_params expects an object array of at least five entries, in this
                    // order: brightness, sensitivity, reference voltage, on-time and period. They
                    // are sent as subcommands 0x01, 0x02, 0x05, 0x03 and 0x04, each as its own
                    // queued frame. An entry is sent only if it is boxed as exactly byte, or
                    // ushort for the fourth entry, so an int entry is skipped. The result is true
                    // only if every sent entry passed validation. An array shorter than five
                    // throws.
                    object[] list = data as object[];
                    if ((data as object[]) == null)
                        return false;
                    bool res = true;
                    if (list[0] is byte)
                        res &= SendCommand(devaddr, ESmart_Command.Write_one_param, 0x01, list[0], individual);
                    if (list[1] is byte)
                        res &= SendCommand(devaddr, ESmart_Command.Write_one_param, 0x02, list[1], individual);
                    if (list[2] is byte)
                        res &= SendCommand(devaddr, ESmart_Command.Write_one_param, 0x05, list[2], individual);
                    if (list[3] is ushort)
                        res &= SendCommand(devaddr, ESmart_Command.Write_one_param, 0x03, list[3], individual);
                    if (list[4] is byte)
                        res &= SendCommand(devaddr, ESmart_Command.Write_one_param, 0x04, list[4], individual);
                    return res;
                case ESmart_Command.Write_mode:
                    if (data == null)
                        return false;
                    // The data must be a boxed bool; true sends 0x80 and false sends 0x00.
                    bytes.Add(((bool)data) ? (byte)0x80 : (byte)0x00);
                    break;
                case ESmart_Command.Write_onoff:
                    if (data == null)
                        return false;
                    bytes.Add(((bool)data) ? (byte)0x01 : (byte)0x00);
                    break;
                case ESmart_Command.Read_onwork:
                case ESmart_Command.Clear_onwork:
                    break;
                case ESmart_Command.Read_schedule_crc:
                    // Only the masks 0, 1 and 2 are accepted.
                    byte mask = Convert.ToByte(data);
                    if (mask > 0x02)
                        return false;
                    bytes.Add(mask);
                    break;
                case ESmart_Command.Write_scene:
                    // The scene is split into 42-byte chunks by Lora_message, and each chunk gets
                    // its own copy of the header and command bytes. Each chunk is encrypted and
                    // queued as a separate packet. A scene with no events yields zero chunks, so
                    // nothing is queued but true is still returned.
                    Scene scene = data as Scene;
                    if (scene == null)
                        return false;
                    foreach (var array in scene.Lora_message(42))
                    {
                        List<byte> list1 = new List<byte>(bytes);
                        list1.AddRange(array);
                        JObject lora_packet = new JObject(
                            new JProperty("devaddr", devaddr), // адрес - формат 0x118b535
                            new JProperty("port", individual ? 3 : 2), // порт
                            new JProperty("time", "immediately"),
                            new JProperty("data", (Utils.ToByteString(Utils.Data_with_CryptoLora(list1.ToArray(), devaddr), 0, -1)))
                        );
                        lock (queue)
                            queue.Add(new Queue.QueueItem(devaddr, individual ? 3 : 2, LoraProfiles.smart_socket, lora_packet.ToString(Newtonsoft.Json.Formatting.None), 0, false, false, false));
                    }
                    //попытка немедленной отправки сообщения:
                    if (send_thread == null || !send_thread.IsAlive)
                    {
                        send_thread = new System.Threading.Thread(SendQueue);
                        send_thread.IsBackground = true;
                        send_thread.Start();
                    }
                    return true;
                case ESmart_Command.Write_schedule:
                    //Записываем расписание
                    Timing timing = data as Timing;
                    if (timing == null)
                        return false;
                    foreach (var array in timing.Lora_message(0))
                    {
                        List<byte> list1 = new List<byte>(bytes);
                        list1.AddRange(array);
                        JObject lora_packet = new JObject(
                            new JProperty("devaddr", devaddr), // адрес - формат 0x118b535
                            new JProperty("port", individual ? 3 : 2), // порт
                            new JProperty("time", "immediately"),
                            new JProperty("data", (Utils.ToByteString(Utils.Data_with_CryptoLora(list1.ToArray(), devaddr), 0, -1)))
                        );
                        lock (queue)
                            queue.Add(new Queue.QueueItem(devaddr, individual ? 3 : 2, LoraProfiles.smart_socket, lora_packet.ToString(Newtonsoft.Json.Formatting.None), 0, false, false, false));
                    }
                    //попытка немедленной отправки сообщения:
                    if (send_thread == null || !send_thread.IsAlive)
                    {
                        send_thread = new System.Threading.Thread(SendQueue);
                        send_thread.IsBackground = true;
                        send_thread.Start();
                    }
                    return true;
                case ESmart_Command.Write_multicast:
                    // The multicast frame keeps only the first two header bytes and no command
                    // bytes; the caller's raw bytes in data form the rest. It always uses port 10
                    // regardless of individual. The data must be a byte[], or the cast throws.
                    bytes = (new byte[] { 0x0B, 0x0F }).ToList();
                    bytes.AddRange((byte[])data);

                    JObject lora_packet_multicast = new JObject(
                        new JProperty("devaddr", devaddr), // адрес - формат 0x118b535
                        new JProperty("port", 10), // порт
                        new JProperty("time", "immediately"),
                        new JProperty("data", (Utils.ToByteString(Utils.Data_with_CryptoLora(bytes.ToArray(), devaddr), 0, -1)))
                    );
                    lock (queue)
                        queue.Add(new Queue.QueueItem(devaddr, 10, LoraProfiles.smart_socket, lora_packet_multicast.ToString(Newtonsoft.Json.Formatting.None), 0, false, false, false));
                    //попытка немедленной отправки сообщения:
                    if (send_thread == null || !send_thread.IsAlive)
                    {
                        send_thread = new System.Threading.Thread(SendQueue);
                        send_thread.IsBackground = true;
                        send_thread.Start();
                    }
                    return true;
            }

            // This common path serves every command whose payload was appended above, including
            // those with no payload at all.
            JObject lora_packet_ = new JObject(
                new JProperty("devaddr", devaddr), // адрес - формат 0x118b535
                new JProperty("port", individual ? 3 : 2), // порт
                new JProperty("time", "immediately"),
                new JProperty("data", (Utils.ToByteString(Utils.Data_with_CryptoLora(bytes.ToArray(), devaddr), 0, -1)))
            );
            lock (queue)
                queue.Add(new Queue.QueueItem(devaddr, individual ? 3 : 2, LoraProfiles.smart_socket, lora_packet_.ToString(Newtonsoft.Json.Formatting.None), 0, false, false, false));
            //попытка немедленной отправки сообщения:
            if (send_thread == null || !send_thread.IsAlive)
            {
                send_thread = new System.Threading.Thread(SendQueue);
                send_thread.IsBackground = true;
                send_thread.Start();
            }
            return true;

        }

        /// <summary>
        /// Identifies the device's postal address, its parent address, and the address's full text.
        /// </summary>
        public struct Place
        {
            public uint id;
            public int parent_id;
            public string name;
        }
    }
}
