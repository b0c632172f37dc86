/*
 * Talks to a Lora server over HTTP with Digest authentication and wraps its REST endpoints for
 * multicast channels, nodes and uplink messages. Init stores the host and credentials and calls
 * Auth, which probes /api/servers and learns realm and nonce from a 401 challenge. GrabResponse
 * performs each later request. It sends a digest header up front while the stored cnonce is under
 * an hour old, and it answers a new 401 challenge once. Realm, nonce, cnonce and the nonce counter
 * are shared instance state that each request reads and updates. The support methods hold the
 * shared LockWan lock around each GrabResponse call they make.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using PowerHttpServer.Queue;
using PowerExt;
using System.Net.Http;
using System.Net.Http.Headers;


namespace PowerHttpServer
{
    public class DigestAuthFixer : IDigestAuthFixer
    {
        /// <summary>
        /// Base URL; request paths such as /api/nodes are appended to it by plain string
        /// concatenation.
        /// </summary>
        string _host;
        string _user;
        string _password;

        /// <summary>
        /// Challenge state. Realm and nonce come from the last 401 WWW-Authenticate header, and _nc
        /// counts the digest headers built since then. _cnonce with _cnonceDate decides whether a
        /// header goes out before any challenge.
        /// </summary>
        string _realm;
        string _nonce;
        string _qop;
        int _nc;
        string _cnonce;
        DateTime _cnonceDate;
        /// <summary>
        /// GrabResponse sets this while its request is in flight, and other callers spin in 100 ms
        /// steps until it is cleared; Auth only clears it.
        /// </summary>
        bool _busy;

        /// <summary>
        /// Holds the reason for the last failure: an exception message, a missing challenge field,
        /// or the HTTP status name. GrabResponse resets it to empty at the start of each call.
        /// </summary>
        public string Error { get; set; }


        public DigestAuthFixer()
        {
            _busy = false;
        }

        /// <summary>
        /// Returns whether the probe in Auth ended with a success status; on false the reason is in
        /// Error.
        /// </summary>
        public bool Init(string host, string user, string password)
        {
            _host = host;
            _user = user;
            _password = password;
            return Auth();
        }

        /// <summary>
        /// Returns the MD5 as 32 lowercase hex characters; this is used for HA1, HA2 and the
        /// response value. The ASCII encoding turns non-ASCII characters in the user or password
        /// into '?' before hashing.
        /// </summary>
        string CalculateMd5Hash(string input)
        {
            var inputBytes = Encoding.ASCII.GetBytes(input);
            var hash = MD5.Create().ComputeHash(inputBytes);
            var sb = new StringBuilder();
            foreach (var b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Extracts a quoted value such as realm="x" from a WWW-Authenticate header. Throws
        /// ApplicationException when it is absent; Auth and GrabResponse then fail with it in Error.
        /// </summary>
        string GrabHeaderVar(string varName, string header)
        {
            // Takes the first quoted occurrence: for the header realm="lora", nonce="abc", a call
            // for nonce returns abc.
            var regHeader = new Regex(String.Format("{0}=\"([^\"]*)\"", varName));
            var matchHeader = regHeader.Match(header);
            if (matchHeader.Success)
                return matchHeader.Groups[1].Value;
            throw new ApplicationException(String.Format("Header {0} not found", varName));
        }

        /// <summary>
        /// Each call advances _nc, so the first header after a fresh challenge uses 1. The response
        /// hash is MD5(HA1:nonce:HA2), where HA1 = MD5(user:realm:password) and HA2 =
        /// MD5(method:dir).
        /// </summary>
        string GetDigestHeader(string dir, string method)
        {
            _nc = _nc + 1;

            var ha1 = CalculateMd5Hash(string.Format("{0}:{1}:{2}", _user, _realm, _password));
            var ha2 = CalculateMd5Hash(string.Format("{0}:{1}", method, dir));
            var response = CalculateMd5Hash(string.Format("{0}:{1}:{5}", ha1, _nonce, _nc, _cnonce, _qop ?? "", ha2));

            return string.Format("Digest username=\"{0}\", realm=\"{1}\", nonce=\"{2}\", uri=\"{3}\", response=\"{4}\"",
                                 _user, _realm, _nonce, dir, response, _qop ?? "", _nc, _cnonce);
        }

        bool Auth()
        {
            // /api/servers serves only as a probe that triggers the challenge and checks the
            // credentials; its body is not read.
            string url = _host + "/api/servers";
            var Uri = new Uri(url);

            System.Diagnostics.Debug.Write($"Авторизация на сервере Lora\r\n");
            HttpResponseMessage response = null;

            using (var httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromSeconds(60);


                // A header is sent before any challenge only while a cnonce exists and is under
                // one hour old. A cnonce made 59 minutes ago is reused; one made 61 minutes ago is
                // not, so the request goes out bare and draws a new 401.
                if (!String.IsNullOrEmpty(_cnonce) && DateTime.Now.Subtract(_cnonceDate).TotalHours < 1)
                    httpClient.DefaultRequestHeaders.Authorization = AuthenticationHeaderValue.Parse(GetDigestHeader(Uri.LocalPath, "GET"));
                try
                {
                    // .Result blocks until the response arrives. A 60-second timeout surfaces as
                    // an AggregateException, whose message lands in Error.
                    response = httpClient.GetAsync(Uri).Result;
                }
                catch (Exception e)
                {
                    _busy = false;
                    this.Error = e.Message;
                    return false;
                }

                // A 401 brings a fresh challenge, so realm and nonce are replaced, the counter
                // restarts, and a new cnonce is drawn before one retry with the header. A second
                // 401 is not retried and gives false.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    var header = response.Headers.WwwAuthenticate.ToString();
                    try
                    {
                        _realm = GrabHeaderVar("realm", header);
                        _nonce = GrabHeaderVar("nonce", header);
                    }
                    catch (ApplicationException e)
                    {
                        _busy = false;
                        this.Error = e.Message;
                        return false;
                    }

                    
                    _nc = 0;
                    // Random.Next excludes its upper bound, so the cnonce is a decimal string from
                    // 123400 to 9999998.
                    _cnonce = new Random().Next(123400, 9999999).ToString();
                    _cnonceDate = DateTime.Now;
                    httpClient.DefaultRequestHeaders.Authorization = AuthenticationHeaderValue.Parse(GetDigestHeader(Uri.LocalPath, "GET"));
                    try
                    {
                        response = httpClient.GetAsync(Uri).Result;
                    }
                    catch (Exception e)
                    {
                        _busy = false;
                        this.Error = e.Message;
                        return false;
                    }
                    _busy = false;
                    if (response.IsSuccessStatusCode)
                        return true;
                    return false;

                }
                else if (response.IsSuccessStatusCode)
                    return true;
                return false;
            }

            
        }

        /// <summary>
        /// Returns the body for 200, an empty string for any other 2xx status, and null on failure
        /// with the reason in Error. Method names other than GET, POST, PUT or DELETE fall back to
        /// a GET request, yet the string as passed is what goes into the digest. POST and PUT send
        /// data as application/json; a null data makes StringContent throw inside the try, so the
        /// call returns null.
        /// </summary>
        public string GrabResponse(string dir, string Method = "GET", string data = null, bool multicast = false)
        {
            

            // Waits until no other request holds the flag, then claims it; each return below
            // clears it again.
            while (_busy)
                Thread.Sleep(100);
            _busy = true;
            Error = "";

            string url = _host + dir;
            var Uri = new Uri(url);

            HttpMethod method = HttpMethod.Get;

            switch (Method)
            {
                case "GET":
                    method = HttpMethod.Get;
                    break;
                case "POST":
                    method = HttpMethod.Post;
                    break;
                case "PUT":
                    method = HttpMethod.Put;
                    break;
                case "DELETE":
                    method = HttpMethod.Delete;
                    break;
                default:
                    method = HttpMethod.Get;
                    break;
            }

            using (var httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromSeconds(60);

                // Uri.LocalPath drops host and query string, so only the path enters HA2.
                if (!String.IsNullOrEmpty(_cnonce) && DateTime.Now.Subtract(_cnonceDate).TotalHours < 1)
                    httpClient.DefaultRequestHeaders.Authorization = AuthenticationHeaderValue.Parse(GetDigestHeader(Uri.LocalPath, Method));
                HttpResponseMessage response = null;
                try
                {
                    if (method == HttpMethod.Post)
                        response = httpClient.PostAsync(Uri, new StringContent(data) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } }).Result;
                    else if (method == HttpMethod.Delete)
                        response = httpClient.DeleteAsync(Uri).Result;
                    else if (method == HttpMethod.Put)
                        response = httpClient.PutAsync(Uri, new StringContent(data) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } }).Result;
                    else response = httpClient.GetAsync(Uri).Result;
                }
                catch(Exception e)
                {
                    _busy = false;
                    this.Error = e.Message;
                    return null;
                }
                    

                // The retry sends the same method and body once more, with a header built from the
                // new challenge. If the server still answers 401, the call returns null with
                // Unauthorized in Error.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    System.Diagnostics.Debug.Write($"Авторизация на сервере Lora\r\n");
                    var header = response.Headers.WwwAuthenticate.ToString();
                    try
                    {
                        _realm = GrabHeaderVar("realm", header);
                        _nonce = GrabHeaderVar("nonce", header);
                    }
                    catch (ApplicationException e)
                    {
                        _busy = false;
                        this.Error = e.Message;
                        return null;
                    }

                    
                    _nc = 0;
                    _cnonce = new Random().Next(123400, 9999999).ToString();
                    _cnonceDate = DateTime.Now;
                    httpClient.DefaultRequestHeaders.Authorization = AuthenticationHeaderValue.Parse(GetDigestHeader(Uri.LocalPath, Method));
                    try
                    {
                        if (method == HttpMethod.Post)
                            response = httpClient.PostAsync(Uri, new StringContent(data) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } }).Result;
                        else if (method == HttpMethod.Put)
                            response = httpClient.PutAsync(Uri, new StringContent(data) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } }).Result;
                        else if (method == HttpMethod.Delete)
                            response = httpClient.DeleteAsync(Uri).Result;
                        else
                            response = httpClient.GetAsync(Uri).Result;
                    }
                    catch(Exception e)
                    {
                        _busy = false;
                        this.Error = e.Message;
                        return null;
                    }
                }
                _busy = false;
                // A 201 or 204 therefore yields an empty string. SetMulticast, SendMessage,
                // DeleteMulticast and SetDevice count that as success, since they test only for
                // null.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    return response.Content.ReadAsStringAsync().Result;
                else if (response.IsSuccessStatusCode)
                    return "";
                this.Error = response.StatusCode.ToString();
                return null;
            }
        }

        #region Методы поддержки сервера
        /// <summary>
        /// Registers a multicast channel by POSTing its address, its profile names, its session
        /// keys and a downlink frame counter that starts at 0. Any non-null reply counts as
        /// success, an empty one included.
        /// </summary>
        public bool SetMulticast(Multicast multicast)
        {
            if (multicast == null)
                return false;

            JObject json = new JObject(
                new JProperty("devaddr", new JValue(multicast.DevAddr)),
                new JProperty("profiles", multicast.Profiles.Select(p=>p.ToString()).ToArray()),
                new JProperty("nwkskey", new JValue(multicast.NwksKey)),
                new JProperty("appskey", new JValue(multicast.AppsKey)),
                new JProperty("fcntdown", new JValue(0L))
                );
            string response = null;
            // LockWan is shared server-wide, so WAN requests from different callers run one at a
            // time in addition to the _busy flag.
            lock (DravonexPowerHttpServer.This.LockWan)
            {
                response = GrabResponse("/api/multicast_channels", "POST", json.ToString(Formatting.None), false);
            }
            if (response == null)
                return false;
            return true;
        }

        /// <summary>
        /// Posts the queued RequestData as given to /in/{DevAddr} under the application/json
        /// content type.
        /// </summary>
        public bool SendMessage(QueueItem item)
        {
            string result = null;
            lock (DravonexPowerHttpServer.This.LockWan)
            {
                result = GrabResponse("/in/" + item.DevAddr, "POST", item.RequestData);
            }
            if (result == null)
                return false;
            return true;
        }

        /// <summary>
        /// The address goes into the URL path; false means the request failed or the status was not
        /// 2xx.
        /// </summary>
        public bool DeleteMulticast(string devaddr)
        {
            string result;
            lock (DravonexPowerHttpServer.This.LockWan)
            {
                result = GrabResponse("/api/multicast_channels/" + devaddr, "DELETE");
            }
            if (result == null)
                return false;
            return true;
        }

        public void SetLocation(acc_RealDevice real)
        {
        }

        /// <summary>
        /// An empty reply and a failed one both give an empty array, so only Error tells them
        /// apart. Filtering on devaddr ignores case, and a null filter keeps all channels. A
        /// missing profiles field gives no profiles, and unknown profile names map to nothing.
        /// </summary>
        public Multicast[] GetMulticasts(string devaddr = null)
        {
            string result;
            lock (DravonexPowerHttpServer.This.LockWan)
            {
                result = GrabResponse("/api/multicast_channels");
            }
            if (string.IsNullOrEmpty(result))
                return new Multicast[0];

            return JArray.Parse(result).OfType<JObject>()
                .Where(j => devaddr == null || string.Equals((string)j["devaddr"], devaddr, StringComparison.OrdinalIgnoreCase))
                .Select(j => new Multicast
                {
                    Ref = (string)j["devaddr"],
                    DevAddr = (string)j["devaddr"],
                    Profiles = (j["profiles"] ?? new JArray()).Select(p => ParseProfile((string)p)).ToArray(),
                    NwksKey = (string)j["nwkskey"],
                    AppsKey = (string)j["appskey"]
                }).ToArray();
        }

        /// <summary>
        /// Fetches the whole node list and filters it locally through ParseDevices.
        /// </summary>
        public Device[] GetDevices(string devaddr)
        {
            string result;
            lock (DravonexPowerHttpServer.This.LockWan)
            {
                result = GrabResponse("/api/nodes");
            }
            return ParseDevices(result, devaddr);
        }

        /// <summary>
        ///     Устройства из ответа Lora-сервера (JSON-массив), отобранные по devaddr или deveui
        /// </summary>
        internal static Device[] ParseDevices(string result, string devaddr)
        {
            // The filter matches either devaddr or deveui, ignoring case, so a DevEUI passed as
            // devaddr still finds the node. Array elements that are not objects are skipped, and a
            // reply that is not a JSON array makes JArray.Parse throw. The raw profile string is
            // kept in ServerProfile alongside the parsed enum.
            if (string.IsNullOrEmpty(result))
                return new Device[0];

            return JArray.Parse(result).OfType<JObject>()
                .Where(j => devaddr == null || string.Equals((string)j["devaddr"], devaddr, StringComparison.OrdinalIgnoreCase)
                            || string.Equals((string)j["deveui"], devaddr, StringComparison.OrdinalIgnoreCase))
                .Select(j => new Device
                {
                    DevAddr = (string)j["devaddr"],
                    DevEUI = (string)j["deveui"],
                    ServerProfile = (string)j["profile"],
                    Profile = ParseProfile((string)j["profile"]),
                    NwksKey = (string)j["nwkskey"],
                    AppsKey = (string)j["appskey"]
                }).ToArray();
        }

        /// <summary>
        /// Takes the first matching node; no match, or a failed fetch, gives LoraProfiles.nothing.
        /// </summary>
        public LoraProfiles GetLoraProfiles(string devaddr)
        {
            Device device = GetDevices(devaddr).FirstOrDefault();
            return device == null ? LoraProfiles.nothing : device.Profile;
        }

        /// <summary>
        /// A device without DevAddr is rejected before any request. The profile goes out by enum
        /// name, the form ParseProfile reads back.
        /// </summary>
        public bool SetDevice(Device device)
        {
            if (device == null || string.IsNullOrEmpty(device.DevAddr))
                return false;
            JObject json = new JObject
            {
                {"deveui", device.DevEUI}, {"devaddr", device.DevAddr}, {"appskey", device.AppsKey},
                {"nwkskey", device.NwksKey}, {"profile", device.Profile.ToString()}
            };
            string result;
            lock (DravonexPowerHttpServer.This.LockWan)
            {
                result = GrabResponse("/api/nodes", "POST", json.ToString(Formatting.None));
            }
            return result != null;
        }

        /// <summary>
        /// This Enum.TryParse overload is case-sensitive and also accepts numeric strings; null,
        /// empty or unknown names give nothing.
        /// </summary>
        internal static LoraProfiles ParseProfile(string name)
        {
            LoraProfiles profile;
            return Enum.TryParse(name, out profile) ? profile : LoraProfiles.nothing;
        }
         

        #endregion
    }
}
