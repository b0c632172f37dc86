/*
 * Exercises the Ixlavia device and CML routes against the shared server, using rows it writes
 * straight into the database. Tree builds a three-level address tree with one controller on the
 * middle address. Every name carries a fresh devaddr from LoraHelp.NewAddr, so each test finds its
 * own rows among leftovers. The tests call the routes through f.Get, which also takes the expected
 * status, and compare the text or JSON. Some tests also use the Lora network server behind f.Lora,
 * a separate registration server, or a scheduler file beside the program, and they stop or delete
 * these in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using PowerExt;
using Xunit;

namespace PowerHttpServer.Tests
{
    [Collection("server")]
    public class IxlaviaTests
    {
        /// <summary>
        /// Device type GUIDs passed to LoraHelp.DevType, which finds or creates the type. NemaGuid
        /// is Tree's default, and CmlGuid gives the type the CML time route accepts.
        /// </summary>
        const string NemaGuid = "{199149C1-09AE-4D68-B72C-C3929B08E3BF}", CmlGuid = "{BF56CAB0-9867-4CB4-AF0A-3A22A2A45DFA}";
        readonly ServerFixture f;
        public IxlaviaTests(ServerFixture f) { this.f = f; f.EnsureStarted(); }

        /// <summary>Root address, a child, a grandchild; a controller of type guid on the child; ids root, child, grandchild.</summary>
        int[] Tree(string dev, string guid = NemaGuid)
        {
            // One context and one SubmitChanges insert all five rows, and the ids are read only
            // after that.
            using (var db = Api.Db())
            {
                var root = new acc_PostAdress(db) { Name = "Город " + dev };
                // Only the middle address has coordinates, and the device is placed on it, so the
                // device's location comes from here.
                var child = new acc_PostAdress(db) { Name = "Улица " + dev, Parent_Id = root, Latitude = 55.75, Longitude = 37.61 };
                var grand = new acc_PostAdress(db) { Name = "Опора " + dev, Parent_Id = child };
                // SERIAL_NUM is "QR" plus the devaddr, and code is the devaddr itself. The load
                // test finds the device by the serial, and the routes report the code.
                new acc_RealDevice(db) { Name = "Контроллер " + dev, SERIAL_NUM = "QR" + dev, code = dev, DeviceType = LoraHelp.DevType(db, guid), Post_Address = child };
                db.SubmitChanges();
                return new[] { root.Id_PostAdress, child.Id_PostAdress, grand.Id_PostAdress };
            }
        }

        [Fact]
        public void AddressesTreeAndLocations()
        {
            string dev = LoraHelp.NewAddr();
            Tree(dev);
            // The tree answer is searched as plain text, because trees left by other tests appear
            // in it too.
            string tree = f.Get("api/ixlavia_device/addresses");
            Assert.Contains("Город " + dev, tree);
            Assert.Contains("Опора " + dev, tree);
            Assert.Contains("Контроллер " + dev, tree);
            // Single picks this test's device by devaddr. Its lat of 55.75 comes from the middle
            // address the device sits on.
            var loc = JArray.Parse(f.Get("api/ixlavia_device/locations")).Single(l => (string)l["devaddr"] == dev);
            Assert.Equal(55.75, (double)loc["lat"]);
        }

        [Fact]
        public void Load_RegistersEachDeviceOnRegistrationServer_ReportsOthers()
        {
            string dev = LoraHelp.NewAddr();
            Tree(dev);
            // A registration server started for this test, with the login reg and password
            // reg-pass that the load calls must present; it is stopped in finally.
            var reg = new RegistrationApi.RegistrationApiServer(0, "reg", "reg-pass").Start();
            try
            {
                // Each call posts the same text body to load/1, with the registration server's
                // address and the extra query string q.
                Func<string, HttpResponseMessage> load = q =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, f.BaseUrl + "api/ixlavia_device/load/1?address=" + reg.Address + q)
                    { Content = new StringContent("qr" + dev + ";55.5;37.5\nNOPE" + dev + ";1;2\nbad;x;y\nshort;1\n\n", Encoding.UTF8, "text/plain") };
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", f.AdminToken);
                    return f.Http.SendAsync(req).Result;
                };
                HttpResponseMessage r = load("&user=reg&pass=reg-pass");
                Assert.Equal(HttpStatusCode.OK, r.StatusCode);
                var failed = JArray.Parse(r.Content.ReadAsStringAsync().Result).Select(t => (string)t).ToArray();
                // Only the first line is absent from the answer. The unknown serial is reported
                // with a prefix, and the other lines come back as sent, in input order.
                Assert.Equal(new[] { "не найден в БД - NOPE" + dev + ";1;2", "bad;x;y", "short;1", "" }, failed);
                JObject device = reg.Devices.Single(d => (string)d["devaddr"] == dev);
                // The registered device gets the profile of the Nema type and the latitude 55.5
                // from its line, not the 55.75 from its address.
                Assert.Equal("ixlavia_nema_v2", (string)device["profile"]);
                Assert.Equal(55.5, (double)device["lat"]);
                // A wrong password gives 403, and an extra unknown query parameter gives 400.
                Assert.Equal(HttpStatusCode.Forbidden, load("&user=reg&pass=wrong").StatusCode);
                Assert.Equal(HttpStatusCode.BadRequest, load("&user=reg&pass=reg-pass&other=1").StatusCode);
            }
            finally { reg.Stop(); }
        }

        [Fact]
        public void InGroupAll_CreatesGroupChannel_MulticastStatusKnowsIt()
        {
            string dev = LoraHelp.NewAddr();
            int[] ids = Tree(dev);
            // Passing the root id makes the whole tree one group; the answer's data field holds
            // the new group devaddr.
            string code = (string)JObject.Parse(f.Get("api/ixlavia_device/in_group/all/" + ids[0]))["data"];
            // Group addresses are "01" plus six upper-case hex digits, unlike the "0A" device
            // addresses that NewAddr makes.
            Assert.Matches("^01[0-9A-F]{6}$", code);
            // The group channel must exist on the Lora server with the profile of the device below
            // it.
            Assert.Contains(f.Lora.MulticastChannels, c => (string)c["devaddr"] == code && (string)c["profiles"][0] == "ixlavia_nema_v2");
            using (var db = Api.Db())
                Assert.Equal(code, db.GetObjectByKey<acc_PostAdress>(ids[0]).Code);
            Assert.NotNull(JObject.Parse(f.Get("api/ixlavia_device/multicast_status/" + code))["auto_mode"]);
            // A unicast devaddr is refused with 400, and so is an address id that does not exist.
            Assert.Contains("devaddr не Multicast", f.Get("api/ixlavia_device/multicast_status/" + dev, HttpStatusCode.BadRequest));
            f.Get("api/ixlavia_device/in_group/all/999999", HttpStatusCode.BadRequest);
        }

        [Fact]
        public void GroupData_ChildrenOrWholeSubtreeWithDevices()
        {
            string dev = LoraHelp.NewAddr();
            int[] ids = Tree(dev);
            // Without all, the root comes back with its direct children only: one child with its
            // device, and no child key of its own.
            var near = JArray.Parse(f.Get("api/ixlavia_device/group_data/" + ids[0])).Single();
            JToken child = near["child"].Single();
            Assert.Equal("Улица " + dev, (string)child["name"]);
            Assert.Equal(dev, (string)child["devices"].Single()["devaddr"]);
            Assert.Null(child["child"]);
            // With all, the whole subtree is nested, down to the grandchild under the child.
            var all = JArray.Parse(f.Get("api/ixlavia_device/group_data/all/" + ids[0])).Single();
            Assert.Equal("Опора " + dev, (string)all["child"].Single()["child"].Single()["name"]);
            f.Get("api/ixlavia_device/group_data/999999", HttpStatusCode.BadRequest);
        }

        [Fact]
        public void Sheduler_OnAndOffTimesOfDayFromFile()
        {
            // The route reads current_scheduler.csv beside the program. The test refuses to run
            // over an existing file and deletes its own file in finally.
            string file = Path.Combine(Application.StartupPath, "current_scheduler.csv");
            Assert.False(System.IO.File.Exists(file));
            // Lines are date;time;flag;x;percent. As the asserts below show, the row with flag 1
            // gives the on time and the row with 0 the off time.
            System.IO.File.WriteAllLines(file, new[] { "2020-03-05;06:30;0;x;0%", "2020-03-05;18:10;1;x;80%" });
            try
            {
                // The query's year, 2021, differs from the file's 2020, yet both rows are found.
                var res = JObject.Parse(f.Get("api/ixlavia_device/sheduler/2021-03-05"));
                Assert.Equal("18:10:00", (string)res["time_on"]);
                Assert.Equal("06:30:00", (string)res["time_off"]);
                // A date that does not parse is refused with 400.
                f.Get("api/ixlavia_device/sheduler/nodate", HttpStatusCode.BadRequest);
            }
            finally { System.IO.File.Delete(file); }
        }

        [Fact]
        public void CmlTime_AnswerComesThroughActivityEvent_UnknownOrWrongTypeRefused()
        {
            string dev = LoraHelp.NewAddr(), nema = LoraHelp.NewAddr();
            Tree(dev, CmlGuid);
            Tree(nema);
            // The time call blocks until the device answers, so it runs on a task while the test
            // plays the device.
            Task<string> call = Task.Run(() => f.Get("api/ixlavia_cml/time/" + dev));
            // A single downlink with data "0c" is the time request sent to dev.
            Assert.True(LoraHelp.WaitFor(() => LoraHelp.Downlinks(f, dev).Length == 1));
            Assert.Equal("0c", (string)LoraHelp.Downlinks(f, dev)[0]["body"]["data"]);
            // The uplink on port 13 answers the request. The call's data field must equal that
            // time formatted with "G", in the same culture on both sides.
            f.Lora.PostUplink(dev, 13, "00301512131226");
            Assert.Equal(new DateTime(2026, 12, 13, 12, 15, 30).ToString("G"), (string)JObject.Parse(call.Result)["data"]);
            // A second request, answered with "01": the route gives 403 with the device's error
            // text.
            call = Task.Run(() => f.Get("api/ixlavia_cml/time/" + dev, HttpStatusCode.Forbidden));
            Assert.True(LoraHelp.WaitFor(() => LoraHelp.Downlinks(f, dev).Length == 2));
            f.Lora.PostUplink(dev, 13, "01");
            Assert.Contains("Устройсво вернуло ошибку", call.Result);
            // An unknown devaddr and a device of the Nema type are both refused with 400.
            Assert.Contains("Не найдено устройство с devaddr", f.Get("api/ixlavia_cml/time/0B000000", HttpStatusCode.BadRequest));
            Assert.Contains("не поддерживаемого типа", f.Get("api/ixlavia_cml/time/" + nema, HttpStatusCode.BadRequest));
        }
    }
}
