/*
 * Routes uplinks from two network-server JSON formats into Evaluate. Evaluate decodes the hex
 * payload, settles the device profile and fans the packet out to the activity event, smart-socket
 * answers, light-sensor readings, motion-triggered lamps, the database and MQTT. StoreReadings
 * runs only with an open storage connection and writes the decoded register values as one record
 * under the device's adapter 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using PowerExt;
using PowerHttpServer.Models;
using PowerHttpServer.Queue;

namespace PowerHttpServer.Controllers
{
    public partial class UplinkController
    {
        /// <summary>
        /// Uplink(и) DravonexLoraWAN: {"devaddr","deveui","port","data" (hex),"rssi"} или массив таких.
        /// </summary>
        static void EvaluatePost(string body)
        {
            JToken json = JToken.Parse(body);
            // A single object is wrapped in a one-element list so both shapes share the loop; a
            // missing port or rssi becomes 0 and missing data becomes an empty string.
            foreach (JObject up in json is JArray ? json.Children<JObject>().ToList() : new List<JObject> { (JObject)json })
                Evaluate((string)up["devaddr"], (string)up["deveui"], (int?)up["port"] ?? 0, (string)up["data"] ?? "", (float?)up["rssi"] ?? 0);
        }

        /// <summary>
        /// Uplink ER-Telecom (ThingPark): {"DevEUI_uplink":{"DevEUI","DevAddr","FPort","payload_hex","LrrRSSI"}}.
        /// </summary>
        public static void ErTelecomPost(string body)
        {
            var up = JObject.Parse(body)["DevEUI_uplink"];
            if (up == null)
                return;
            Evaluate((string)up["DevAddr"], (string)up["DevEUI"], (int?)up["FPort"] ?? 0, (string)up["payload_hex"] ?? "", (float?)up["LrrRSSI"] ?? 0);
        }

        /// <summary>
        /// Разбор одного uplink: профиль по данным, событие активности, ответ ждущим командам
        /// розеток, показание датчика освещенности для диммирования, включение светильников по
        /// датчику движения, запись показаний в БД, публикация в MQTT.
        /// </summary>
        static void Evaluate(string devaddr, string deveui, int port, string hex, float rssi)
        {
            // Without an address nothing downstream can match the packet, so it is dropped before
            // it is counted.
            if (string.IsNullOrEmpty(devaddr))
                return;
            nn++;
            byte[] bytes = hex.ToByteArray();
            var loraDev = new Device { DevAddr = devaddr.ToUpper(), DevEUI = deveui, Profile = LoraProfiles.nothing, LastRecv = DateTime.Now };
            loraDev.SetProfile(bytes, (byte)port);
            // If the payload doesn't reveal the profile, the profile that the server connection
            // holds for this address is used.
            if (loraDev.Profile == LoraProfiles.nothing && DravonexPowerHttpServer.digest != null)
                loraDev.Profile = DravonexPowerHttpServer.digest.GetLoraProfiles(loraDev.DevAddr);

            // Direction 0 also makes the service mark the oldest sent, unanswered queue item for
            // this address as answered.
            DravonexPowerHttpServer.This?.OnOnActivityChange(new ActivityEventArgs(DateTime.Now, loraDev.DevAddr, port, loraDev.Profile, hex.ToUpper(), rssi, 0));

            if (loraDev.Profile == LoraProfiles.smart_socket)
            {
                // The reply is also copied into every already-sent queue entry for this address,
                // compared case-insensitively.
                lock (SmartSocketModel.answers)
                    SmartSocketModel.answers.Add(new QueueItem(loraDev.DevAddr, port, loraDev.Profile, null) { ResponseContent = hex.ToUpper(), RequestTime = DateTime.Now });
                lock (SmartSocketModel.queue)
                    foreach (var sent in SmartSocketModel.queue.Where(q => q.RequestTime != null && string.Equals(q.DevAddr, loraDev.DevAddr, StringComparison.OrdinalIgnoreCase)))
                        sent.ResponseContent = hex.ToUpper();
            }

            // Датчик освещенности: формат его данных в коде не описан; предполагается, что весь
            // payload - одно беззнаковое число big-endian (уровень освещенности).
            if (loraDev.Profile == LoraProfiles.bs)
                lock (DravonexPowerHttpServer.LightnessWork.Controllers)
                {
                    // Readings are kept per sensor address, and the entry is created on the
                    // sensor's first uplink. The whole payload is read as one big-endian unsigned
                    // number: bytes 01 2C give (1 << 8) | 0x2C = 300, and an empty payload gives
                    // 0.
                    var sensor = DravonexPowerHttpServer.LightnessWork.Controllers.FirstOrDefault(c => c.Id == loraDev.DevAddr);
                    if (sensor == null)
                        DravonexPowerHttpServer.LightnessWork.Controllers.Add(sensor = new LightnessItem(DateTime.Now, loraDev.DevAddr, null));
                    (sensor.Value ?? (sensor.Value = new List<float>())).Add(bytes.Aggregate(0UL, (v, b) => v << 8 | b));
                }

            List<object> lamps;
            if (DravonexPowerHttpServer.UseMotionSens && DravonexPowerHttpServer.MotionMAC.TryGetValue(loraDev.DevAddr, out lamps))
                MotionSens.StartAction(loraDev.DevAddr, lamps);

            if (DravonexPowerHttpServer.Stg != null)
                using (var db = dbPowerExtDataContext.PowerExt(DravonexPowerHttpServer.Stg))
                    if (db.IsConnected)
                        StoreReadings(db, loraDev, bytes);

            SendMqttData(new JObject
            {
                { "devaddr", loraDev.DevAddr }, { "deveui", deveui }, { "port", port }, { "profile", loraDev.Profile.ToString() },
                { "data", hex.ToUpper() }, { "rssi", rssi }, { "time", DateTime.Now }
            });
        }

        /// <summary>
        /// Показания регистров (ee1, elf) после заголовка HW/SW - в records/data адаптера 0
        /// прибора с этим devaddr; для ТТР (05 07 serial[2] channel) - прибор и устройство STG канала.
        /// </summary>
        static void StoreReadings(dbPowerExtDataContext db, Device loraDev, byte[] bytes)
        {
            // For the ttr profile, BitConverter reads bytes 2-3 as a 16-bit serial and byte 4 is
            // the channel, raised to at least 1. On a little-endian machine, 05 07 0A 00 00 gives
            // serial 10 and channel 1. Other profiles look the device up by a code equal to
            // DevAddr.
            acc_RealDevice real;
            if (loraDev.Profile == LoraProfiles.uart_comm_ttr && bytes.Length >= 5)
                real = CreateRealDev(db, BitConverter.ToInt16(bytes, 2), loraDev, Math.Max((int)bytes[4], 1));
            else
                real = db.qit_acc_RealDevice.FirstOrDefault(r => r.code == loraDev.DevAddr);
            // Only ee1 and elf have a register table; other profiles, or a device without an
            // adapter at logical id 0, write nothing.
            Registers table = loraDev.Profile == LoraProfiles.uart_comm_ee1 ? DravonexPowerHttpServer.SmartOnRegisters
                : loraDev.Profile == LoraProfiles.uart_comm_elf ? DravonexPowerHttpServer.ElfMRegisters : null;
            var adapter = real?.acc_ref_adapterss.FirstOrDefault(a => a.logical_id == 0 && a.adapter != null)?.adapter;
            if (table == null || adapter == null)
                return;
            byte[] payload = bytes.Skip(2).ToArray();
            int[] regs = uplinkRegisters(loraDev.Profile, null);
            var values = new Dictionary<adapter_parameters, double>();
            foreach (int id in regs)
            {
                double value;
                var reg = table.FirstOrDefault(r => r.id == id);
                var par = reg == null ? null : adapter.adapter_parameters.FirstOrDefault(p => p.LOGICAL_ID == reg.logic_id);
                // A register counts only when the table has it, the adapter has a parameter with
                // its logical id and GetValue decodes it. The result is scaled by koeff, so a raw
                // 2305 with koeff 0.1 stores 230.5.
                if (par != null && table.GetValue(payload, regs, id, out value))
                    values[par] = value * reg.koeff;
            }
            if (values.Count == 0)
                return;
            // All values share one record stamped with the current time, and each is stored as
            // both the parameter value and the measured value. One SubmitChanges writes them
            // together.
            var rec = new records(db) { adapters = adapter, RECORD_TIME = DateTime.Now };
            foreach (var v in values)
                new PowerExt.data(db) { KeyIDs = new PowerExt.data.KeyIDsStruct { records = rec, adapter_parameters = v.Key }, PARAM_VALUE = v.Value, MEASURE_VALUE = v.Value };
            db.SubmitChanges();
        }
    }
}
