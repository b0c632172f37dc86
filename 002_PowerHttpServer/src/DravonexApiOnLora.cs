/*
 * Sends requests to a LoRa network server over HTTP as an IDigestAuthFixer. Init only stores the
 * host and credentials, and SetLocation, GetDevices and SendMessage each build a path and call
 * GrabResponse while holding the shared LockWan lock. GrabResponse makes one blocking request and
 * reports failure as null plus the Error text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PowerExt;
using System;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;

namespace PowerHttpServer
{
    /// <summary>
    /// GrabResponse, SetLocation, GetDevices and SendMessage make HTTP calls; the other members return fixed answers.
    /// </summary>
    class DravonexApiOnLora : IDigestAuthFixer
    {
        /// <summary>
        /// _host is prepended verbatim to each path and must form an absolute URI, since the Uri
        /// constructor in GrabResponse runs outside its try block.
        /// </summary>
        string _host, _user, _password;
        /// <summary>
        /// Set while a request is in flight; GrabResponse polls it every 100 ms before starting.
        /// </summary>
        bool _busy = false;
        /// <summary>
        /// Emptied at the start of each GrabResponse call and filled when it returns null.
        /// </summary>
        public string Error { get; set; }

        public bool DeleteMulticast(string devaddr)
        {
            return false;
        }

        public LoraProfiles GetLoraProfiles(string devaddr)
        {
            return LoraProfiles.ixlavia_nema_v2;
        }

        public Multicast[] GetMulticasts(string devaddr = null)
        {
            return new Multicast[] { };
        }

        /// <summary>
        /// Blocks on HttpClient through Result. It returns the body for 200 and an empty string for
        /// any other 2xx such as 204. For other codes or an exception, including the 60-second
        /// timeout, it returns null with Error set. The multicast argument is not read.
        /// </summary>
        public string GrabResponse(string dir, string Method = "GET", string data = null, bool multicast = false)
        {
            while (_busy) System.Threading.Thread.Sleep(100);

            _busy = true;
            Error = "";
            var address = _host + dir;
            Uri requestUri = new Uri(address);
            HttpMethod httpMethod;

            switch (Method)
            {
                case "GET": httpMethod = HttpMethod.Get; break;
                case "POST": httpMethod = HttpMethod.Post; break;
                case "PUT": httpMethod = HttpMethod.Put; break;
                case "DELETE": httpMethod = HttpMethod.Delete; break;
                // The match is case-sensitive, so "post" falls back to GET.
                default: httpMethod = HttpMethod.Get; break;
            }

            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromSeconds(60);

                HttpResponseMessage httpresponse = null;

                try
                {
                    if (httpMethod == HttpMethod.Post) httpresponse = httpClient.PostAsync(requestUri, new StringContent(data) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } }).Result;
                    else if (httpMethod == HttpMethod.Delete) httpresponse = httpClient.DeleteAsync(requestUri).Result;
                    else if (httpMethod == HttpMethod.Put) httpresponse = httpClient.PutAsync(requestUri, new StringContent(data) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } }).Result;
                    else httpresponse = httpClient.GetAsync(requestUri).Result;
                }
                catch (Exception ex)
                {
                    _busy = false;
                    Error = ex.Message;
                    return null;
                }
                // The flag is released before the body is read, so another caller may start
                // meanwhile.
                _busy = false;

                if (httpresponse.StatusCode == System.Net.HttpStatusCode.OK)
                    return httpresponse.Content.ReadAsStringAsync().Result;
                else
                    if (httpresponse.IsSuccessStatusCode)
                    return "";

                Error = httpresponse.StatusCode.ToString();
                return null;
            }
        }

        public bool Init(string host, string user, string password)
        {
            _host = host;
            _user = user;
            _password = password;
            return false;
        }

        public bool SetDevice(Device device)
        {
            return false;
        }

        public void SetLocation(acc_RealDevice real)
        {
            var json = new JObject(
                new JProperty("lat", new JValue(real.Post_Address.Latitude)),
                new JProperty("lon", new JValue(real.Post_Address.Longitude))
                );

            lock (DravonexPowerHttpServer.This.LockWan)
            {
                // The result is ignored, so a failed update shows only in Error.
                GrabResponse("/api/devices/" + real.SERIAL_NUM, "PUT", json.ToString(Formatting.None), false);
            }
        }

        public bool SetMulticast(Multicast multicast)
        {
            return false;
        }

        public Device[] GetDevices(string devaddr)
        {
            string result;
            lock (DravonexPowerHttpServer.This.LockWan)
            {
                result = GrabResponse("/api/devices");
            }
            // result is null after a failed request and is passed on unchanged.
            return DigestAuthFixer.ParseDevices(result, devaddr);
        }

        public bool SendMessage(Queue.QueueItem item)
        {
            string result;
            lock (DravonexPowerHttpServer.This.LockWan)
            {
                result = GrabResponse("/in/" + item.DevAddr, "POST", item.RequestData);
            }
            // True for any 2xx reply, even one with an empty body.
            return result != null;
        }
    }
}
