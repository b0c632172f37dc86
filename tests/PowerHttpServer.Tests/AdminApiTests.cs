/*
 * Exercises the administrator endpoints through the shared server fixture. The state, scheduler
 * restart and upgrade calls answer the admin token and refuse the root token with 401. A server
 * restart replaces the storage object and brings the server back to answering.
 */
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PowerHttpServer.Tests
{
    [Collection("server")]
    public class AdminApiTests
    {
        readonly ServerFixture f;
        public AdminApiTests(ServerFixture f) { this.f = f; f.EnsureStarted(); }

        [Fact]
        public void State_SchedulerRestart_Upgrade_ForAdministratorOnly()
        {
            string admin = f.AdminToken;
            JToken state = f.Send(HttpMethod.Get, "api/admin/state", admin).Json();
            Assert.True((bool) state["server"]);
            Assert.NotNull(state["mqtt"]);
            Assert.NotNull(f.Send(HttpMethod.Post, "api/admin/scheduler_restart", admin).Json()["mqtt"]);
            // no updater beside the program: no update
            Assert.Equal(HttpStatusCode.NotFound, f.Send(new HttpMethod("PATCH"), "api/admin/upgrade", admin).StatusCode);

            // Every admin call made with the root token must come back 401, including a server
            // restart, which therefore never runs from this test.
            string root = f.RootToken;
            foreach (var r in new[] { f.Send(HttpMethod.Get, "api/admin/state", root), f.Send(HttpMethod.Post, "api/admin/server_restart", root),
                f.Send(new HttpMethod("PATCH"), "api/admin/upgrade", root) })
                Assert.Equal(HttpStatusCode.Unauthorized, r.StatusCode);
        }

        [Fact]
        public void ServerRestart_StopsAndStartsTheServer_ItAnswersAgain()
        {
            // Keeps the storage object in use before the restart; the wait below takes a different
            // non-null instance plus IsWorking as the sign that the server was rebuilt, not merely
            // left running.
            PowerExt.StorageNetExt stg = DravonexPowerHttpServer.Stg;
            var r = f.Send(HttpMethod.Post, "api/admin/server_restart", f.AdminToken);
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            Assert.True((bool) r.Json()["server"]);
            Api.WaitFor(() => DravonexPowerHttpServer.Stg != null && DravonexPowerHttpServer.Stg != stg && f.Server.IsWorking, 30);
            Assert.Equal(HttpStatusCode.OK, f.Send(HttpMethod.Get, "api/admin/state", f.AdminToken).StatusCode);
        }
    }
}
