/*
 * Covers the device endpoints. Creating a LoRa controller registers it on the network server held
 * by f.Lora and stores the real device with its address, type, device and adapter links. Other
 * tests cover the address tree and TP lists, and listing and deleting device and resource types.
 * Rows are seeded through Api.Db() with Api.Uid() in their names, so lookups by name don't pick up
 * rows from other tests.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PowerExt;
using Xunit;

namespace PowerHttpServer.Tests
{
    [Collection("server")]
    public class DevicesApiTests
    {
        readonly ServerFixture f;
        public DevicesApiTests(ServerFixture f) { this.f = f; f.EnsureStarted(); }

        /// <summary>
        /// Type Guid in the braced "B" format that device creation is asked for; the create test
        /// adds the type row if the database lacks it.
        /// </summary>
        internal const string NemaGuid = "{199149C1-09AE-4D68-B72C-C3929B08E3BF}";

        [Fact]
        public void Create_RegistersOnLoraServerAndStoresRealDeviceWithReferences()
        {
            int adr;
            using (var db = Api.Db())
            {
                if (!db.Devices_Type.Any(t => t.Type_Guid == NemaGuid))
                    new Devices_Type(db) { TYPE_NAME = "Контроллер NEMA", Type_Guid = NemaGuid };
                var a = new acc_PostAdress(db) { Name = "Опора " + Api.Uid() };
                db.CommitChanges();
                adr = a.Id_PostAdress;
            }
            // The serial is 16 upper-case hex digits taken from a new Guid, and the network server
            // later knows it as the deveui.
            string serial = Guid.NewGuid().ToString("N").Substring(0, 16).ToUpper(), code = LoraHelp.NewAddr();
            var body = new JObject { ["serial"] = serial, ["code"] = code, ["type"] = NemaGuid, ["appkey"] = Guid.NewGuid().ToString("N"), ["address"] = new JArray(adr) };
            JToken dev = f.Send(HttpMethod.Post, "api/devices/create", f.AdminToken, body).Json();
            Assert.Equal(serial, (string) dev["serial"]);

            // The network server must now hold a device whose deveui matches the serial, ignoring
            // case, and whose node is the code.
            Assert.Contains(f.Lora.Devices, d => string.Equals((string) d["deveui"], serial, StringComparison.OrdinalIgnoreCase) && (string) d["node"] == code);
            // Exactly one downlink must have gone to the new code, with this JSON body on port
            // 201.
            Assert.Equal("{\"devaddr\":\"" + code + "\",\"port\":201,\"data\":\"000400\"}", LoraHelp.Downlinks(f, code).Single()["body"].ToString(Formatting.None));
            using (var db = Api.Db())
            {
                acc_RealDevice real = db.qit_acc_RealDevice.Single(r => r.SERIAL_NUM == serial);
                Assert.Equal((int) dev["id"], real.Id_RealDevice);
                Assert.Equal(adr, real.Post_Address.Id_PostAdress);
                Assert.Equal(NemaGuid, real.DeviceType.Type_Guid);
                Assert.NotNull(real.device);
                // The stored device must reach at least one parameter through its adapter
                // references.
                Assert.NotEmpty(real.acc_ref_adapterss.SelectMany(a => a.acc_ref_parameters));
            }

            // Posting the same body again is refused, because the serial is already taken.
            Assert.Equal(HttpStatusCode.BadRequest, f.Send(HttpMethod.Post, "api/devices/create", f.AdminToken, body).StatusCode);
            body["serial"] = Guid.NewGuid().ToString("N").Substring(0, 16);
            // A fresh serial with the root token is also refused, with 400 rather than 401.
            Assert.Equal(HttpStatusCode.BadRequest, f.Send(HttpMethod.Post, "api/devices/create", f.RootToken, body).StatusCode);
            body.Remove("type");
            Assert.Equal(HttpStatusCode.BadRequest, f.Send(HttpMethod.Post, "api/devices/create", f.AdminToken, body).StatusCode);
            // The refused requests must not have registered this serial on the network server.
            Assert.DoesNotContain(f.Lora.Devices, d => string.Equals((string) d["deveui"], (string) body["serial"], StringComparison.OrdinalIgnoreCase));

            // a serial that is not a deveui, without an app key; a code that is not a devaddr, without session keys
            Assert.Equal(HttpStatusCode.BadRequest, f.Send(HttpMethod.Post, "api/devices/create", f.AdminToken,
                new JObject { ["serial"] = "SN-" + Api.Uid(), ["type"] = NemaGuid, ["address"] = new JArray(adr) }).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, f.Send(HttpMethod.Post, "api/devices/create", f.AdminToken,
                new JObject { ["code"] = "ZZ" + Api.Uid(), ["type"] = NemaGuid, ["address"] = new JArray(adr) }).StatusCode);

            // the network server changes its realm once the device is read back, and again on the call that links it to its
            // node: that call is refused, nothing is stored
            serial = Guid.NewGuid().ToString("N").Substring(0, 16).ToUpper();
            body = new JObject { ["serial"] = serial, ["code"] = LoraHelp.NewAddr(), ["type"] = NemaGuid, ["appkey"] = Guid.NewGuid().ToString("N"), ["address"] = new JArray(adr) };
            string realm = f.Lora.Realm;
            // Log lines are matched by method, path and trailing status. The GET match needs a
            // 200, and the POST match needs a body containing "node" and a 401. Each match appends
            // "-" to Realm at the step named in the comment above.
            Action<string> refuse = line =>
            {
                if (line.StartsWith("GET /api/devices/" + serial) && line.EndsWith("-> 200") || line.StartsWith("POST /api/devices ") && line.Contains("\"node\"") && line.EndsWith("-> 401"))
                    f.Lora.Realm += "-";
            };
            f.Lora.Log += refuse;
            try
            {
                // The create call must fail with 500 once linking is refused.
                Assert.Equal(HttpStatusCode.InternalServerError, f.Send(HttpMethod.Post, "api/devices/create", f.AdminToken, body).StatusCode);
            }
            finally
            {
                // The handler is removed and the realm restored even if the assert fails, so later
                // tests meet the network server unchanged.
                f.Lora.Log -= refuse;
                f.Lora.Realm = realm;
            }
            // The failed create must leave no real device with this serial in the database.
            using (var db = Api.Db())
                Assert.False(db.qit_acc_RealDevice.Any(r => r.SERIAL_NUM == serial));
        }

        [Fact]
        public void AddressTree_RootsWithNextLevel_AndAddressesOfALevel()
        {
            string u = Api.Uid();
            int root;
            using (var db = Api.Db())
            {
                var city = new acc_LevelType(db) { Name = "Город " + u, Socr = "г" };
                // The street level is a child of the city level, and Ленина sits under the city
                // address at that level.
                var street = new acc_LevelType(db) { Name = "Улица " + u, Socr = "ул", LevelType = city };
                var a = new acc_PostAdress(db) { Name = "Энск " + u, LevelType_Id = city };
                new acc_PostAdress(db) { Name = "Ленина", LevelType_Id = street, Parent_Id = a };
                db.CommitChanges();
                root = a.Id_PostAdress;
            }
            string admin = f.AdminToken;
            // The root address must report the name of the level below its own as next_level.
            JToken r = f.Send(HttpMethod.Get, "api/devices/address", admin).Json().Single(x => (int) x["id"] == root);
            Assert.Equal("Улица " + u, (string) r["next_level"]);
            // The type query names a level by its full Name, escaped for the URL, and lists the
            // addresses at that level.
            JToken streets = f.Send(HttpMethod.Get, "api/devices/address?type=" + Uri.EscapeDataString("Улица " + u), admin).Json();
            Assert.Contains("Ленина", (string) streets.Single()["name"]);
        }

        [Fact]
        public void TypesAndResursTypes_ListAndDelete_NonAdministratorRefused()
        {
            string u = Api.Uid();
            int type, res;
            using (var db = Api.Db())
            {
                var t = new Devices_Type(db) { TYPE_NAME = "Тип " + u, Type_Guid = Guid.NewGuid().ToString("B") };
                var rt = new acc_ResursType(db) { Name = "Ресурс " + u };
                db.CommitChanges();
                type = t.ID; res = rt.Id_Resurs;
            }
            string admin = f.AdminToken, root = f.RootToken;
            Assert.Contains(f.Send(HttpMethod.Get, "api/devices/types", admin).Json(), x => (int) x["id"] == type && (string) x["name"] == "Тип " + u);
            Assert.Contains(f.Send(HttpMethod.Get, "api/devices/resurs_types", admin).Json(), x => (int) x["id"] == res && (string) x["name"] == "Ресурс " + u);
            // Deleting with the root token is refused with 400. The admin deletes succeed and drop
            // the items from both lists. A second delete of the same type gives 404.
            Assert.Equal(HttpStatusCode.BadRequest, f.Send(HttpMethod.Delete, "api/devices/types/" + type, root).StatusCode);
            Assert.Equal(HttpStatusCode.OK, f.Send(HttpMethod.Delete, "api/devices/types/" + type, admin).StatusCode);
            Assert.Equal(HttpStatusCode.OK, f.Send(HttpMethod.Delete, "api/devices/resurs_types/" + res, admin).StatusCode);
            Assert.DoesNotContain(f.Send(HttpMethod.Get, "api/devices/types", admin).Json(), x => (int) x["id"] == type);
            Assert.DoesNotContain(f.Send(HttpMethod.Get, "api/devices/resurs_types", admin).Json(), x => (int) x["id"] == res);
            Assert.Equal(HttpStatusCode.NotFound, f.Send(HttpMethod.Delete, "api/devices/types/" + type, admin).StatusCode);
        }

        [Fact]
        public void Tp_ListsAddressesOfTheRootTpLevel()
        {
            string name = "ТП-" + Api.Uid();
            using (var db = Api.Db())
            {
                // Reuses a top-level level type whose Socr is ТП after trimming and upper-casing,
                // or adds one, because api/tp lists addresses of that root level.
                var level = db.qit_acc_LevelType.FirstOrDefault(t => t.Socr.Trim().ToUpper() == "ТП" && t.LevelType == null)
                            ?? new acc_LevelType(db) { Name = "Трансформаторная подстанция", Socr = "ТП" };
                new acc_PostAdress(db) { Name = name, LevelType_Id = level };
                db.CommitChanges();
            }
            // api/tp is called without a token.
            Assert.Contains(f.Send(HttpMethod.Get, "api/tp").Json(), x => (string) x["name"] == name);
        }
    }
}
