/*
 * Integration tests that drive the v2 HTTP API against a running server and check the results both
 * over HTTP and by reading the store directly through a dbPowerv2 session. Each test first sets
 * the authority flag on the Root account, then uses Root's token, and Admin's token in the
 * permissions test, to create object types, objects, parameter values and permissions. Assertions
 * cover JSON bodies and status codes. Direct database sessions set up rows the API is not used for
 * and confirm that deletes and rejected creates leave the store as expected.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using PowerHttpServer.Models;
using SQLDriver2;
using Xunit;

namespace PowerHttpServer.Tests
{
    /// <summary>
    /// xUnit runs classes in the same collection one after another, which matters here because
    /// these tests change shared accounts and rows.
    /// </summary>
    [Collection("server")]
    public class V2ApiTests
    {
        readonly ServerFixture f;
        /// <summary>
        /// xUnit builds a new instance for each test, so EnsureStarted is called before every test.
        /// </summary>
        public V2ApiTests(ServerFixture f) { this.f = f; f.EnsureStarted(); }

        /// <summary>
        /// Opens a session with the server's own storage settings, so tests read and write the same
        /// data the server serves; callers dispose it with using.
        /// </summary>
        static dbPowerv2 V2() { return new dbPowerv2((dbPowerv2.ServerTypes) DravonexPowerHttpServer.Stg.SType, DravonexPowerHttpServer.Stg.Storage); }

        /// <summary>Root gets the v2 administrator flag (authority)</summary>
        string RootWithAuthority()
        {
            using (var db = V2())
            {
                // First throws if there is no Root account; setting the flag again on a later test
                // is harmless.
                db.QueryInTransaction<user_accounts>().First(u => u.Login == "Root").authority = true;
                // The commit must happen before the token is used, or the server would not see the
                // flag.
                db.commit();
            }
            return f.RootToken;
        }

        [Fact]
        public void Objects_TypeThenObjectThenValue_RoundTrip()
        {
            string root = RootWithAuthority(), u = Api.Uid();
            var type = new JObject { ["name"] = "Тип " + u, ["parameters"] = new JArray(new JObject { ["name"] = "Мощность", ["type"] = "constant" }) };
            int typeId = (int) f.Send(HttpMethod.Post, "apiv2/objects/type", root, type).Json()["type_id"];
            JToken added = f.Send(HttpMethod.Put, "apiv2/objects/type/" + typeId, root,
                new JObject { ["parameters"] = new JArray(new JObject { ["name"] = "Ток", ["type"] = "updated" }) }).Json();
            // The PUT adds a parameter, and the response lists all of the type's parameters: the
            // original Мощность plus the new Ток.
            Assert.Equal(2, added.Count());
            JToken t = f.Send(HttpMethod.Get, "apiv2/objects/type/" + typeId, root).Json();
            Assert.Equal("Тип " + u, (string) t["name"]);
            // Parameter ids are read as long, while type ids are read as int.
            long par = (long) t["parameters"].First(p => (string) p["name"] == "Мощность")["parameter_id"];
            Assert.Contains(f.Send(HttpMethod.Get, "apiv2/objects/type", root).Json(), x => (int) x["type_id"] == typeId);

            long id = (long) f.Send(HttpMethod.Post, "apiv2/objects", root, new JObject { ["name"] = "Объект " + u, ["type_id"] = typeId }).Json()["object_id"];
            JToken put = f.Send(HttpMethod.Put, "apiv2/objects/" + id, root,
                new JObject { ["label"] = "Метка", ["parameters"] = new JArray(new JObject { ["parameter_id"] = par, ["value"] = "42" }) }).Json();
            // The response is expected to hold exactly one parameter carrying one value, the "42"
            // just written.
            Assert.Equal("42", (string) put["parameters"].Single()["values"].Single()["value"]);
            // a value written right after gets a later time, so it is the current one
            f.Send(HttpMethod.Put, "apiv2/objects/" + id, root,
                new JObject { ["label"] = "Метка", ["parameters"] = new JArray(new JObject { ["parameter_id"] = par, ["value"] = "43" }) }).Json();
            JToken o = f.Send(HttpMethod.Get, "apiv2/objects/" + id, root).Json();
            // After the second write, the GET reports only "43" as the value, not both readings.
            Assert.Equal("43", (string) o["parameters"].Single()["values"].Single()["value"]);
            Assert.Contains(f.Send(HttpMethod.Get, "apiv2/objects", root).Json(), x => (long) x["object_id"] == id);
            // Only a begin date is given, and the request is expected to succeed.
            Assert.Equal(HttpStatusCode.OK, f.Send(HttpMethod.Get, "apiv2/objects/" + id + "/data?begin_date=2020-01-01", root).StatusCode);
            // a reading of an "updated" parameter; an end of DateTime.MinValue means no upper bound
            long current = (long) t["parameters"].First(p => (string) p["name"] == "Ток")["parameter_id"];
            f.Send(HttpMethod.Put, "apiv2/objects/" + id, root, new JObject { ["label"] = "Метка", ["parameters"] = new JArray(new JObject { ["parameter_id"] = current, ["value"] = "5" }) }).Json();
            using (var db = V2())
                Assert.Equal("5", new ObjectModel(db.GetObjectByKey<objects>(id), db.QueryInTransaction<user_accounts>().First(x => x.Login == "Root"), DateTime.MinValue, DateTime.MinValue).parameters.Single().values.Single().value);

            // An object without a type_id is rejected with 400.
            Assert.Equal(HttpStatusCode.BadRequest, f.Send(HttpMethod.Post, "apiv2/objects", root, new JObject { ["name"] = "Без типа" }).StatusCode);
            // a parameter id that is not a number: the error comes back and the object is not stored
            Assert.Equal(HttpStatusCode.BadRequest, f.Send(HttpMethod.Post, "apiv2/objects", root,
                new JObject { ["name"] = "Ошибка " + u, ["type_id"] = typeId, ["parameters"] = new JArray(new JObject { ["parameter_id"] = "П1", ["value"] = "1" }) }).StatusCode);
            // The Uid suffix makes the name unique, so its absence shows the failed request stored
            // nothing.
            using (var db = V2())
                Assert.DoesNotContain(db.QueryInTransaction<objects>(), x => x.name == "Ошибка " + u);
            // This relies on no object having id 999999.
            Assert.Equal(HttpStatusCode.NotFound, f.Send(HttpMethod.Get, "apiv2/objects/999999/data", root).StatusCode);
        }

        [Fact]
        public void ObjectTypeDeletes_AreStored()
        {
            string root = RootWithAuthority();
            var type = new JObject { ["name"] = "Удаляемый " + Api.Uid(), ["parameters"] = new JArray(new JObject { ["name"] = "П", ["type"] = "constant" }, new JObject { ["name"] = "Q", ["type"] = "constant" }) };
            JToken t = f.Send(HttpMethod.Post, "apiv2/objects/type", root, type).Json();
            int typeId = (int) t["type_id"];
            // The first listed parameter is deleted, and one of the two should remain.
            long par = (long) t["parameters"].First()["parameter_id"];
            Assert.Equal(HttpStatusCode.OK, f.Send(HttpMethod.Delete, "apiv2/objects/type/parameter/" + par, root).StatusCode);
            Assert.Single(f.Send(HttpMethod.Get, "apiv2/objects/type/" + typeId, root).Json()["parameters"]);
            // a type without parameters is still found; a deleted one is not
            Assert.Equal(HttpStatusCode.OK, f.Send(HttpMethod.Delete, "apiv2/objects/type/parameter/" + (long) t["parameters"].Last()["parameter_id"], root).StatusCode);
            Assert.Empty(f.Send(HttpMethod.Get, "apiv2/objects/type/" + typeId, root).Json()["parameters"]);
            // The type can be deleted once its parameters are gone.
            Assert.Equal(HttpStatusCode.OK, f.Send(HttpMethod.Delete, "apiv2/objects/type/" + typeId, root).StatusCode);
            using (var db = V2())
                Assert.DoesNotContain(db.QueryInTransaction<objects_types>(), x => x.id_type == typeId);
            Assert.Equal(HttpStatusCode.NotFound, f.Send(HttpMethod.Get, "apiv2/objects/type/" + typeId, root).StatusCode);
            // A second delete of the same type returns 404 rather than OK.
            Assert.Equal(HttpStatusCode.NotFound, f.Send(HttpMethod.Delete, "apiv2/objects/type/" + typeId, root).StatusCode);
        }

        [Fact]
        public void Permissions_RootSeesAll_AdminOnlyOwnAndWhatItIsGranted()
        {
            string root = RootWithAuthority(), admin = f.AdminToken;
            long objId;
            int adminId, rootId;
            using (var db = V2())
            {
                // The type and object are created straight in the database, so Admin starts with
                // no permission on them.
                var t = new objects_types(db) { name = "Права " + Api.Uid() };
                var o = new objects(db) { name = "Объект прав", object_type = t, deleted = false };
                db.commit();
                // The id is read after the commit.
                objId = o.id_object;
                adminId = db.QueryInTransaction<user_accounts>().First(u => u.Login == "Admin").id;
                rootId = db.QueryInTransaction<user_accounts>().First(u => u.Login == "Root").id;
            }
            // Without a permission row, Admin may not read the object.
            Assert.Equal(HttpStatusCode.Forbidden, f.Send(HttpMethod.Get, "apiv2/objects/" + objId, admin).StatusCode);
            using (var db = V2())
            {
                // Grants Admin read access to this single object; the permission type marks id as
                // an object id.
                new permissions(db) { User = db.GetObjectByKey<user_accounts>(adminId), type_permission = (int) Type_Permission.objects, id = objId, read = true };
                db.commit();
            }
            Assert.Equal(objId, (long) f.Send(HttpMethod.Get, "apiv2/objects/" + objId, admin).Json()["object_id"]);

            Assert.Contains(f.Send(HttpMethod.Get, "apiv2/users", root).Json(), x => (string) x["login"] == "Admin" && (string) x["role"] == "Администратор");
            // Admin sees three permission types.
            Assert.Equal(3, f.Send(HttpMethod.Get, "apiv2/users/permission/types", admin).Json().Count());
            // Admin's own permissions of type 0 must mention the new object's id, checked by a
            // text match on each entry.
            JToken own = f.Send(HttpMethod.Get, "apiv2/users/permissions", admin).Json().Single(p => (int) p["permission_type"] == 0);
            Assert.Contains(own["permissions"], p => p.ToString().Contains(objId.ToString()));
            JToken all = f.Send(HttpMethod.Get, "apiv2/users/all/permissions", root).Json();
            Assert.Contains(all, x => (int) x["id"] == adminId && x["user_permissions"].Any());
            Assert.NotEmpty(f.Send(HttpMethod.Get, "apiv2/users/" + adminId + "/permissions", root).Json());

            // An unknown user id returns 404 for Root.
            Assert.Equal(HttpStatusCode.NotFound, f.Send(HttpMethod.Get, "apiv2/users/999999/permissions", root).StatusCode);
            // Listing users, all permissions or Root's permissions is forbidden to Admin.
            foreach (string path in new[] { "apiv2/users", "apiv2/users/all/permissions", "apiv2/users/" + rootId + "/permissions" })
                Assert.Equal(HttpStatusCode.Forbidden, f.Send(HttpMethod.Get, path, admin).StatusCode);
        }
    }
}
