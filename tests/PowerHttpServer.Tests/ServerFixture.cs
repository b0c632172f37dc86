/*
 * Builds, once for every test in the "server" collection, the program's start configuration: a
 * freshly created MySQL database, Power.ini and a database file in a temp folder, and the registry
 * InstallDir pointing there. It also starts the LoRa network server on 8080 and the HTTP server on
 * a free port. The constructor order matters: the port is known before the uplink target is set,
 * and Settings.Default is filled before the server calls LoadSettings. Send, Login and Get are the
 * HTTP helpers the tests share. Dispose stops both servers, then restores the registry and deletes
 * the folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using PowerHttpServer;
using PowerHttpServer.Properties;
using Xunit;

namespace PowerHttpServer.Tests
{
    /// <summary>
    /// Tests of this collection share the server and static settings, so they do not run in
    /// parallel with other tests.
    /// </summary>
    [CollectionDefinition("server", DisableParallelization = true)]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }

    /// <summary>
    /// The program's start configuration in a folder of its own (registry InstallDir, Config/Power.ini,
    /// Config/Databases/{id} on the database power_http_test), the LoRa network-server stand-in on 8080
    /// and the server started behind the licence check: new, LoadSettings(), Start().
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// DbId names both the Power.ini section and the connection file under Config/Databases.
        /// </summary>
        public const string DbId = "{6F1B2C3D-4E5F-4A6B-9C8D-0E1F2A3B4C5D}";
        public const string MySqlClsId = "{72B8A396-1E8D-4AC4-BA78-FCA88DB3883F}";
        public const string Database = "power_http_test";
        public const string LoraUser = "lora", LoraPassword = "lora-pass";
        const string RegistryPath = @"Software\НТЦ Zendevio\Энергоресурсы";

        /// <summary>
        /// The InstallDir value found before the fixture; Dispose puts it back, or deletes the
        /// value if there was none.
        /// </summary>
        readonly object oldInstallDir;
        public readonly string InstallDir;
        public readonly DravonexPowerHttpServer Server;
        public readonly LoraNetwork.LoraNetworkServer Lora;
        public readonly int Port;
        public readonly HttpClient Http = new HttpClient();

        public string BaseUrl => "http://127.0.0.1:" + Port + "/";

        public ServerFixture()
        {
            using (var c = new MySqlConnection("Server=127.0.0.1;User ID=power;Password=power"))
            {
                c.Open();
                // Dropping and recreating the database gives each fixture an empty database.
                new MySqlCommand("DROP DATABASE IF EXISTS " + Database + "; CREATE DATABASE " + Database + " CHARACTER SET utf8mb4", c).ExecuteNonQuery();
            }
            // A Guid keeps the folder unique per run. The trailing separator ends the path written
            // to the registry.
            InstallDir = Path.Combine(Path.GetTempPath(), "PowerHttpServer.Tests." + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Path.Combine(InstallDir, "Config", "Databases"));
            // Power.ini is written in code page 1251.
            File.WriteAllText(Path.Combine(InstallDir, "Config", "Power.ini"),
                "[" + DbId + "]\r\nName_Database=tests\r\nCLSID=" + MySqlClsId + "\r\nLAST_USER_LOGIN=power\r\nLAST_USER_PASS=\r\n",
                Encoding.GetEncoding(1251));
            File.WriteAllText(Path.Combine(InstallDir, "Config", "Databases", DbId),
                "Server=127.0.0.1\r\nPort=3306\r\nDatabase=" + Database + "\r\n");
            // Writing under LocalMachine needs the test process to have write access there.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryPath))
            {
                oldInstallDir = key.GetValue("InstallDir");
                key.SetValue("InstallDir", InstallDir);
            }

            // The LoRa server takes the fixed port 8080, while the HTTP server gets a free one.
            // Uplinks are then posted to the server's /uplink.
            Lora = new LoraNetwork.LoraNetworkServer(8080, LoraUser, LoraPassword, null).Start();
            Port = FreePort();
            Lora.UplinkTarget = BaseUrl + "uplink";

            // These settings must be set before the server is created, because LoadSettings reads
            // them.
            Settings s = Settings.Default;
            s.Url = "http";
            s.Port = (ushort) Port;
            s.DBId = DbId;
            s.DBLogin = "power";
            s.DBPass = "power";
            s.WanProtokol = (byte) LoraWanProtokol.DravonexLoraWAN;
            s.WanConnect = Lora.Url;
            s.WanLogin = LoraUser;
            s.WanPass = LoraPassword;
            s.MqttTopic = "";

            Server = new DravonexPowerHttpServer();
            Server.LoadSettings();
            EnsureStarted();
        }

        /// <summary>
        /// Starts the server only when it is stopped, so tests may call it freely before they use
        /// the server.
        /// </summary>
        public void EnsureStarted()
        {
            if (!Server.IsWorking)
                Server.Start();
            Assert.True(Server.IsWorking);
        }

        /// <summary>
        /// Binds port 0 so the system picks a free port, reads it and releases it; another process
        /// may still take it before the server binds.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint) l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>POST api/auth/token as the client does; the access token</summary>
        public string Login(string login, string password)
        {
            // The credentials go in data.attributes, the same body shape the other endpoints take.
            var body = new JObject { ["data"] = new JObject { ["attributes"] = new JObject { ["username"] = login, ["password"] = password } } };
            HttpResponseMessage r = Send(HttpMethod.Post, "api/auth/token", null, body);
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            return (string) JObject.Parse(r.Content.ReadAsStringAsync().Result)["access_token"];
        }

        /// <summary>
        /// Each read of AdminToken or RootToken logs in again, so each one costs a request.
        /// </summary>
        public string AdminToken => Login("Admin", "<admin-password>");
        public string RootToken => Login("Root", "<root-password>");

        /// <summary>GET as Admin; the body, once the status is the one expected</summary>
        public string Get(string path, HttpStatusCode status = HttpStatusCode.OK)
        {
            HttpResponseMessage r = Send(HttpMethod.Get, path, AdminToken);
            string body = r.Content.ReadAsStringAsync().Result;
            // On a wrong status the assertion message shows the status and body.
            Assert.True(status == r.StatusCode, r.StatusCode + " " + body);
            return body;
        }

        public HttpResponseMessage Send(HttpMethod method, string path, string token = null, JToken body = null)
        {
            var req = new HttpRequestMessage(method, BaseUrl + path);
            if (token != null)
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body != null)
                req.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            // Blocks on the response and returns it whatever the status, so callers assert the
            // status themselves.
            return Http.SendAsync(req).Result;
        }

        public void Dispose()
        {
            // Stops the HTTP server before the LoRa server it talks to, then undoes the registry
            // and folder changes.
            Server.Stoping();
            Lora.Stop();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryPath))
            {
                if (oldInstallDir != null) key.SetValue("InstallDir", oldInstallDir);
                else key.DeleteValue("InstallDir", false);
            }
            Directory.Delete(InstallDir, true);
        }
    }
}
