/*
 * Checks the lamppost routes against lampposts stored as generic entity rows. Post writes an
 * entity type with an integer field, a parent address, a child address and a row holding the value
 * 9, all in one SubmitChanges, and returns the row id and the parent id. The Get test then finds
 * the row under its parent in api/lampposts, and the Delete test removes it through the API.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using PowerExt;
using Xunit;

namespace PowerHttpServer.Tests
{
    [Collection("server")]
    public class LamppostsTests
    {
        readonly ServerFixture f;
        public LamppostsTests(ServerFixture f) { this.f = f; f.EnsureStarted(); }

        int Post(string name, out int parentId)
        {
            // Names built from NewAddr keep each run's row apart from rows left by earlier runs.
            using (var db = Api.Db())
            {
                var type = new new_entities(db) { name = "Опора освещения" };
                var field = new new_entities_fields(db) { id_entity_type = type, field_name = "Высота", field_type = "Целое" };
                var parent = new acc_PostAdress(db) { Name = "Парк " + name };
                // The row is placed on the child address, which is the only address with a
                // latitude.
                var adr = new acc_PostAdress(db) { Name = "Аллея " + name, Parent_Id = parent, Latitude = 55.1 };
                var row = new new_entities_rows(db) { id_entity_type = type, name = name, id_postaddress = adr };
                new new_entities_values(db) { id_entity_row = row, id_entity_field = field, value_int = 9 };
                db.SubmitChanges();
                parentId = parent.Id_PostAdress;
                return row.id;
            }
        }

        [Fact]
        public void Get_HangsEachPostUnderItsParentAddressWithTypedParams()
        {
            string name = "Опора " + LoraHelp.NewAddr();
            int id = Post(name, out int parentId);
            HttpResponseMessage r = f.Send(HttpMethod.Get, "api/lampposts", f.AdminToken);
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            // The answer holds one top-level element whose groups are keyed by address_id. The
            // post appears under the parent of its own address, not under that address.
            JToken group = JArray.Parse(r.Content.ReadAsStringAsync().Result).Single()["groups"].Single(g => (int)g["address_id"] == parentId);
            JToken post = group["devices"].Single();
            Assert.Equal(id, (int)post["id"]);
            Assert.Equal(name, (string)post["name"]);
            Assert.Equal(55.1, (double)post["latitude"]);
            JToken param = post["params"].Single();
            // The field of type Целое comes back typed Int32, with the stored value_int 9.
            Assert.Equal("Int32", (string)param["type"]);
            Assert.Equal(9, (int)param["value"]);
        }

        [Fact]
        public void Delete_RemovesPost_UnknownGives404()
        {
            int id = Post("Снос " + LoraHelp.NewAddr(), out _);
            // Deleting removes the row from the database, and a second delete of the same id gives
            // 404.
            Assert.Equal(HttpStatusCode.OK, f.Send(HttpMethod.Delete, "api/lampposts/" + id, f.AdminToken).StatusCode);
            using (var db = Api.Db())
                Assert.Null(db.GetObjectByKey<new_entities_rows>(id));
            Assert.Equal(HttpStatusCode.NotFound, f.Send(HttpMethod.Delete, "api/lampposts/" + id, f.AdminToken).StatusCode);
        }
    }
}
