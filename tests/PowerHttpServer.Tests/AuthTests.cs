/*
 * Checks login, token refresh, session expiry and CORS preflights against the running server.
 * Tokens come from the shared fixture. Two tests reach into static server state directly, one
 * swapping the storage object and one moving a session's access expiry.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;
using PowerExt;
using Xunit;

namespace PowerHttpServer.Tests
{
    /// <summary>
    /// xUnit does not run classes of the "server" collection in parallel with each other and gives
    /// them one shared ServerFixture; the tests rely on that when they change static server fields.
    /// </summary>
    [Collection("server")]
    public class AuthTests
    {
        readonly ServerFixture f;
        public AuthTests(ServerFixture f) { this.f = f; f.EnsureStarted(); }

        [Fact]
        public void Token_AdminAndRootLogIn_WrongPasswordGets403()
        {
            Assert.NotNull(f.AdminToken);
            Assert.NotNull(f.RootToken);
            var body = new JObject { ["data"] = new JObject { ["attributes"] = new JObject { ["username"] = "Admin", ["password"] = "wrong" } } };
            Assert.Equal(HttpStatusCode.Forbidden, f.Send(HttpMethod.Post, "api/auth/token", null, body).StatusCode);
        }

        /// <summary>
        /// Wraps login or refresh fields in the data/attributes envelope that the auth endpoints
        /// read.
        /// </summary>
        static JObject Attrs(JObject a) { return new JObject { ["data"] = new JObject { ["attributes"] = a } }; }

        [Fact]
        public void RefreshToken_GivesNewAccessToken_OldOneAndNonGuidGet401()
        {
            JToken t = f.Send(HttpMethod.Post, "api/auth/token", null, Attrs(new JObject { ["username"] = "admin", ["password"] = "<admin-password>" })).Json();
            // Assert.Equal on sequences also checks order, so the response must carry exactly
            // these four properties in this order.
            Assert.Equal(new[] { "access_token", "expires_in", "token_type", "refresh_token" }, ((JObject) t).Properties().Select(p => p.Name));
            JToken n = f.Send(HttpMethod.Post, "api/auth/refresh-token", null, Attrs(new JObject { ["refresh_token"] = t["refresh_token"] })).Json();
            Assert.NotEqual((string) t["access_token"], (string) n["access_token"]);
            Assert.Equal(HttpStatusCode.OK, f.Send(HttpMethod.Get, "api/user", (string) n["access_token"]).StatusCode);
            // After a refresh, the previous access token is no longer accepted.
            Assert.Equal(HttpStatusCode.Unauthorized, f.Send(HttpMethod.Get, "api/user", (string) t["access_token"]).StatusCode);
            // A refresh token that is not a Guid and a well-formed but unknown Guid are both
            // refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, f.Send(HttpMethod.Post, "api/auth/refresh-token", null, Attrs(new JObject { ["refresh_token"] = "x" })).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, f.Send(HttpMethod.Post, "api/auth/refresh-token", null, Attrs(new JObject { ["refresh_token"] = Guid.NewGuid() })).StatusCode);
        }

        [Fact]
        public void Token_BodyWithoutAttributesGets400_DatabaseDownGetsRefusal()
        {
            Assert.Equal(HttpStatusCode.BadRequest, f.Send(HttpMethod.Post, "api/auth/token", null, new JObject()).StatusCode);
            StorageNetExt stg = DravonexPowerHttpServer.Stg;
            try
            {
                // GetUninitializedObject skips every constructor, so the swapped-in storage has
                // only default field values, and login must then be refused with 403. The finally
                // block puts the real storage back for the tests that follow.
                DravonexPowerHttpServer.Stg = (StorageNetExt) FormatterServices.GetUninitializedObject(typeof(StorageNetExt));
                var r = f.Send(HttpMethod.Post, "api/auth/token", null, Attrs(new JObject { ["username"] = "Admin", ["password"] = "<admin-password>" }));
                Assert.Equal(HttpStatusCode.Forbidden, r.StatusCode);
            }
            finally { DravonexPowerHttpServer.Stg = stg; }
        }

        [Fact]
        public void Session_NoTokenInvalid_ExpiredTokenSaysSo()
        {
            var none = f.Send(HttpMethod.Get, "api/user");
            Assert.Equal(HttpStatusCode.Unauthorized, none.StatusCode);
            Assert.Contains("Невалидный токен", none.Content.ReadAsStringAsync().Result);
            string token = f.AdminToken;
            // Finds the session by comparing its access token as a Guid and moves its access
            // expiry one second into the past, so the next call reaches the expired branch instead
            // of the invalid one.
            DravonexPowerHttpServer.SessionsList.Find(s => s.Tokens.Access_token == new Guid(token)).Tokens.expire_access = DateTime.Now.AddSeconds(-1);
            var expired = f.Send(HttpMethod.Get, "api/user", token);
            Assert.Equal(HttpStatusCode.Unauthorized, expired.StatusCode);
            Assert.Contains("Просроченный токен", expired.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void Options_PreflightsAnswerWithTheirMethods()
        {
            foreach (string path in new[] { "api/auth/token", "api/auth/refresh-token", "api/user/devices", "api/admin/state", "api/tp", "apiv2/objects/type", "apiv2/users/all/permissions",
                "api/data/bydeviceid", "api/devices/create", "api/reports/run" })
            {
                var r = f.Send(new HttpMethod("OPTIONS"), path);
                // The path is the failure message, so a broken preflight names its route.
                Assert.True(r.StatusCode == HttpStatusCode.OK, path + " " + r.StatusCode);
                Assert.True(r.Headers.Contains("Access-Control-Allow-Methods"), path);
            }
        }
    }
}
