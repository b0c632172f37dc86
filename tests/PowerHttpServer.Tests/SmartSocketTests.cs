/*
 * Tests the smart socket endpoints. Socket seeds an address, a group, an optional schedule whose
 * file is File, and a device, then optionally registers it with the LoRa server as a node.
 * Addresses come from LoraHelp.NewAddr, so rows and downlinks of different tests do not mix. The
 * schedule-control tests start the request on a background task because it blocks until the device
 * answers. The test waits for the downlink, posts an uplink reply through the LoRa server, and
 * then reads the result. Tests that shorten WaitResponce restore it in finally.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PowerExt;
using PowerHttpServer.Models;
using Xunit;

namespace PowerHttpServer.Tests
{
    [Collection("server")]
    public class SmartSocketTests
    {
        const string SocketGuid = "{04058D73-AACD-4912-B726-1B9436534C7D}";
        /// <summary>
        /// The schedule file stored with each group; Timing computes the CRCs expected in the
        /// device's answer from the same bytes.
        /// </summary>
        static readonly byte[] File = Encoding.ASCII.GetBytes("2020-01-01;1\r\n2020-01-02;1\r\n1;18:00;1\r\n1;06:00;0\r\n");
        readonly ServerFixture f;
        public SmartSocketTests(ServerFixture f) { this.f = f; f.EnsureStarted(); }

        /// <summary>A smart socket on an address of its own; with a group whose schedule is File; on the LoRa server as a node.</summary>
        int Socket(string dev, bool schedule = true, bool node = true)
        {
            using (var db = Api.Db())
            {
                var adr = new acc_PostAdress(db) { Name = "Розетки " + dev };
                // The group address is "01" plus dev without its first two characters: dev
                // "0B12AB34" gives "0112AB34".
                var grp = new acc_groups(db) { Name = "Группа " + dev, devaddr = "01" + dev.Substring(2), nwskey = "11", appskey = "22" };
                if (schedule)
                    new schedules(db) { name = "Расписание " + dev, group = grp, file = File, date = DateTime.Today, event_count = 2 };
                var real = new acc_RealDevice(db) { Name = "Розетка " + dev, SERIAL_NUM = "SN" + dev, code = dev, DeviceType = LoraHelp.DevType(db, SocketGuid), Post_Address = adr, group = grp, old_group = grp };
                db.SubmitChanges();
                if (node)
                    Assert.True(DravonexPowerHttpServer.digest.SetDevice(new Device { DevAddr = dev, DevEUI = "SN" + dev, Profile = LoraProfiles.smart_socket }));
                return real.Id_RealDevice;
            }
        }

        [Fact]
        public void ListsAddressesModelsGroupsAndSchedules()
        {
            string dev = LoraHelp.NewAddr();
            Socket(dev);
            int adrId, modId;
            string full;
            using (var db = Api.Db())
            {
                var real = db.qit_acc_RealDevice.First(r => r.code == dev);
                adrId = real.Post_Address.Id_PostAdress;
                full = real.Post_Address.ToFullString();
                var mod = new modifications(db) { name = "Модель" + dev, device_type = real.DeviceType };
                new modification_user_field_values(db) { modification = mod, value_text = "Завод " + dev, definition = new modification_user_field_definition(db) { field_name = "Производитель" } };
                db.SubmitChanges();
                modId = mod.id;
            }
            var list = JArray.Parse(f.Get("api/smartsockets"));
            Assert.Contains(list, s => (string)s["devaddr"] == dev && (string)s["serial"] == "SN" + dev);
            Assert.Contains("Розетки " + dev, f.Get("api/smartsockets/addresses?id=" + adrId));
            // The addresses endpoint takes either the numeric id or the escaped full address
            // string.
            Assert.Contains("Розетки " + dev, f.Get("api/smartsockets/addresses?id=" + Uri.EscapeDataString(full)));
            var byId = JArray.Parse(f.Get("api/smartsockets/model?id=" + modId));
            Assert.Equal("Завод " + dev, (string)byId.Single()["producer"]);
            // The model is found by a lowercase part of its name: "модель" plus the first four
            // characters of dev.
            Assert.Contains(JArray.Parse(f.Get("api/smartsockets/model?id=" + Uri.EscapeDataString("модель" + dev.Substring(0, 4)))), m => (int)m["id"] == modId);
            Assert.Contains(JArray.Parse(f.Get("api/smartsockets/multicast")), m => (string)m["name"] == "Группа " + dev && (string)m["nwkskey"] == "11");
            // count_event carries the event_count of 2 given in Socket, and devices lists the one
            // socket in the group.
            var sched = JArray.Parse(f.Get("api/smartsockets/schedule")).Single(s => (string)s["name"] == "Расписание " + dev);
            Assert.Equal(2, (int)sched["count_event"]);
            Assert.Equal("Розетка " + dev, (string)sched["devices"].Single()["name"]);
        }

        [Fact]
        public void AddressTree_AddKeepsFilledChildren_ToListGivesAddresses()
        {
            string u = LoraHelp.NewAddr();
            using (var db = Api.Db())
            {
                var city = new acc_PostAdress(db) { Name = "Город " + u };
                var street = new acc_PostAdress(db) { Name = "Улица " + u, Parent_Id = city };
                var house = new acc_PostAdress(db) { Name = "Дом " + u, Parent_Id = street };
                var point = new acc_Point(db) { Name = "Точка " + u, Id_Adress = house };
                db.SubmitChanges();
                var tree = new ObjectsTree(city);
                tree.FillTree();
                // After FillTree and Add, the city holds the street and the point, in that order.
                // ToList yields only the address chain, without the point.
                tree.Add(new ObjectsTree(point));
                Assert.Equal(new[] { "Улица " + u, "Точка " + u }, tree.childrens.Select(c => c.Name));
                Assert.Equal(new[] { "Город " + u, "Улица " + u, "Дом " + u }, tree.ToList().Select(a => a.Name));
                // as api/smartsockets/addresses builds it: a root wrapping a string, a chain per address
                var root = new ObjectsTree("");
                root.AddLeaf(house);
                Assert.Equal(new[] { "Город " + u, "Улица " + u, "Дом " + u }, root.ToList().Select(a => a.Name));
                Assert.Equal(new[] { "Город " + u, "Улица " + u, "Дом " + u }, new DataTree(root).ToAddressList().Select(a => a.Name));
            }
        }

        [Fact]
        public void ServiceTypesAndEventsOnMonth()
        {
            string dev = LoraHelp.NewAddr();
            int id = Socket(dev, node: false);
            using (var db = Api.Db())
            {
                var type = new acc_EventType(db) { Name = "Замена лампы " + dev };
                var real = db.GetObjectByKey<acc_RealDevice>(id);
                // The event gets a start but no end, so its grouped form has a null end_date.
                new acc_realdevice_history(db) { event_type = type, device = real, event_begin = new DateTime(2019, 3, 14, 10, 0, 0) };
                db.SubmitChanges();
                // not ended yet, so no end date
                Assert.Null(new GroupedEvents(real, db.QueryInTransaction<acc_realdevice_history>().Where(h => h.device == real).GroupBy(h => h.device).Single()).events.Single().end_date);
            }
            Assert.Contains(JArray.Parse(f.Get("api/smartsockets/servicetypes")), t => (string)t["name"] == "Замена лампы " + dev);
            // A day later in the same month lists the day the event began.
            Assert.Contains(new DateTime(2019, 3, 14).ToShortDateString(), JArray.Parse(f.Get("api/smartsockets/events_on_month?id=2019-03-20")).Select(t => (string)t));
            // An id that is not a date is refused with Forbidden.
            f.Get("api/smartsockets/events_on_month?id=nodate", HttpStatusCode.Forbidden);
        }

        [Fact]
        public void NewMulticast_CreatesChannelOnNetworkServer()
        {
            HttpResponseMessage r = f.Send(HttpMethod.Put, "api/smartsockets/newmulticast", f.AdminToken, new JObject());
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            var mc = LoraHelp.Json(r);
            string addr = (string)mc["multicast_devaddr"];
            // The new multicast address is "01" plus six upper-case hex digits, and the LoRa
            // server must hold a channel with the same address and appskey.
            Assert.Matches("^01[0-9A-F]{6}$", addr);
            Assert.Contains(f.Lora.MulticastChannels, c => (string)c["devaddr"] == addr && (string)c["appskey"] == (string)mc["appskey"]);
        }

        [Fact]
        public void ScheduleControl_ReadsCrcFromDeviceUplink_MatchClearsOldGroup()
        {
            string dev = LoraHelp.NewAddr();
            int id = Socket(dev);
            var timing = new Timing(File);
            ushort crc = timing.CalculateCRC();
            // Runs in the background because the endpoint waits for the device's answer before it
            // replies.
            Task<HttpResponseMessage> call = Task.Run(() => f.Send(HttpMethod.Get, "api/smartsockets/schedulecontrol/" + id, f.AdminToken));
            Assert.True(LoraHelp.WaitFor(() => LoraHelp.Downlinks(f, dev).Length == 1));
            Assert.StartsWith("0B0F0100F30A00", (string)LoraHelp.Downlinks(f, dev)[0]["body"]["data"]);
            // The CRC goes low byte first: 0x1234 gives "3412". It is followed by the mask CRC and
            // "01", read back as scene_count_in_device 1.
            f.Lora.PostUplink(dev, 3, "0B0FF30A00" + (crc & 0xFF).ToString("X2") + (crc >> 8).ToString("X2") + timing.CalculateMaskCRC().ToString("X2") + "01");
            HttpResponseMessage r = call.Result;
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            var res = LoraHelp.Json(r);
            Assert.Equal(crc, (ushort)res["full_crc_in_device"]);
            // Equal CRCs are the match that clears the device's old_group.
            Assert.Equal((int)res["full_crc"], (int)res["full_crc_in_device"]);
            Assert.Equal(1, (int)res["scene_count_in_device"]);
            using (var db = Api.Db())
                Assert.Null(db.GetObjectByKey<acc_RealDevice>(id).old_group);
        }

        [Fact]
        public void SocketQueue_AnsweredCommandLeavesAtOnceAfterItsAnswerIsTaken_UnansweredWaitsItsTime()
        {
            string dev = LoraHelp.NewAddr(), silent = LoraHelp.NewAddr();
            Socket(dev);
            Socket(silent);
            // Reads the queue count under its lock, the same lock the queue's users take.
            Func<bool> empty = () => { lock (SmartSocketModel.queue) return SmartSocketModel.queue.Count == 0; };
            Assert.True(SmartSocketModel.SendCommand(DravonexPowerHttpServer.digest.GetDevices(dev)[0], ESmart_Command.Read_schedule_crc, 0, 0, true));
            Assert.True(LoraHelp.WaitFor(() => LoraHelp.Downlinks(f, dev).Length == 1));
            f.Lora.PostUplink(dev, 3, "0B0FF30A0400000000");
            lock (SmartSocketModel.answers)     // taken by its reader, as ScheduleControl does
                SmartSocketModel.answers.RemoveAll(a => a.DevAddr == dev);
            Assert.True(LoraHelp.WaitFor(empty, 5));    // not after WaitResponse (30 s)

            ushort old = DravonexPowerHttpServer.WaitResponce;
            try
            {
                // With a 2 s wait, the unanswered command is still queued after 1 s and gone
                // within 5 s.
                DravonexPowerHttpServer.WaitResponce = 2;
                Assert.True(SmartSocketModel.SendCommand(DravonexPowerHttpServer.digest.GetDevices(silent)[0], ESmart_Command.Read_schedule_crc, 0, 0, true));
                Assert.True(LoraHelp.WaitFor(() => LoraHelp.Downlinks(f, silent).Length == 1));
                Thread.Sleep(1000);
                Assert.False(empty());
                Assert.True(LoraHelp.WaitFor(empty, 5));
            }
            finally { DravonexPowerHttpServer.WaitResponce = old; }
        }

        [Fact]
        public void ScheduleControl_ErrorAnswerNoAnswerAndNotFound()
        {
            string dev = LoraHelp.NewAddr(), silent = LoraHelp.NewAddr();
            int id = Socket(dev), silentId = Socket(silent), noSchedule = Socket(LoraHelp.NewAddr(), schedule: false), noNode = Socket(LoraHelp.NewAddr(), node: false);
            Task<HttpResponseMessage> call = Task.Run(() => f.Send(HttpMethod.Get, "api/smartsockets/schedulecontrol/" + id, f.AdminToken));
            Assert.True(LoraHelp.WaitFor(() => LoraHelp.Downlinks(f, dev).Length == 1));
            // This answer differs from the one built from File, so the call fails with "ошибка в
            // данных".
            f.Lora.PostUplink(dev, 3, "0B0FF30A0400000000");
            Assert.Equal(HttpStatusCode.Forbidden, call.Result.StatusCode);
            Assert.Contains("ошибка в данных", call.Result.Content.ReadAsStringAsync().Result);
            call = Task.Run(() => f.Send(HttpMethod.Get, "api/smartsockets/schedulecontrol/" + id, f.AdminToken));
            // The second request sends a second downlink to the same device, so the count is now
            // 2. A cut-short uplink is also refused.
            Assert.True(LoraHelp.WaitFor(() => LoraHelp.Downlinks(f, dev).Length == 2));
            f.Lora.PostUplink(dev, 3, "0B0FF30A");
            Assert.Equal(HttpStatusCode.Forbidden, call.Result.StatusCode);

            ushort old = DravonexPowerHttpServer.WaitResponce;
            try
            {
                // A 1 s wait makes the no-answer case end quickly.
                DravonexPowerHttpServer.WaitResponce = 1;
                Assert.Contains("Не получен ответ", f.Get("api/smartsockets/schedulecontrol/" + silentId, HttpStatusCode.Forbidden));
            }
            finally { DravonexPowerHttpServer.WaitResponce = old; }
            // Unknown id, missing schedule and missing LoRa node each give NotFound with their own
            // message.
            Assert.Contains("Не найдено устройство в БД", f.Get("api/smartsockets/schedulecontrol/999999", HttpStatusCode.NotFound));
            Assert.Contains("Не найдено расписание", f.Get("api/smartsockets/schedulecontrol/" + noSchedule, HttpStatusCode.NotFound));
            Assert.Contains("Не найдено устройство в Lora-сервере", f.Get("api/smartsockets/schedulecontrol/" + noNode, HttpStatusCode.NotFound));
        }
    }
}
