/*
 * Tests the user HTTP API against the shared server fixture. The first test builds a customer, a
 * parent address with a child address, a point, a resource supply and two devices at the child
 * address. It then adds an account linked to that customer and checks each user route's answer
 * with that account's token. The second test creates a power device with a fixed CLSID, posts an
 * operation twice and waits each time until the device leaves ActiveDevList. It then expects the
 * operation log to fail with 500 and, without a token, with 401. Api holds shared helpers for
 * unique names, data contexts, JSON answers, accounts and polling.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using PowerCommon;
using PowerExt;
using Xunit;

namespace PowerHttpServer.Tests
{
    [Collection("server")]
    public class UserApiTests
    {
        readonly ServerFixture f;
        public UserApiTests(ServerFixture f) { this.f = f; f.EnsureStarted(); }

        [Fact]
        public void UserRoutes_GiveTheUsersCustomerAddressesSuppliesAndDevices()
        {
            // A unique suffix keeps this run's names and serial numbers apart from earlier rows.
            string u = Api.Uid(), login;
            int cust, adr1, supply, dev2;
            using (var db = Api.Db())
            {
                var c = new customers(db) { Name = "Потребитель " + u, IsPerson = false };
                var a1 = new acc_PostAdress(db) { Name = "Улица " + u };
                // a2 is a child of a1; the devices sit at a2 while the point sits at a1, so the
                // address-filtered queries on a1 still find them.
                var a2 = new acc_PostAdress(db) { Name = "Дом " + u, Parent_Id = a1 };
                var p = new acc_Point(db) { Name = "Точка " + u, Id_cusromer = c, Id_Adress = a1 };
                var r = new acc_AP_Resurs(db) { Id_ResursType = new acc_ResursType(db) { Name = "Вода " + u }, Id_acc_Point = p };
                var d1 = new acc_RealDevice(db) { Name = "Счетчик 1 " + u, SERIAL_NUM = u + "1", Post_Address = a2 };
                var d2 = new acc_RealDevice(db) { Name = "Счетчик 2 " + u, SERIAL_NUM = u + "2", Post_Address = a2 };
                new acc_Devices(db) { resurs = r, real_device = d1 };
                new acc_Devices(db) { resurs = r, real_device = d2 };
                // Account type 3 is the one the user route reports with role "mo".
                login = Api.NewUser(db, 3, c).Login;
                db.CommitChanges();
                // The IDs are read after CommitChanges and used to check the answers.
                cust = c.CustomerID; adr1 = a1.Id_PostAdress; supply = r.Id_AP_Resurs; dev2 = d2.Id_RealDevice;
            }
            // NewUser stores the password "pw".
            string token = f.Login(login, "pw");

            JToken user = f.Send(HttpMethod.Get, "api/user", token).Json();
            Assert.Equal(login, (string) user["Username"]);
            Assert.Equal("mo", (string) user["Role"]);
            Assert.Equal("Потребитель " + u, (string) user["customer"]);

            // The device tree is only searched for names, so it is read as plain text.
            string tree = f.Send(HttpMethod.Get, "api/user/devices", token).Content.ReadAsStringAsync().Result;
            Assert.Contains("Счетчик 1 " + u, tree);
            Assert.Contains("Счетчик 2 " + u, tree);
            JArray one = (JArray) f.Send(HttpMethod.Get, "api/user/devices/" + dev2, token).Json();
            Assert.Equal(dev2, (int) Assert.Single(one)["id"]);

            JArray supplies = (JArray) f.Send(HttpMethod.Get, "api/user/supplies", token).Json();
            JToken st = Assert.Single(supplies);
            Assert.Equal("Вода " + u, (string) st["supply_name"]);
            Assert.Equal(supply, (int) Assert.Single(st["supplies"])["SupplyId"]);

            JArray customers = (JArray) f.Send(HttpMethod.Get, "api/user/customers", token).Json();
            Assert.Equal(cust, (int) Assert.Single(customers)["customer_id"]);
            JArray addresses = (JArray) f.Send(HttpMethod.Get, "api/user/addresses?address_id=" + adr1, token).Json();
            Assert.Equal(cust, (int) Assert.Single(addresses)["customer_id"]);
            Assert.Contains("Счетчик 1 " + u, f.Send(HttpMethod.Get, "api/user/devices?address_id=" + adr1, token).Json().ToString());
            // an address that is not in the database: nothing found
            HttpResponseMessage none = f.Send(HttpMethod.Get, "api/user/customers?address_id=" + int.MaxValue, token);
            // For an unknown address the customers route answers 200 with an empty body, while the
            // addresses route gives an empty JSON array.
            Assert.Equal(HttpStatusCode.OK, none.StatusCode);
            Assert.Equal("", none.Content.ReadAsStringAsync().Result);
            Assert.Empty(f.Send(HttpMethod.Get, "api/user/addresses?address_id=" + int.MaxValue, token).Json());
        }

        [Fact]
        public void Operations_WithoutDriver_AnswerAndReleaseTheDevice_NoLogGives500()
        {
            // The device is created through the storage object, and its ID is read after Update
            // has stored it.
            IDevice dev = DravonexPowerHttpServer.Stg.Devices.CreateDevice();
            dev.CLSID = "{199149C1-09AE-4D68-B72C-C3929B08E3BF}";
            ((IPowerDataObject) dev).Name = "Операции " + Api.Uid();
            ((IPowerDataObject) dev).Update();
            int id = ((IPowerDataObject) dev).ID;
            string token = f.AdminToken;
            var op = new JObject { ["OpType"] = 1, ["Options"] = "" };
            // The second post succeeds only because the first operation released the device from
            // ActiveDevList.
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(HttpStatusCode.OK, f.Send(HttpMethod.Post, "api/user/operations/" + id, token, op).StatusCode);
                // Api.WaitFor fails the test with "timeout" if the device stays active for 15
                // seconds.
                Api.WaitFor(() => !DravonexPowerHttpServer.ActiveDevList.ContainsKey(id));
            }
            HttpResponseMessage log = f.Send(HttpMethod.Get, "api/user/operationlog/" + id + "/1", token);
            Assert.Equal(HttpStatusCode.InternalServerError, log.StatusCode);
            Assert.Contains("Нет лога", log.Content.ReadAsStringAsync().Result);
            // The same request without a token is refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, f.Send(HttpMethod.Get, "api/user/operationlog/" + id + "/1").StatusCode);
        }
    }

    static class Api
    {
        /// <summary>
        /// Eight hex digits from a new GUID.
        /// </summary>
        public static string Uid() { return Guid.NewGuid().ToString("N").Substring(0, 8); }

        public static dbPowerExtDataContext Db() { return dbPowerExtDataContext.PowerExt(DravonexPowerHttpServer.Stg); }

        /// <summary>
        /// Asserts success first, with the status code and body as the failure message, then parses
        /// the body.
        /// </summary>
        public static JToken Json(this HttpResponseMessage r)
        {
            string s = r.Content.ReadAsStringAsync().Result;
            Assert.True(r.IsSuccessStatusCode, (int) r.StatusCode + " " + s);
            return JToken.Parse(s);
        }

        /// <summary>An account with the password "pw", stored as the start code stores it</summary>
        public static user_accounts NewUser(dbPowerExtDataContext db, short type, customers c = null)
        {
            // The password is the Base64 text of the MD5 hash of the ASCII bytes of "pw".
            return new user_accounts(db)
            {
                Login = "user" + Uid(), account_type = type, customer = c,
                Password = Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes("pw")))
            };
        }

        /// <summary>
        /// Unlike Ui.WaitFor, it pumps no messages and fails through an assertion rather than
        /// returning false.
        /// </summary>
        public static void WaitFor(Func<bool> done, int seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timeout");
                Thread.Sleep(50);
            }
        }
    }
}
