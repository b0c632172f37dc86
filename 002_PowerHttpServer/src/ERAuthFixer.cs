/*
 * Manages calls to a LoRaWAN network server's REST API. It gets an OAuth bearer token through a
 * client-credentials POST and keeps that token with its expiry time. It then sends authenticated
 * GET, POST or DELETE requests built from _host, a path prefix and a caller-supplied path. Init
 * stores the connection data and fetches the first token, and GrabResponse gets a new token before
 * any request made while the token is empty or expired. SetDevice, SetMulticast and
 * DeleteMulticast turn objects into JSON requests, and each holds
 * DravonexPowerHttpServer.This.LockWan around its call, as Auth does around the token fetch.
 * Failures come back as null or false, and Error holds the message or status code.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PowerExt;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace PowerHttpServer
{
    public partial class ERAuthFixer : IDigestAuthFixer
    {
        bool _busy;
        string _host;
        string _user;
        string _password;
        /// <summary>
        /// Bearer token from the last successful Auth. While it is empty, GrabResponse
        /// authenticates before sending anything.
        /// </summary>
        string _token;
        public string Error { get; set; }
        /// <summary>
        /// Local time at which _token lapses, set in Auth to now plus ExpiresIn seconds. For
        /// example, 3600 seconds fetched at 10:00 gives 11:00. The MinValue start forces a refresh
        /// on first use.
        /// </summary>
        DateTime expire_in = DateTime.MinValue;

        string _prefix = "/core/latest/api";
        /// <summary>
        /// Ends with '?', so the dir passed to GrabResponse for multicast calls becomes the query
        /// string.
        /// </summary>
        string _multi_prefix = "/thingpark/lrc/rest/downlink?";

        public ERAuthFixer()
        {
            _busy = false;
        }

        /// <summary>
        /// Returns whether the first token fetch worked. On false, _token stays empty, so the next
        /// GrabResponse tries Auth again.
        /// </summary>
        public bool Init(string host, string user, string password)
        {
            _host = host;
            _user = user;
            _password = password;
            return Auth();
        }

        private Token GetToken()
        {
            // This is a client-credentials grant built from DravonexPowerHttpServer settings. The
            // token endpoint is under WanConnect, not _host.
            Dictionary<string, string> param = new Dictionary<string, string>(){{"grant_type","client_credentials"},{"client_id","ertelecom-api/" + DravonexPowerHttpServer.WanLogin},{"client_secret",DravonexPowerHttpServer.WanPass}};

            // This is a process-wide ServicePointManager setting that applies to later connections
            // too, not only this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            using (var client = new HttpClient())
            {
                try
                {
                    // The token call gets a short 10-second limit, while data requests in
                    // GrabResponse allow 60 seconds.
                    client.Timeout = TimeSpan.FromSeconds(10);
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                    FormUrlEncodedContent content = new FormUrlEncodedContent(param);
                    content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
                    Uri req = new Uri(DravonexPowerHttpServer.WanConnect + "/admin/latest/api/oauth/token", UriKind.Absolute);
                    // Blocks on .Result; Auth holds LockWan for the whole wait.
                    HttpResponseMessage Res = client.PostAsync(req, content).Result;
                    if (Res.IsSuccessStatusCode)
                    {
                        string jsonres = Res.Content.ReadAsStringAsync().Result;
                        // Auth reads AccessToken and ExpiresIn from the deserialized Token.
                        Token token = JsonConvert.DeserializeObject<Token>(jsonres);
                        return token;
                    }
                    else
                        return null;
                }
                catch(Exception ex)
                {
                    // Transport, timeout and JSON errors only go to debug output and come back as
                    // null, which Auth reports as false.
                    Debug.WriteLine("Caught exception : " + ex);
                    return null;
                }
            }
        }

        public string GrabResponse(string dir, string Method = "GET", string data = null, bool multicast = false)
        {
            // Outside the matching WAN protocol setting, this returns null without any network
            // traffic, the same result callers see for a failure.
            if(DravonexPowerHttpServer.WanProtokol != LoraWanProtokol.ERTelecom)
                return null;

            if (string.IsNullOrEmpty(_token))
                if (Auth() == false)
                    return null;

            // A token whose expiry equals the current moment already counts as expired, so at
            // 11:00 a token set to end at 11:00 is refreshed.
            if (expire_in <= DateTime.Now)
                if (Auth() == false)
                    return null;

            // Multicast calls remove every "dx-" from the host and use the downlink prefix; others
            // use _prefix. For example, dir "/devices" gives _host + "/core/latest/api/devices".
            string url = (multicast ? _host.Replace("dx-", "") : _host) + (multicast ? _multi_prefix : _prefix) + dir;
            Uri req = new Uri(url);
            HttpMethod method;
            // The match is case-sensitive, so "post" or any unknown name is sent as GET.
            switch(Method)
            {
                case "GET":
                    method = HttpMethod.Get;
                    break;
                case "POST":
                    method = HttpMethod.Post;
                    break;
                case "DELETE":
                    method = HttpMethod.Delete;
                    break;
                default:
                    method = HttpMethod.Get;
                    break;
            }
            HttpResponseMessage Res = null;
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(60);
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);

                try
                {
                    // The POST body is always sent as application/json, and a null or empty data
                    // becomes an empty body.
                    if (method == HttpMethod.Post)
                        Res = client.PostAsync(req, new StringContent(string.IsNullOrEmpty(data) ? "" : data) {Headers = { ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") }}).Result;
                    else if (method == HttpMethod.Delete)
                        Res = client.DeleteAsync(req).Result;
                    else
                        Res = client.GetAsync(req).Result;
                }
                catch(Exception ex)
                {
                    // Timeouts and connection errors put their message in Error and return null.
                    _busy = false;
                    Error = ex.Message;
                    return null;
                }
                _busy = false;
                // Only 200 returns the body. Other 2xx codes such as 201 or 204 return "", which
                // callers testing for null still treat as success.
                if (Res.StatusCode == HttpStatusCode.OK)
                    return Res.Content.ReadAsStringAsync().Result;
                else if(Res.IsSuccessStatusCode)
                    return "";
                else
                {
                    // Error gets the enum name of the status, for example "NotFound" for 404.
                    Error = Res.StatusCode.ToString();
                    return null;
                }
            }
        }

        /// <summary>
        /// On failure the old _token and expire_in stay as they were, so an expired token keeps
        /// triggering Auth on later calls.
        /// </summary>
        private bool Auth()
        {
            Token token = null;

            lock(DravonexPowerHttpServer.This.LockWan)
            {
                token = GetToken();
            }

            if (token == null)
            {
                return false;
            }

            _token = token.AccessToken;
            expire_in = DateTime.Now.Add(TimeSpan.FromSeconds(token.ExpiresIn));

            return true;
        }

        /// <summary>
        /// When DevEUI is empty, it is filled on the caller's object with a fixed prefix followed
        /// by DevAddr, and that change persists after the call. The group name is the DevAddr, and
        /// administrativeInfo lists the profile names.
        /// </summary>
        public bool SetMulticast(Multicast multicast)
        {
            if(multicast == null)
                return false;
            if(string.IsNullOrEmpty(multicast.DevEUI))
            {
                multicast.DevEUI = "02010101" + multicast.DevAddr;
            }
            JObject obj = new JObject(
                    new JProperty("networkAddress", new JValue(multicast.DevAddr)),
                    new JProperty("EUI", new JValue(multicast.DevEUI)),
                    new JProperty("networkSessionKey", new JValue(multicast.NwksKey)),
                    new JProperty("name", new JValue(multicast.DevAddr)),
                    new JProperty("administrativeInfo", new JArray(multicast.Profiles.Select(p => p.ToString()).ToArray()))
                );            
            string resp = null;
            lock (DravonexPowerHttpServer.This.LockWan)
            {
                resp = GrabResponse("/multicastGroups", "POST", obj.ToString(Formatting.None), false);
            }
            if (resp == null)
                return false;
            return true;
        }


        public LoraProfiles GetLoraProfiles(string devaddr)
        {
            // Returns nothing for every devaddr, with no network call.
            return LoraProfiles.nothing;
        }

        public bool SetDevice(Device device)
        {
            // Returns false without sending anything when the device is null or any of these four
            // keys is empty.
            if (device == null || string.IsNullOrEmpty(device.AppKey) || string.IsNullOrEmpty(device.AppsKey) || string.IsNullOrEmpty(device.NwksKey) || string.IsNullOrEmpty(device.DevAddr))
                return false;
            // Registers the node as an ABP, class C device with a fixed device profile id. The
            // name is a fixed prefix plus DevAddr. A single session-key rule applies AppsKey to
            // all source ports ("*").
            JObject obj = new JObject(
                        new JProperty("name", new JValue("Свет. №" + device.DevAddr)),
                        new JProperty("networkAddress", new JValue(device.DevAddr)),
                        new JProperty("EUI", new JValue(device.DevEUI)),
                        new JProperty("activationType", new JValue("ABP")),
                        new JProperty("deviceClass", new JValue("C")),
                        new JProperty("deviceProfileId", new JValue("LORA/GenericC.1_RU868_Rx2-SF12")),
                        new JProperty("networkSessionKey", new JValue(device.NwksKey)),
                        new JProperty("administrativeInfo", new JValue(device.Profile.ToString())),
                        new JProperty("geoLatitude", new JValue(device.Latitude)),
                        new JProperty("geoLongitude", new JValue(device.Longitude)),
                        new JProperty("ApplicationSessionKeyRules", new JArray(new JObject(
                                        new JProperty("applicationSessionKey", new JValue(device.AppsKey)),
                                        new JProperty("sourcePorts", new JValue("*"))
                                    )))
                        );
            
            string resp = null;
            lock (DravonexPowerHttpServer.This.LockWan)
            {
                resp = GrabResponse("/devices", "POST", obj.ToString(Formatting.None), false);
            }
            if (resp == null)
                return false;
            return true;
        }
        public bool DeleteMulticast(string devaddr)
        {
            string resp = null;
            // Only the first group GetMulticasts returns for devaddr is deleted, by its Ref. If no
            // group is found, the method returns false with no DELETE sent.
            Multicast multicast = GetMulticasts(devaddr).FirstOrDefault();
            if (multicast == null)
                return false;
            lock (DravonexPowerHttpServer.This.LockWan)
            {
                resp = GrabResponse("/multicastGroups/" + multicast.Ref, "DELETE");
            }
            if (resp == null)
                return false;
            return true;
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        public void SetLocation (acc_RealDevice real)
        {

        }
    }
}
