// Stand-in for the LoRa network server that the program talks to: the HTTP API used by DigestAuthFixer
// (protocol DravonexLoraWAN: Digest auth in the RFC 2069 form the client computes, /api/servers, /api/devices,
// /api/nodes, /api/multicast_channels, POST /in/{devaddr}) and by DravonexApiOnLora (protocol DravonexApi,
// no auth: PUT /api/devices/{serial}), and the ER-Telecom ThingPark API used by ERAuthFixer (protocol ERTelecom:
// client-credentials token POST /admin/latest/api/oauth/token, Bearer on /core/latest/api/devices,
// /core/latest/api/multicastGroups[/{ref}] and POST /thingpark/lrc/rest/downlink?DevEUI=&FPort=&Payload=) over the
// same devices, channels and downlinks. It keeps only what clients send it and posts uplinks to the program's
// /uplink in the form UplinkController.EvaluatePost reads, or as ThingPark JSON to the ER-Telecom listener
// (UplinkController.ErTelecomPost). Loopback only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LoraNetwork
{
    public class LoraNetworkServer
    {
        readonly HttpListener listener = new HttpListener();
        readonly object sync = new object();
        readonly HashSet<string> nonces = new HashSet<string>();
        readonly Dictionary<string, DateTime> tokens = new Dictionary<string, DateTime>();
        readonly List<JObject> devices = new List<JObject>(), nodes = new List<JObject>(), channels = new List<JObject>(),
            downlinks = new List<JObject>(), uplinks = new List<JObject>();

        /// <summary>Port on 127.0.0.1; 0 picks a free one at Start.</summary>
        public int Port { get; private set; }
        /// <summary>Digest user and password; an empty user serves without auth (the DravonexApi client sends none).</summary>
        public string User { get; private set; }
        public string Password { get; private set; }
        public string Realm { get; set; } = "LoraNetworkServer";
        /// <summary>The program's uplink address, e.g. http://127.0.0.1:8000/uplink.</summary>
        public string UplinkTarget { get; set; }
        /// <summary>"thingpark" posts uplinks as {"DevEUI_uplink":{...}} (the ER-Telecom listener); otherwise DravonexLoraWAN JSON.</summary>
        public string UplinkFormat { get; set; }
        /// <summary>Seconds a ThingPark token lives (its expires_in).</summary>
        public int TokenLifetime { get; set; } = 3600;
        public string Url { get { return "http://127.0.0.1:" + Port; } }
        public event Action<string> Log;

        public LoraNetworkServer(int port, string user, string password, string uplinkTarget)
        {
            Port = port;
            User = user;
            Password = password ?? "";
            UplinkTarget = uplinkTarget;
        }

        public JObject[] Devices { get { return Copy(devices); } }
        public JObject[] Nodes { get { return Copy(nodes); } }
        public JObject[] MulticastChannels { get { return Copy(channels); } }
        /// <summary>Downlinks received on POST /in/{devaddr}: {"devaddr", "time", "body"}.</summary>
        public JObject[] Downlinks { get { return Copy(downlinks); } }
        /// <summary>Uplinks posted to the program, each with the status it answered.</summary>
        public JObject[] Uplinks { get { return Copy(uplinks); } }

        JObject[] Copy(List<JObject> list)
        {
            lock (sync)
                return list.Select(j => (JObject)j.DeepClone()).ToArray();
        }

        public LoraNetworkServer Start()
        {
            if (Port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "LoraNetworkServer" }.Start();
            return this;
        }

        /// <summary>Stops listening; Start serves the same state again.</summary>
        public void Stop()
        {
            listener.Stop();
        }

        void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    if (!listener.IsListening)
                        return;
                    continue;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            // Mono's HttpListener has already answered 411 to a POST/PUT with neither length nor chunks.
            if ((request.HttpMethod == "POST" || request.HttpMethod == "PUT") && request.Headers["Content-Length"] == null && request.Headers["Transfer-Encoding"] == null)
                return;
            string body = "";
            if (request.HasEntityBody)
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
                    body = reader.ReadToEnd();
            string path = request.Url.AbsolutePath;
            int status;
            JToken reply = null;
            try
            {
                // /test/* is this stand-in's own control (uplinks, listings), outside the server's API. The ThingPark
                // routes take the Bearer token that the token route gives for the client credentials.
                bool bearer = path.StartsWith("/core/") || path.StartsWith("/thingpark/");
                if (!path.StartsWith("/test/") && path != "/admin/latest/api/oauth/token" && !(bearer ? BearerAuthorized(request) : Authorized(request)))
                {
                    string nonce = Guid.NewGuid().ToString("N");
                    lock (sync)
                        nonces.Add(nonce);
                    context.Response.AddHeader("WWW-Authenticate", bearer ? "Bearer realm=\"" + Realm + "\"" : "Digest realm=\"" + Realm + "\", nonce=\"" + nonce + "\"");
                    status = 401;
                }
                else
                    status = Route(request.HttpMethod, path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries), request.QueryString, body, out reply);
            }
            catch (AggregateException e)
            {
                // The program's /uplink did not answer.
                status = 502;
                reply = new JObject { { "error", e.GetBaseException().Message } };
            }
            catch (Exception e)
            {
                // Anything else comes from a malformed request (JSON, query values).
                status = 400;
                reply = new JObject { { "error", e.Message } };
            }
            Log?.Invoke(request.HttpMethod + " " + request.RawUrl + " " + body + " -> " + status);
            var response = context.Response;
            try
            {
                response.StatusCode = status;
                if (reply != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                    response.ContentType = "application/json; charset=utf-8";
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                response.Close();
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException)
            {
                Log?.Invoke("клиент отключился: " + e.Message);
            }
        }

        /// <summary>Digest check as DigestAuthFixer builds it: response = MD5(MD5(user:realm:pass):nonce:MD5(method:uri)).</summary>
        bool Authorized(HttpListenerRequest request)
        {
            if (string.IsNullOrEmpty(User))
                return true;
            string header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
                return false;
            var values = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(header, "(\\w+)=\"([^\"]*)\""))
                values[m.Groups[1].Value.ToLowerInvariant()] = m.Groups[2].Value;
            string nonce, uri, answer, user, realm;
            if (!values.TryGetValue("nonce", out nonce) || !values.TryGetValue("uri", out uri) || !values.TryGetValue("response", out answer)
                || !values.TryGetValue("username", out user) || !values.TryGetValue("realm", out realm))
                return false;
            lock (sync)
                if (!nonces.Contains(nonce))
                    return false;
            if (user != User || realm != Realm || uri.Split('?')[0] != request.Url.AbsolutePath)
                return false;
            string ha1 = Md5(User + ":" + Realm + ":" + Password);
            string ha2 = Md5(request.HttpMethod + ":" + uri);
            return Md5(ha1 + ":" + nonce + ":" + ha2) == answer;
        }

        /// <summary>Bearer check as ERAuthFixer sends it: a token from the token route that has not expired.</summary>
        bool BearerAuthorized(HttpListenerRequest request)
        {
            if (string.IsNullOrEmpty(User))
                return true;
            string header = request.Headers["Authorization"] ?? "";
            DateTime expires;
            lock (sync)
                return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && tokens.TryGetValue(header.Substring(7).Trim(), out expires) && expires > DateTime.Now;
        }

        static string Md5(string text)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.ASCII.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        int Route(string method, string[] s, System.Collections.Specialized.NameValueCollection query, string body, out JToken reply)
        {
            reply = null;
            string first = s.Length > 0 ? s[0] : "", second = s.Length > 1 ? s[1] : "";
            if (first == "api" && s.Length == 2 && second == "servers" && method == "GET")
            {
                lock (sync)
                    reply = new JArray(new JObject
                    {
                        { "sname", Realm }, { "url", Url }, { "devices", devices.Count }, { "nodes", nodes.Count },
                        { "multicast_channels", channels.Count }, { "downlinks", downlinks.Count }, { "uplinks", uplinks.Count }
                    });
                return 200;
            }
            if (first == "api" && s.Length == 2 && (second == "devices" || second == "nodes" || second == "multicast_channels"))
            {
                var list = second == "devices" ? devices : second == "nodes" ? nodes : channels;
                if (method == "GET")
                {
                    reply = new JArray(Copy(list));
                    return 200;
                }
                if (method == "POST")
                    return Store(list, second == "devices" ? "deveui" : "devaddr", JObject.Parse(body), out reply);
                return 405;
            }
            if (first == "api" && s.Length == 3 && second == "devices")
            {
                lock (sync)
                {
                    var device = Find(devices, "deveui", s[2]);
                    if (method == "GET")
                    {
                        reply = device?.DeepClone();
                        return device == null ? 404 : 200;
                    }
                    if (method == "PUT")
                    {
                        // DravonexApiOnLora.SetLocation: {"lat":..,"lon":..} merged into the device with this serial.
                        var update = JObject.Parse(body);
                        if (device == null)
                            devices.Add(device = new JObject { { "deveui", s[2] } });
                        device.Merge(update);
                        return 204;
                    }
                }
                return 405;
            }
            if (first == "api" && s.Length == 3 && second == "multicast_channels")
            {
                if (method != "DELETE")
                    return 405;
                lock (sync)
                    return channels.Remove(Find(channels, "devaddr", s[s.Length - 1])) ? 204 : 404;
            }
            if (first == "in" && s.Length == 2)
            {
                if (method != "POST")
                    return 405;
                var downlink = new JObject { { "devaddr", s[1] }, { "time", DateTime.Now }, { "body", JObject.Parse(body) } };
                lock (sync)
                    downlinks.Add(downlink);
                return 204;
            }
            if (method == "POST" && string.Join("/", s) == "admin/latest/api/oauth/token")
            {
                // ERAuthFixer.GetToken: a form with grant_type client_credentials, client_id "ertelecom-api/"+login, client_secret.
                var form = HttpUtility.ParseQueryString(body);
                if (form["grant_type"] != "client_credentials" || form["client_id"] != "ertelecom-api/" + User || form["client_secret"] != Password)
                {
                    reply = new JObject { { "error", "invalid_client" } };
                    return 401;
                }
                string token = Guid.NewGuid().ToString("N");
                lock (sync)
                    tokens[token] = DateTime.Now.AddSeconds(TokenLifetime);
                reply = new JObject { { "access_token", token }, { "token_type", "bearer" }, { "expires_in", TokenLifetime } };
                return 200;
            }
            // ThingPark core API: devices are the nodes (ABP sessions), multicast groups the channels, under the
            // ThingPark field names; the ref of either is its devaddr.
            if (first == "core" && s.Length >= 4 && second == "latest" && s[2] == "api" && (s[3] == "devices" || s[3] == "multicastGroups"))
            {
                bool groups = s[3] == "multicastGroups";
                var list = groups ? channels : nodes;
                var names = new Dictionary<string, string>
                    { { "networkAddress", "devaddr" }, { "EUI", "deveui" }, { "networkSessionKey", "nwkskey" }, { "administrativeInfo", groups ? "profiles" : "profile" } };
                if (s.Length == 4 && method == "GET")
                {
                    var back = names.ToDictionary(n => n.Value, n => n.Key);
                    reply = new JArray(Copy(list).Select(j => { var view = Renamed(j, back); view["ref"] = j["devaddr"]; return view; }));
                    return 200;
                }
                if (s.Length == 4 && method == "POST")
                {
                    var item = Renamed(JObject.Parse(body), names);
                    if (!groups)
                        item["appskey"] = item.SelectToken("ApplicationSessionKeyRules[0].applicationSessionKey");
                    return Store(list, "devaddr", item, out reply);
                }
                if (s.Length == 5 && groups && method == "DELETE")
                    lock (sync)
                        return channels.Remove(Find(channels, "devaddr", s[4])) ? 204 : 404;
                return 405;
            }
            if (method == "POST" && string.Join("/", s) == "thingpark/lrc/rest/downlink")
            {
                // ERAuthFixer.SendMessage: the EUI of a device or of a multicast group, the port and the hex payload.
                JObject target;
                lock (sync)
                    target = Find(nodes, "deveui", query["DevEUI"] ?? "") ?? Find(channels, "deveui", query["DevEUI"] ?? "");
                if (target == null)
                    return 404;
                var downlink = new JObject { { "devaddr", target["devaddr"] }, { "time", DateTime.Now },
                    { "body", new JObject { { "port", int.Parse(query["FPort"]) }, { "data", query["Payload"] } } } };
                lock (sync)
                    downlinks.Add(downlink);
                return 204;
            }
            if (first == "test" && s.Length == 2 && method == "GET" && (second == "downlinks" || second == "uplinks"))
            {
                string devaddr = query["devaddr"];
                reply = new JArray((second == "downlinks" ? Downlinks : Uplinks)
                    .Where(j => devaddr == null || Same((string)j["devaddr"], devaddr)));
                return 200;
            }
            if (first == "test" && s.Length == 2 && second == "uplink" && method == "POST")
            {
                if (!string.IsNullOrEmpty(query["target"]))
                    UplinkTarget = query["target"];
                string rssi = query["rssi"];
                var status = PostUplink(query["devaddr"], int.Parse(query["port"] ?? ""), query["data"] ?? "",
                    string.IsNullOrEmpty(rssi) ? (double?)null : double.Parse(rssi, System.Globalization.CultureInfo.InvariantCulture));
                reply = new JObject { { "status", (int)status } };
                return 200;
            }
            return 404;
        }

        int Store(List<JObject> list, string key, JObject item, out JToken reply)
        {
            reply = null;
            string id = (string)item[key];
            if (string.IsNullOrEmpty(id))
            {
                reply = new JObject { { "error", "нет поля " + key } };
                return 400;
            }
            lock (sync)
            {
                list.Remove(Find(list, key, id));
                list.Add(item);
            }
            return 204;
        }

        static JObject Find(List<JObject> list, string key, string id)
        {
            return list.FirstOrDefault(j => Same((string)j[key], id));
        }

        /// <summary>A copy of item with the fields the map names renamed (ThingPark and DravonexLoraWAN names); others as they are.</summary>
        static JObject Renamed(JObject item, Dictionary<string, string> names)
        {
            var result = new JObject();
            string name;
            foreach (var p in item.Properties())
                result[names.TryGetValue(p.Name, out name) ? name : p.Name] = p.Value.DeepClone();
            return result;
        }

        static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Posts one uplink to UplinkTarget as {"devaddr","deveui","port","data"(hex),"rssi"}, or with UplinkFormat
        /// "thingpark" as {"DevEUI_uplink":{"DevAddr","DevEUI","FPort","payload_hex","LrrRSSI"}}; deveui is taken
        /// from the node (or the device linked by "node") with this devaddr. Returns the program's status.
        /// </summary>
        public HttpStatusCode PostUplink(string devaddr, int port, string data, double? rssi = null)
        {
            if (string.IsNullOrEmpty(UplinkTarget))
                throw new InvalidOperationException("не задан адрес uplink программы");
            if (string.IsNullOrEmpty(devaddr) || data.Length % 2 != 0 || !Regex.IsMatch(data, "^[0-9A-Fa-f]*$"))
                throw new FormatException("нужны devaddr и data в hex");
            string deveui;
            lock (sync)
                deveui = (string)Find(nodes, "devaddr", devaddr)?["deveui"] ?? (string)Find(devices, "node", devaddr)?["deveui"];
            var uplink = new JObject { { "devaddr", devaddr }, { "deveui", deveui }, { "port", port }, { "data", data } };
            if (rssi.HasValue)
                uplink.Add("rssi", rssi.Value);
            using (var client = new HttpClient())
            {
                // The thingpark form carries only these five fields, and LrrRSSI is null when no
                // rssi is given; a real ThingPark DevEUI_uplink message also has fields such as
                // Time and FCntUp.
                JObject sent = UplinkFormat != "thingpark" ? uplink : new JObject { { "DevEUI_uplink", new JObject {
                    { "DevAddr", devaddr }, { "DevEUI", deveui }, { "FPort", port }, { "payload_hex", data }, { "LrrRSSI", rssi } } } };
                var response = client.PostAsync(UplinkTarget, new StringContent(sent.ToString(Formatting.None), Encoding.UTF8, "application/json")).Result;
                var kept = (JObject)uplink.DeepClone();
                kept.Add("time", DateTime.Now);
                kept.Add("status", (int)response.StatusCode);
                lock (sync)
                    uplinks.Add(kept);
                return response.StatusCode;
            }
        }
    }
}
