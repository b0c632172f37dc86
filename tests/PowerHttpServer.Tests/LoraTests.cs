/*
 * Covers the path between the server's downlink queue, the LoRa network server and MQTT, plus the
 * helpers the other test files share. Queue tests add QueueItem objects, or call a controller that
 * does. They then poll with LoraHelp.WaitFor until the network server records the downlink or the
 * queue drops the item, while a handler on OnActivityChange collects events. Several tests change
 * static settings of DravonexPowerHttpServer and put the old values back in finally, since the
 * server is shared. MqttSubscriber speaks just enough MQTT 3.1.1 to subscribe to one topic on the
 * loopback broker and keep every message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PowerExt;
using PowerHttpServer.Controllers;
using PowerHttpServer.Properties;
using PowerHttpServer.Queue;
using Xunit;

namespace PowerHttpServer.Tests
{
    [Collection("server")]
    public class LoraTests
    {
        readonly ServerFixture f;
        public LoraTests(ServerFixture f) { this.f = f; f.EnsureStarted(); }

        [Fact]
        public void Queue_DownlinkReachesNetworkServer_ActivityMonitorSeesIt()
        {
            string dev = LoraHelp.NewAddr();
            var seen = new List<ActivityEventArgs>();
            // Events can arrive on server threads, so every add and read of the list takes its
            // lock.
            EventHandler<ActivityEventArgs> h = (s, e) => { lock (seen) seen.Add(e); };
            f.Server.OnActivityChange += h;
            try
            {
                // Puts a mode command for dev on the queue. The queue worker sends it on, so the
                // test polls for the result.
                Ixlavia_DeviceController.SendMode(dev, 1, false, true);
                Assert.True(LoraHelp.WaitFor(() => LoraHelp.Downlinks(f, dev).Length == 1));
                JObject body = (JObject)LoraHelp.Downlinks(f, dev)[0]["body"];
                Assert.Equal(3, (int)body["port"]);
                Assert.StartsWith("070A0501", (string)body["data"]);
                // The item leaves the queue once it is handled. ToArray gives an array to search
                // while the worker keeps changing the queue.
                Assert.True(LoraHelp.WaitFor(() => !DravonexPowerHttpServer.CurrentQueue.ToArray().Any(q => q.DevAddr == dev)));
                lock (seen)
                    Assert.Contains(seen, e => e.DevAddr == dev && e.Dir == 1 && !e.Error && e.Port == 3);
            }
            finally { f.Server.OnActivityChange -= h; }
        }

        [Fact]
        public void Queue_WithMqttTopic_DownlinkIsPublishedToTopic()
        {
            string dev = LoraHelp.NewAddr(), topic = "test/down/" + dev, old = DravonexPowerHttpServer.MqttTopic;
            // The subscriber connects before the item is queued, so the published message cannot
            // be missed.
            using (var sub = new MqttSubscriber(topic))
                try
                {
                    DravonexPowerHttpServer.MqttTopic = topic;
                    // With a topic set, the downlink is published to that topic as JSON with
                    // devaddr and data, and nothing reaches the network server.
                    DravonexPowerHttpServer.CurrentQueue.Add(new QueueItem(dev, 3, LoraProfiles.ixlavia_nema_v2, "{\"port\":3,\"data\":\"0102\"}", 0, false, true));
                    Assert.True(LoraHelp.WaitFor(() => sub.Messages.Length > 0));
                    JObject msg = JObject.Parse(sub.Messages[0]);
                    Assert.Equal(dev, (string)msg["devaddr"]);
                    Assert.Equal("0102", (string)msg["data"]);
                    Assert.Empty(LoraHelp.Downlinks(f, dev));
                }
                finally { DravonexPowerHttpServer.MqttTopic = old; }
        }

        [Fact]
        public void Uplink_IsEvaluatedStoredAndRepublishedOnNemaData()
        {
            string dev = LoraHelp.NewAddr(), old = DravonexPowerHttpServer.MqttTopic;
            int paramId;
            using (var db = Api.Db())
            {
                // A SmartOn meter (ee1) whose adapter 0 holds the parameter of register 96 (logic id 28).
                var prof = new ProfileDevice(DravonexPowerHttpServer.profiles.First(p => p.profile == LoraProfiles.uart_comm_ee1));
                // DevType makes sure the profile's device type exists before the profile is
                // initialised.
                LoraHelp.DevType(db, prof.clsid);
                prof.Init(db);
                devices stg = prof.NewDevice("СмартОн " + dev);
                var adapter = new adapters(db) { devices = stg, ADAPTER_NAME = "Текущие", ADAPTER_LOGICAL_ID = 0 };
                var par = new adapter_parameters(db) { ADAPTER = adapter, PARAMETER_NAME = "Энергия", LOGICAL_ID = 28, MUL_KOEFF = 1 };
                var real = new acc_RealDevice(db) { Name = "СмартОн " + dev, code = dev, DeviceType = prof.devtype };
                db.SubmitChanges();
                // References must succeed in linking the real device to the stored meter and
                // adapter 0; its changes are then submitted.
                Assert.True(prof.References(real, stg, 0, null));
                db.SubmitChanges();
                paramId = par.ID_PARAMETER;
            }
            var seen = new List<ActivityEventArgs>();
            EventHandler<ActivityEventArgs> h = (s, e) => { lock (seen) seen.Add(e); };
            f.Server.OnActivityChange += h;
            using (var sub = new MqttSubscriber("nema_data"))
                try
                {
                    // A topic is set for the duration of the test, and the uplink must still be
                    // republished on nema_data.
                    DravonexPowerHttpServer.MqttTopic = "test/topic";
                    // The data row is checked right after the 204, so it must be stored before the
                    // uplink call returns. The MQTT republish, by contrast, is waited for.
                    Assert.Equal(HttpStatusCode.NoContent, f.Lora.PostUplink(dev, 2, "0506" + "00000457", -71));
                    using (var db = Api.Db())
                        Assert.Contains(db.QueryInTransaction<data>().ToList(), d => d.ID_PARAMETER == paramId && Math.Abs(d.PARAM_VALUE - 1111) < 1e-6);
                    Assert.True(LoraHelp.WaitFor(() => sub.Messages.Any(m => m.Contains(dev))));
                    JObject msg = JObject.Parse(sub.Messages.First(m => m.Contains(dev)));
                    Assert.Equal("uart_comm_ee1", (string)msg["profile"]);
                    Assert.Equal("050600000457", (string)msg["data"]);
                    lock (seen)
                        Assert.Contains(seen, e => e.DevAddr == dev && e.Dir == 0 && e.Data == "050600000457" && e.Rssi == -71);
                }
                finally
                {
                    DravonexPowerHttpServer.MqttTopic = old;
                    f.Server.OnActivityChange -= h;
                }
        }

        [Fact]
        public void DigestInit_WrongPasswordFails_RightPasswordLogsIn()
        {
            // Each Init uses a new DigestAuthFixer, and a wrong password gives false.
            Assert.False(new DigestAuthFixer().Init(f.Lora.Url, ServerFixture.LoraUser, "wrong"));
            Assert.True(new DigestAuthFixer().Init(f.Lora.Url, ServerFixture.LoraUser, ServerFixture.LoraPassword));

            // a multicast channel it creates it also deletes
            var lora = new DigestAuthFixer();
            Assert.True(lora.Init(f.Lora.Url, ServerFixture.LoraUser, ServerFixture.LoraPassword));
            string group = LoraHelp.NewAddr("FF");
            // The channel is created and deleted through the same logged-in instance, and the
            // network server's channel list reflects both steps.
            Assert.True(lora.SetMulticast(new Multicast { DevAddr = group, Profiles = new[] { LoraProfiles.smart_socket }, NwksKey = "11", AppsKey = "22" }));
            Assert.Contains(f.Lora.MulticastChannels, c => (string) c["devaddr"] == group);
            Assert.True(lora.DeleteMulticast(group));
            Assert.DoesNotContain(f.Lora.MulticastChannels, c => (string) c["devaddr"] == group);

            // a server that asks for Basic authentication (no nonce) is refused, and the next request is not held up
            var basic = new HttpListener();
            string url = "http://127.0.0.1:" + ServerFixture.FreePort();
            basic.Prefixes.Add(url + "/");
            basic.Start();
            // The background thread answers every request with 401 and a Basic challenge. It ends
            // when Close makes GetContext throw.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = basic.GetContext();
                        c.Response.StatusCode = 401;
                        c.Response.AddHeader("WWW-Authenticate", "Basic realm=\"lora\"");
                        c.Response.Close();
                    }
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
            try
            {
                var digest = new DigestAuthFixer();
                // Init fails against the Basic challenge, and a request through the failed
                // instance returns null. A repeat must finish within 20 s instead of blocking.
                Assert.False(digest.Init(url, ServerFixture.LoraUser, ServerFixture.LoraPassword));
                Assert.Null(digest.GrabResponse("/api/nodes"));
                Assert.True(Task.Run(() => digest.GrabResponse("/api/nodes")).Wait(20000));
            }
            finally { basic.Close(); }
        }

        [Fact]
        public void Queue_NoAnswer_RepeatedWanCountsTimesThenDroppedWithError_AnswerCompletesItem()
        {
            string dev = LoraHelp.NewAddr(), answered = LoraHelp.NewAddr();
            // The old values of both static settings are kept and put back in finally.
            ushort oldWait = DravonexPowerHttpServer.WaitResponce, oldCounts = DravonexPowerHttpServer.WanCounts;
            var seen = new List<ActivityEventArgs>();
            EventHandler<ActivityEventArgs> h = (s, e) => { lock (seen) seen.Add(e); };
            f.Server.OnActivityChange += h;
            try
            {
                DravonexPowerHttpServer.WaitResponce = 1;
                // WanCounts 2 allows two sends. Since dev never answers, it is sent twice and then
                // dropped with an error event.
                DravonexPowerHttpServer.WanCounts = 2;
                DravonexPowerHttpServer.CurrentQueue.Add(new QueueItem(dev, 3, LoraProfiles.ixlavia_nema_v2, "{\"port\":3,\"data\":\"01\"}"));
                DravonexPowerHttpServer.CurrentQueue.Add(new QueueItem(answered, 3, LoraProfiles.ixlavia_nema_v2, "{\"port\":3,\"data\":\"02\"}"));
                // Only answered gets an uplink. Its single downlink is answered, which completes
                // the item without a repeat.
                Assert.True(LoraHelp.WaitFor(() => LoraHelp.Downlinks(f, answered).Length == 1));
                f.Lora.PostUplink(answered, 3, "070A0502");
                // Waits until neither item is queued, then counts the downlinks each device got.
                Assert.True(LoraHelp.WaitFor(() => !DravonexPowerHttpServer.CurrentQueue.ToArray().Any(q => q.DevAddr == dev || q.DevAddr == answered)));
                Assert.Equal(2, LoraHelp.Downlinks(f, dev).Length);
                Assert.Single(LoraHelp.Downlinks(f, answered));
                lock (seen)
                {
                    // The dropped item raises an error event whose text starts with Нет ответа;
                    // the answered item raises no error.
                    Assert.Contains(seen, e => e.DevAddr == dev && e.Error && e.Data.StartsWith("Нет ответа"));
                    Assert.DoesNotContain(seen, e => e.DevAddr == answered && e.Error);
                }
            }
            finally
            {
                DravonexPowerHttpServer.WaitResponce = oldWait;
                DravonexPowerHttpServer.WanCounts = oldCounts;
                f.Server.OnActivityChange -= h;
            }
        }

        [Fact]
        public void ErTelecom_ConnectsCreatesDeviceAndGroupOnThingPark_DownlinkCompletedByListenerUplink_WrongPasswordNotConnected() => Ui.Run(() =>
        {
            // The DevEUI is "0011" plus twelve hex digits from a Guid, sixteen digits in all.
            string dev = LoraHelp.NewAddr(), eui = "0011" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();
            const string connected = "Lora-сервер подключен.", failed = "Lora-сервер - нет подключения";
            // the stand-in on a port of its own: the program's ER-Telecom uplink listener takes 8080
            var er = new LoraNetwork.LoraNetworkServer(0, ServerFixture.LoraUser, ServerFixture.LoraPassword, "http://127.0.0.1:8080/") { UplinkFormat = "thingpark" }.Start();
            var seen = new List<ActivityEventArgs>();
            EventHandler<ActivityEventArgs> h = (s, e) => { lock (seen) seen.Add(e); };
            try
            {
                using (new SavedSettings(f))
                    try
                    {
                        int connectedBefore, failedBefore;
                        using (var db = Api.Db())
                        {
                            // Log entries are counted before the switch, so only the rows added by
                            // the restart are compared.
                            connectedBefore = ServerCoreTests.Logged(db, connected);
                            LoraHelp.DevType(db, DevicesApiTests.NemaGuid);
                        }
                        // The server and f.Lora stop before the protocol and address change, and
                        // LoadSettings reads the new values before Start.
                        f.Server.Stoping();
                        f.Lora.Stop();
                        Settings.Default.WanProtokol = (byte) LoraWanProtokol.ERTelecom;
                        Settings.Default.WanConnect = er.Url;
                        f.Server.LoadSettings();
                        f.Server.Start();
                        using (var db = Api.Db())
                        {
                            // The restart must log exactly one successful connection.
                            Assert.Equal(connectedBefore + 1, ServerCoreTests.Logged(db, connected));
                            failedBefore = ServerCoreTests.Logged(db, failed);
                        }

                        var body = new JObject { ["serial"] = eui, ["code"] = dev, ["type"] = DevicesApiTests.NemaGuid, ["appkey"] = Guid.NewGuid().ToString("N"),
                            ["appskey"] = Guid.NewGuid().ToString("N"), ["nwkskey"] = Guid.NewGuid().ToString("N"), ["profile"] = "ixlavia_nema_v2" };
                        // Creating a device through the API must register a node on the second
                        // server with the same keys and profile.
                        f.Send(HttpMethod.Post, "api/devices/create", f.AdminToken, body).Json();
                        Assert.Contains(er.Nodes, n => (string) n["devaddr"] == dev && (string) n["deveui"] == eui && (string) n["nwkskey"] == (string) body["nwkskey"]
                            && (string) n["appskey"] == (string) body["appskey"] && (string) n["profile"] == "ixlavia_nema_v2");
                        // create's first command goes out as the client's downlink
                        Assert.Equal("{\"port\":201,\"data\":\"000400\"}", LoraHelp.Downlinks(er, dev).Single()["body"].ToString(Formatting.None));

                        // A new group from the smartsockets route appears there with deveui
                        // "02010101" plus the group address, and the shared digest instance can
                        // delete it again.
                        string group = (string) f.Send(HttpMethod.Put, "api/smartsockets/newmulticast", f.AdminToken, new JObject()).Json()["multicast_devaddr"];
                        Assert.Contains(er.MulticastChannels, c => (string) c["devaddr"] == group && (string) c["deveui"] == "02010101" + group);
                        Assert.True(DravonexPowerHttpServer.digest.DeleteMulticast(group));
                        Assert.DoesNotContain(er.MulticastChannels, c => (string) c["devaddr"] == group);

                        f.Server.OnActivityChange += h;
                        // The queued downlink becomes the second one on that server, after
                        // create's first command.
                        DravonexPowerHttpServer.CurrentQueue.Add(new QueueItem(dev, 3, LoraProfiles.ixlavia_nema_v2, "{\"port\":3,\"data\":\"02\"}"));
                        Assert.True(LoraHelp.WaitFor(() => LoraHelp.Downlinks(er, dev).Length == 2));
                        Assert.Equal("02", (string) LoraHelp.Downlinks(er, dev)[1]["body"]["data"]);
                        // The uplink, with rssi -80, reaches the listener and completes the item
                        // without an error event.
                        Assert.Equal(HttpStatusCode.NoContent, er.PostUplink(dev, 3, "070A0502", -80));
                        Assert.True(LoraHelp.WaitFor(() => !DravonexPowerHttpServer.CurrentQueue.ToArray().Any(q => q.DevAddr == dev)));
                        lock (seen)
                        {
                            Assert.Contains(seen, e => e.DevAddr == dev && e.Dir == 0 && e.Data == "070A0502" && e.Rssi == -80);
                            Assert.DoesNotContain(seen, e => e.DevAddr == dev && e.Error);
                        }
                        // an uplink sent chunked, without a Content-Length, is read whole
                        var chunked = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:8080/") { Content = new StringContent(new JObject { ["DevEUI_uplink"] =
                            new JObject { ["DevAddr"] = dev, ["DevEUI"] = eui, ["FPort"] = 3, ["payload_hex"] = "070A0503" } }.ToString(), Encoding.UTF8, "application/json") };
                        // With chunked transfer the request has no Content-Length. The listener
                        // must still read the whole JSON and raise an event for its payload.
                        chunked.Headers.TransferEncodingChunked = true;
                        Assert.Equal(HttpStatusCode.NoContent, f.Http.SendAsync(chunked).Result.StatusCode);
                        lock (seen)
                            Assert.Contains(seen, e => e.DevAddr == dev && e.Data == "070A0503");

                        // A restart with a wrong password must log exactly one failed connection.
                        f.Server.Stoping();
                        Settings.Default.WanPass = "wrong";
                        f.Server.LoadSettings();
                        f.Server.Start();
                        using (var db = Api.Db())
                            Assert.Equal(failedBefore + 1, ServerCoreTests.Logged(db, failed));
                    }
                    finally
                    {
                        f.Server.OnActivityChange -= h;
                        // The server stops here; the outer finally brings f.Lora and the fixture's
                        // server back for the other tests.
                        f.Server.Stoping();
                    }
            }
            finally
            {
                er.Stop();
                f.Lora.Start();
                f.EnsureStarted();
            }
        });
    }

    static class LoraHelp
    {
        static readonly Random rnd = new Random();

        /// <summary>
        /// rnd.Next(0x1000000) gives 0 to 0xFFFFFF, and X6 pads the result to six upper-case hex
        /// digits, so the default prefix gives an address such as 0A00012F. The lock guards the
        /// shared Random, which is not thread-safe.
        /// </summary>
        public static string NewAddr(string prefix = "0A")
        {
            lock (rnd) return prefix + rnd.Next(0x1000000).ToString("X6");
        }

        /// <summary>
        /// Checks the condition first, then every 100 ms. Returns true as soon as the condition
        /// holds, and false once the deadline, 20 s by default, has passed.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public static JObject[] Downlinks(ServerFixture f, string devaddr) => Downlinks(f.Lora, devaddr);

        /// <summary>
        /// Compares devaddr ignoring case, so 0a00012f and 0A00012F match the same device.
        /// </summary>
        public static JObject[] Downlinks(LoraNetwork.LoraNetworkServer lora, string devaddr) =>
            lora.Downlinks.Where(d => string.Equals((string)d["devaddr"], devaddr, StringComparison.OrdinalIgnoreCase)).ToArray();

        /// <summary>
        /// Finds a type by GUID ignoring case, or inserts one named after characters 1 to 8 of the
        /// GUID, which skips a leading brace. The GUID must therefore be at least nine characters
        /// long.
        /// </summary>
        public static Devices_Type DevType(dbPowerExtDataContext db, string guid)
        {
            var t = db.Devices_Type.FirstOrDefault(d => d.Type_Guid.ToUpper() == guid.ToUpper());
            if (t != null) return t;
            t = new Devices_Type(db) { Type_Guid = guid, Name = "Тип " + guid.Substring(1, 8) };
            db.SubmitChanges();
            return t;
        }

        public static JToken Json(HttpResponseMessage r) => JToken.Parse(r.Content.ReadAsStringAsync().Result);
    }

    /// <summary>A minimal MQTT 3.1.1 subscriber (QoS 0) on the loopback mosquitto.</summary>
    sealed class MqttSubscriber : IDisposable
    {
        /// <summary>
        /// The field initialiser connects, so if no broker listens on port 1883 the constructor
        /// throws.
        /// </summary>
        readonly TcpClient tcp = new TcpClient("127.0.0.1", 1883);
        readonly List<string> messages = new List<string>();

        public MqttSubscriber(string topic)
        {
            // CONNECT (0x10): protocol name MQTT, level 4, flags 2 for a clean session, a 60 s
            // keep-alive, then a random client id.
            Send(0x10, Str("MQTT").Concat(new byte[] { 4, 2, 0, 60 }).Concat(Str("test-" + Guid.NewGuid().ToString("N").Substring(0, 10))));
            // The broker must answer with CONNACK (0x20) before the subscription is sent.
            Assert.Equal(0x20, Read(out _));
            // SUBSCRIBE (0x82, with the flag bits MQTT requires): packet id 1, the topic and QoS
            // 0. The broker must answer with SUBACK (0x90).
            Send(0x82, new byte[] { 0, 1 }.Concat(Str(topic)).Concat(new byte[] { 0 }));
            Assert.Equal(0x90, Read(out _));
            new Thread(() =>
            {
                try
                {
                    // Keeps only PUBLISH packets, type 3 in the high nibble. With QoS 0 the body
                    // is a two-byte big-endian topic length, the topic, then the payload; for
                    // nema_data (9 bytes) the payload starts at offset 11. The loop ends when
                    // Dispose closes the socket and Read throws.
                    while (true)
                        if ((Read(out byte[] p) >> 4) == 3)
                            lock (messages) messages.Add(Encoding.UTF8.GetString(p, 2 + (p[0] << 8 | p[1]), p.Length - 2 - (p[0] << 8 | p[1])));
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Returns an array taken under the lock, so callers can poll it while the reader thread
        /// adds.
        /// </summary>
        public string[] Messages { get { lock (messages) return messages.ToArray(); } }

        /// <summary>
        /// An MQTT string: a two-byte big-endian length, then the UTF-8 bytes.
        /// </summary>
        static IEnumerable<byte> Str(string s) { byte[] b = Encoding.UTF8.GetBytes(s); return new[] { (byte)(b.Length >> 8), (byte)b.Length }.Concat(b); }

        void Send(byte type, IEnumerable<byte> body)
        {
            byte[] b = body.ToArray();
            var packet = new List<byte> { type };
            int len = b.Length;
            // Remaining length in seven-bit groups, low group first, with bit 7 set while more
            // groups follow: 200 becomes 0xC8 0x01.
            do { packet.Add((byte)(len % 128 | (len > 127 ? 128 : 0))); len /= 128; } while (len > 0);
            packet.AddRange(b);
            tcp.GetStream().Write(packet.ToArray(), 0, packet.Count);
        }

        int Read(out byte[] body)
        {
            NetworkStream s = tcp.GetStream();
            int type = s.ReadByte(), len = 0, mul = 1, b;
            if (type < 0) throw new IOException("MQTT: соединение закрыто");
            // Decodes the same encoding: 0xC8 adds 72 and mul becomes 128, then 0x01 adds 128, so
            // len is 200.
            do { b = s.ReadByte(); len += (b & 127) * mul; mul *= 128; } while ((b & 128) != 0);
            body = new byte[len];
            // Loops because one Read may return fewer bytes than asked; a return of zero means the
            // socket closed.
            for (int off = 0, n; off < len; off += n)
                if ((n = s.Read(body, off, len - off)) <= 0) throw new IOException("MQTT: соединение закрыто");
            return type;
        }

        /// <summary>
        /// Closing the socket makes the reader thread's Read throw, which ends that thread.
        /// </summary>
        public void Dispose() => tcp.Close();
    }
}
