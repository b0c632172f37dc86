// Stand-in for the registration API server ("сервер регистрации", apiServer) that api/ixlavia_device/load
// registers devices on (Ixlavia_DeviceController Auth and Registering): POST /api/auth/token with
// {"data":{"attributes":{"username","password"}}} gives a Bearer token; POST /api/ixlavia_device/new with that
// token keeps the device description it is sent. State is only what clients send. Loopback only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RegistrationApi
{
    public class RegistrationApiServer
    {
        readonly HttpListener listener = new HttpListener();
        readonly object sync = new object();
        readonly Dictionary<string, DateTime> tokens = new Dictionary<string, DateTime>();
        readonly List<JObject> devices = new List<JObject>();

        /// <summary>Port on 127.0.0.1; 0 picks a free one at Start.</summary>
        public int Port { get; private set; }
        public string User { get; private set; }
        public string Password { get; private set; }
        /// <summary>Token lifetime, as expires_in of the answer.</summary>
        public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(2);
        /// <summary>The address the program's load request takes (host:port).</summary>
        public string Address { get { return "127.0.0.1:" + Port; } }
        public event Action<string> Log;

        public RegistrationApiServer(int port, string user, string password)
        {
            Port = port;
            User = user;
            Password = password;
        }

        /// <summary>Device descriptions received on /api/ixlavia_device/new (one per devaddr).</summary>
        public JObject[] Devices
        {
            get
            {
                lock (sync)
                    return devices.Select(j => (JObject)j.DeepClone()).ToArray();
            }
        }

        public RegistrationApiServer Start()
        {
            if (Port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            listener.Prefixes.Add("http://" + Address + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "RegistrationApiServer" }.Start();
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
            // Mono's HttpListener has already answered 411 to a POST with neither length nor chunks.
            if (request.HttpMethod == "POST" && request.Headers["Content-Length"] == null && request.Headers["Transfer-Encoding"] == null)
                return;
            string body = "";
            if (request.HasEntityBody)
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
                    body = reader.ReadToEnd();
            string route = request.HttpMethod + " " + request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            int status;
            JToken reply;
            try
            {
                if (route == "POST /api/auth/token")
                    status = Token(body, out reply);
                else if (route == "POST /api/ixlavia_device/new")
                    status = NewDevice(request.Headers["Authorization"], body, out reply);
                else if (route == "GET /test/devices")
                {
                    reply = new JArray(Devices);
                    status = 200;
                }
                else
                {
                    reply = new JObject { { "error", "нет такого пути" } };
                    status = 404;
                }
            }
            catch (Exception e)
            {
                // Only a malformed request body gets here (JSON of the wrong form).
                reply = new JObject { { "error", e.Message } };
                status = 400;
            }
            Log?.Invoke(request.HttpMethod + " " + request.RawUrl + " " + body + " -> " + status);
            var response = context.Response;
            try
            {
                response.StatusCode = status;
                byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException)
            {
                Log?.Invoke("клиент отключился: " + e.Message);
            }
        }

        int Token(string body, out JToken reply)
        {
            var attributes = JObject.Parse(body)["data"]?["attributes"] as JObject;
            string user = (string)attributes?["username"], password = (string)attributes?["password"];
            if (user == null || password == null)
            {
                reply = new JObject { { "error", "Нет атрибутов" } };
                return 400;
            }
            if (user != User || password != Password)
            {
                reply = new JObject { { "error", "Пользователь не существует или неправильный пароль." } };
                return 403;
            }
            string access = Guid.NewGuid().ToString();
            lock (sync)
                tokens[access] = DateTime.Now + TokenLifetime;
            reply = new JObject
            {
                { "access_token", access }, { "expires_in", ((int)TokenLifetime.TotalSeconds).ToString() }, { "token_type", "Bearer" },
                { "refresh_token", Guid.NewGuid().ToString() }
            };
            return 200;
        }

        int NewDevice(string authorization, string body, out JToken reply)
        {
            DateTime expires;
            string token = authorization != null && authorization.StartsWith("Bearer ") ? authorization.Substring(7).Trim() : "";
            lock (sync)
                if (!tokens.TryGetValue(token, out expires) || expires < DateTime.Now)
                {
                    reply = new JObject { { "error", "Невалидный токен" } };
                    return 401;
                }
            var device = JObject.Parse(body);
            string devaddr = (string)device["devaddr"];
            lock (sync)
            {
                if (!string.IsNullOrEmpty(devaddr))
                    devices.RemoveAll(d => string.Equals((string)d["devaddr"], devaddr, StringComparison.OrdinalIgnoreCase));
                devices.Add(device);
            }
            reply = device.DeepClone();
            return 200;
        }
    }
}
