// Stand-in for the LoRa network server that the program talks to: the HTTP API used by DigestAuthFixer
// (protocol DravonexLoraWAN: Digest auth in the RFC 2069 form the client computes, /api/servers, /api/devices,
// /api/nodes, /api/multicast_channels, POST /in/{devaddr}) and by DravonexApiOnLora (protocol DravonexApi,
// no auth: PUT /api/devices/{serial}). It keeps only what clients send it and posts uplinks to the
// program's /uplink in the form UplinkController.EvaluatePost reads. Loopback only.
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
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LoraNetwork
{
    public class LoraNetworkServer
    {
        readonly HttpListener listener = new HttpListener();
        readonly object sync = new object();
        readonly HashSet<string> nonces = new HashSet<string>();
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

        public void Stop()
        {
            listener.Close();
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
                // /test/* is this stand-in's own control (uplinks, listings), outside the server's API.
                if (!path.StartsWith("/test/") && !Authorized(request))
                {
                    string nonce = Guid.NewGuid().ToString("N");
                    lock (sync)
                        nonces.Add(nonce);
                    context.Response.AddHeader("WWW-Authenticate", "Digest realm=\"" + Realm + "\", nonce=\"" + nonce + "\"");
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
            // DigestAuthFixer.DeleteMulticast calls /multicast_channels/{devaddr} (without api/); both are served.
            if ((first == "api" && s.Length == 3 && second == "multicast_channels") || (first == "multicast_channels" && s.Length == 2))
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

        static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Posts one uplink to UplinkTarget as {"devaddr","deveui","port","data"(hex),"rssi"}; deveui is taken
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
                var response = client.PostAsync(UplinkTarget, new StringContent(uplink.ToString(Formatting.None), Encoding.UTF8, "application/json")).Result;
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
