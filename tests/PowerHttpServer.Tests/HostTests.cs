/*
 * Drives the running server over real HTTP through the shared fixture f and checks what the host
 * adds around the controllers: routing, CORS preflight, gzip and the session built from the Bearer
 * token. Each test sends requests with f.Send or with a hand-built HttpRequestMessage on f.Http,
 * then checks status codes, headers and JSON. Some tests also watch the server's OnActivityChange
 * event or read the static SessionsList. The [Collection("server")] attribute puts the class in
 * the xUnit collection named server, whose tests xUnit does not run in parallel with each other.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using PowerHttpServer.Models;
using SQLDriver2;
using Xunit;

namespace PowerHttpServer.Tests
{
    /// <summary>The Web API as Unity.cs hosts it: routes, CORS, compression, the session from the Bearer token.</summary>
    [Collection("server")]
    public class HostTests
    {
        readonly ServerFixture f;
        /// <summary>
        /// xUnit builds a new instance for each test, so EnsureStarted runs before every test of
        /// the class.
        /// </summary>
        public HostTests(ServerFixture f) { this.f = f; f.EnsureStarted(); }

        [Fact]
        public void Routes_AttributeApiExDefaultApiAndControllerRoute_AreAnswered()
        {
            string token = f.AdminToken;
            HttpResponseMessage state = f.Send(HttpMethod.Get, "api/admin/state", token);        // [Route]
            Assert.Equal(HttpStatusCode.OK, state.StatusCode);
            // The state answer is a JSON object whose server field must be true.
            Assert.True((bool) JObject.Parse(state.Content.ReadAsStringAsync().Result)["server"]);
            Assert.Equal(HttpStatusCode.OK, f.Send(HttpMethod.Get, "api/user", token).StatusCode);          // ApiEx, action get
            Assert.Equal(HttpStatusCode.OK, f.Send(HttpMethod.Get, "api/user/devices", token).StatusCode);  // DefaultApi, action from the URL

            // Each run gets a fresh address, "0A" plus six upper-case hex digits, so the handler
            // below ignores activity from other tests and earlier runs.
            string devaddr = "0A" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper();
            ActivityEventArgs seen = null;
            // The handler keeps only the event for this address. Because seen is checked after the
            // POST returns, the server has to raise the event before it answers.
            EventHandler<ActivityEventArgs> h = (s, e) => { if (e.DevAddr == devaddr) seen = e; };
            f.Server.OnActivityChange += h;
            try
            {
                var uplink = new JObject { ["devaddr"] = devaddr, ["port"] = 5, ["data"] = "0102" };     // {controller}: POST /uplink
                // The uplink route is called without a token and answers 204 No Content.
                Assert.Equal(HttpStatusCode.NoContent, f.Send(HttpMethod.Post, "uplink", null, uplink).StatusCode);
            }
            finally { f.Server.OnActivityChange -= h; }
            Assert.NotNull(seen);
            // Dir 0 marks an uplink; the queue tests in LoraTests expect 1 for downlinks.
            Assert.Equal((byte) 0, seen.Dir);
            Assert.Equal("0102", seen.Data);
        }

        [Fact]
        public void CorsPreflight_IsAnsweredWithTheAllowHeaders()
        {
            // A preflight carries no token, but it must still be answered with 200 and the CORS
            // headers.
            var req = new HttpRequestMessage(HttpMethod.Options, f.BaseUrl + "api/user");
            req.Headers.Add("Origin", "http://client.example");
            req.Headers.Add("Access-Control-Request-Method", "GET");
            req.Headers.Add("Access-Control-Request-Headers", "Authorization");
            HttpResponseMessage r = f.Http.SendAsync(req).Result;
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            // The origin comes back exactly as sent, and Single requires each Allow header to
            // appear once.
            Assert.Equal("http://client.example", r.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Contains("GET", r.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Contains("Authorization", r.Headers.GetValues("Access-Control-Allow-Headers").Single());
        }

        [Fact]
        public void Answer_IsGzippedWhenTheCallerAcceptsGzip()
        {
            var req = new HttpRequestMessage(HttpMethod.Get, f.BaseUrl + "api/user");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", f.AdminToken);
            req.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
            // The test decompresses the raw bytes itself, so it depends on f.Http leaving the body
            // compressed and the Content-Encoding header in place.
            HttpResponseMessage r = f.Http.SendAsync(req).Result;
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            Assert.Equal("gzip", r.Content.Headers.ContentEncoding.Single());
            using (var gz = new GZipStream(new MemoryStream(r.Content.ReadAsByteArrayAsync().Result), CompressionMode.Decompress))
            using (var reader = new StreamReader(gz, Encoding.UTF8))
                Assert.Equal("Admin", (string) JObject.Parse(reader.ReadToEnd())["Username"]);
        }

        [Fact]
        public void BearerToken_FillsTheSessionWithTheCallersAddress_NoTokenGets401()
        {
            string token = f.AdminToken;
            HttpResponseMessage r = f.Send(HttpMethod.Get, "api/user", token);
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            Assert.Equal("Admin", (string) JObject.Parse(r.Content.ReadAsStringAsync().Result)["Username"]);
            // The session is found by the parsed access token, and new Guid throws if the token is
            // not GUID text. Its RemoteIp must be the loopback address the test connects from.
            Assert.Equal("127.0.0.1", DravonexPowerHttpServer.SessionsList.Single(s => s.Tokens.Access_token == new Guid(token)).RemoteIp);

            // Without a token, both the ApiEx route and the attribute route answer 401.
            Assert.Equal(HttpStatusCode.Unauthorized, f.Send(HttpMethod.Get, "api/user").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, f.Send(HttpMethod.Get, "api/admin/state").StatusCode);

            // Two callers of one controller at once keep their own sessions: Root (v2 authority) sends
            // its new object's body only after Admin's request has passed the same filter.
            using (var db = new dbPowerv2((dbPowerv2.ServerTypes) DravonexPowerHttpServer.Stg.SType, DravonexPowerHttpServer.Stg.Storage))
            {
                // Sets the authority flag on Root's account and commits it before Root's token is
                // used below.
                db.QueryInTransaction<user_accounts>().First(u => u.Login == "Root").authority = true;
                db.commit();
            }
            string root = f.RootToken;
            // The type name carries Api.Uid(), so each run creates a type with a new name, holding
            // one constant parameter.
            var type = new JObject { ["name"] = "Тип " + Api.Uid(), ["parameters"] = new JArray(new JObject { ["name"] = "П", ["type"] = "constant" }) };
            // The new type's id is used in the object body that is sent later over the raw socket.
            int typeId = (int) f.Send(HttpMethod.Post, "apiv2/objects/type", root, type).Json()["type_id"];
            // As a baseline, Admin's plain GET on the apiv2 controller must succeed before the
            // requests overlap.
            Assert.Equal(HttpStatusCode.OK, f.Send(HttpMethod.Get, "apiv2/objects", token).StatusCode);
            AuthUser rootSession = DravonexPowerHttpServer.SessionsList.Single(s => s.Tokens.Access_token == new Guid(root));
            // The User value is captured so the loop below can tell when the filter has run for
            // Root's request.
            var before = rootSession.User;
            byte[] body = Encoding.UTF8.GetBytes(new JObject { ["name"] = "Объект", ["type_id"] = typeId }.ToString());
            // A raw TCP request lets the test send the headers now and the body later, which keeps
            // Root's POST open inside the server.
            using (var tcp = new TcpClient("127.0.0.1", f.Port))
            {
                NetworkStream stream = tcp.GetStream();
                // Content-Length announces a body that has not been sent yet, so the server waits
                // for it after the filter has run. Connection: close ends the exchange after the
                // one answer.
                byte[] head = Encoding.ASCII.GetBytes("POST /apiv2/objects HTTP/1.1\r\nHost: 127.0.0.1\r\nAuthorization: Bearer " + root +
                    "\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                // Polls up to 100 times at 50 ms, about 5 s, until User no longer equals the
                // captured value. If it never changes, the loop simply ends and the test goes on.
                for (int i = 0; i < 100 && rootSession.User == before; i++)   // the filter refreshes the session's user
                    Thread.Sleep(50);
                // Gives the open request more time inside the server before Admin's request
                // overlaps it.
                Thread.Sleep(200);
                // Admin's request runs while Root's is still open and must succeed under Admin's
                // own session.
                Assert.Equal(HttpStatusCode.OK, f.Send(HttpMethod.Get, "apiv2/objects", token).StatusCode);
                stream.Write(body, 0, body.Length);
                // Only the status line is read: once its body arrives, Root's request must finish
                // with 200 OK.
                Assert.Equal("HTTP/1.1 200 OK", new StreamReader(stream).ReadLine());
            }
        }
    }
}
