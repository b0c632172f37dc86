/*
 * Accepts uplink POSTs from a LoRaWAN network server, ignoring them, passing the body to
 * EvaluatePost, or only acknowledging them, depending on the configured protocol. Static helpers
 * serve the uplink processing. One publishes a JSON object to an MQTT broker whose host is derived
 * from the WAN connection address. Another finds or creates the device record for a serial number
 * and its numbered sub-device while holding a shared lock. A third maps a profile and payload to
 * register ids.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;
using System.Net.Http;
using System.Net;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using PowerExt;
using PowerHttpServer.Models;
using PowerHttpServer.Queue;
using MqttLib;
using DevExpress.Xpo;
using PowerCommon;

namespace PowerHttpServer.Controllers
{
    public partial class UplinkController : ApiController
    {
        static uint nn = 0;

        public object Post()
        {// принимает запосы от LoRaWAN сервера
            // With no protocol configured, the request gets 200 OK and its body is never read.
            if (DravonexPowerHttpServer.WanProtokol == LoraWanProtokol.None)
                return Ok();

            // Blocks on the async read so the handler stays synchronous.
            var str_data = Request.Content.ReadAsStringAsync().Result;

            // The body is evaluated only for DravonexLoraWAN; any other protocol just gets 204.
            if (DravonexPowerHttpServer.WanProtokol == LoraWanProtokol.DravonexLoraWAN)
                EvaluatePost(str_data);

            return Request.CreateResponse(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Передача по MQTT
        /// </summary>
        static void SendMqttData(JObject jmqtt)
        {
            // An empty topic setting disables publishing entirely.
            if (string.IsNullOrEmpty(DravonexPowerHttpServer.MqttTopic))
                return;

            string mHost = DravonexPowerHttpServer.WanConnect.Replace("http://", "tcp://").Replace(":8080", "");

            IMqtt mqc = MqttClientFactory.CreateClient(mHost + ":1883", "API");
            mqc.Connect(false);

            // The message is sent with at-least-once delivery and no retain flag. If the connect
            // fails, the method returns without publishing.
            if (mqc.IsConnected)
                mqc.Publish("nema_data", jmqtt.ToString(Newtonsoft.Json.Formatting.None), QoS.AtLeastOnce, false);
            else
                return;

            mqc.Disconnect();

            return;
        }

        /// <summary>
        /// The whole lookup and create sequence runs under the server's lock object, so concurrent
        /// uplinks don't create duplicate records or mix pending changes. The profile copy comes
        /// from the uart_comm_ttr entry, and First throws if that profile isn't configured.
        /// </summary>
        static PowerExt.acc_RealDevice CreateRealDev(dbPowerExtDataContext db, short serial, Device loraDev, int num)
        {// ttp-10 или другие реал дев в этих устройствах
            ProfileDevice profile;

            lock (DravonexPowerHttpServer.This.LockObj)
            {
                profile = new ProfileDevice(DravonexPowerHttpServer.profiles.First(p => p.profile == LoraProfiles.uart_comm_ttr));

                profile.Init(db);

                // Matches an existing record by serial text, or a record with no serial that
                // already carries this DevAddr as its code.
                acc_RealDevice real = db.qit_acc_RealDevice.FirstOrDefault(r => (r.SERIAL_NUM.Trim() == serial.ToString()) || (string.IsNullOrEmpty(r.SERIAL_NUM) && r.code == loraDev.DevAddr));

                if (real == null)
                {
                    real = new acc_RealDevice(db);
                    real.Name = "TTP №" + serial.ToString();
                    real.SERIAL_NUM = serial.ToString();
                    real.code = loraDev.DevAddr;
                    real.DeviceType = profile.devtype;
                }

                // Keeps the code in step with the current DevAddr and fills in a missing serial.
                if (real.code != loraDev.DevAddr)
                    real.code = loraDev.DevAddr;

                if (string.IsNullOrEmpty(real.SERIAL_NUM))
                    real.SERIAL_NUM = serial.ToString();

                devices[] devs = profile.FindDevice(loraDev, real, db);

                // When no devices are found, all pending changes are discarded and null is
                // returned.
                if (devs == null)
                {
                    db.DropChanges();
                    return null;
                }

                // num is 1-based and must be at least 1. For example, with num 3 and two devices
                // found, the array is resized to 3 and slot 2 gets a new device whose ID is
                // "serial-3".
                if (devs.Length < num || devs[num-1] == null)
                {
                    Array.Resize(ref devs, num);
                    devs[num - 1] = profile.NewDevice("ТТР №" + serial.ToString() + " - " + num.ToString(), 1);
                    
                    var ini = new IniFile();
                    ini.SetKeyValue("PROPERTIES", "ID", serial.ToString() + "-" + num.ToString());
                    devs[num - 1].DEVICE_DATA = ini.ToString();

                    // Saves the new device before References links it.
                    db.SubmitChanges();
                }

                var tp = (acc_PostAdress)null;
                // Links the real device to the sub-device at zero-based index num-1 with no post
                // address. On failure, changes are dropped and null is returned.
                if (!profile.References(real, devs[num-1], num - 1, tp))
                {
                    db.DropChanges();
                    return null;
                }

                db.SubmitChanges();

                return real;
            }
        }

        /// <summary>
        /// Returns the register ids to read for a profile. uart_comm_ee1 gets its default list, and
        /// uart_comm_elf gets its defaults or the ids decoded from data. Every other profile gets
        /// an empty array.
        /// </summary>
        public static int[] uplinkRegisters(LoraProfiles profile, byte[] data)
        {
            var regids = new List<int>();

            switch (profile)
            {
                case LoraProfiles.uart_comm_ee1:
                    regids = DravonexPowerHttpServer.SmartOnDefaultRegistrs.ToList();
                    break;

                case LoraProfiles.pulse_counter:
                    break;

                case LoraProfiles.uart_comm_ttr:
                    break;

                case LoraProfiles.uart_comm_elf:
                    
                    if (data == null || data.Length == 0)
                        regids = DravonexPowerHttpServer.ElfMDefaultRegistrs.ToList();
                    else
                    {
                        // Each pair of bytes is read as a UInt16 in machine byte order, so on
                        // little-endian hardware bytes 0x10 0x00 give 16. An odd length makes the
                        // last read throw.
                        for (int i = 0; i < data.Length; i += 2)
                        {
                            var adr = (int)BitConverter.ToUInt16(data, i);

                            var reg = DravonexPowerHttpServer.ElfMRegisters.FirstOrDefault(r => r.id == adr);

                            // One unknown register, or one whose coefficient is effectively zero
                            // (below 1e-05), makes the whole result empty.
                            if (reg == null || Math.Abs(reg.koeff) < 1e-05)
                                return new int[0];

                            regids.Add((int)reg.id);
                        }
                    }

                    break;

                case LoraProfiles.uart_comm_vte:
                    break;
            }

            return regids.ToArray();
        }
    }

    public class Uplink_dataController : ApiController
    {
    }
}
