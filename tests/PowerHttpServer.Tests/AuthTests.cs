using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PowerHttpServer.Tests
{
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
    }
}
