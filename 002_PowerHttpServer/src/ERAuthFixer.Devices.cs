/*
 * Reads device and multicast-group lists from the network server's REST API and sends downlinks.
 * Each request goes through GrabResponse while the service's LockWan is held. SendMessage resolves
 * a unicast address to its EUI through GetDevices before posting.
 */
using Newtonsoft.Json.Linq;
using PowerHttpServer.Queue;
using System;
using System.Linq;

namespace PowerHttpServer
{
    public partial class ERAuthFixer
    {
        /// <summary>
        ///     Мультикаст-группы ThingPark (GET /multicastGroups), с devaddr - только группа этого адреса
        /// </summary>
        public Multicast[] GetMulticasts(string devaddr = null)
        {
            string resp;
            // The lock covers only the request; parsing runs outside it.
            lock (DravonexPowerHttpServer.This.LockWan)
            {
                resp = GrabResponse("/multicastGroups");
            }
            // An empty response yields an empty array, never null.
            if (string.IsNullOrEmpty(resp))
                return new Multicast[0];

            // Each group's administrativeInfo array is parsed item by item into profiles; a group
            // without it has no profiles.
            return ToArray(resp)
                .Where(j => devaddr == null || string.Equals((string)j["networkAddress"], devaddr, StringComparison.OrdinalIgnoreCase))
                .Select(j => new Multicast
                {
                    Ref = (string)j["ref"],
                    DevAddr = (string)j["networkAddress"],
                    DevEUI = (string)j["EUI"],
                    NwksKey = (string)j["networkSessionKey"],
                    Profiles = (j["administrativeInfo"] as JArray ?? new JArray())
                        .Select(p => DigestAuthFixer.ParseProfile((string)p))
                        .ToArray()
                }).ToArray();
        }

        /// <summary>
        ///     Устройства ThingPark (GET /devices), с devaddr - только устройство этого адреса или EUI
        /// </summary>
        public Device[] GetDevices(string devaddr)
        {
            string resp;
            lock (DravonexPowerHttpServer.This.LockWan)
            {
                resp = GrabResponse("/devices");
            }
            if (string.IsNullOrEmpty(resp))
                return new Device[0];

            // devaddr may match either the network address or the EUI; here administrativeInfo is
            // a single string that gives one profile.
            return ToArray(resp)
                .Where(j => devaddr == null || string.Equals((string)j["networkAddress"], devaddr, StringComparison.OrdinalIgnoreCase)
                            || string.Equals((string)j["EUI"], devaddr, StringComparison.OrdinalIgnoreCase))
                .Select(j => new Device
                {
                    DevAddr = (string)j["networkAddress"], DevEUI = (string)j["EUI"],
                    ServerProfile = (string)j["deviceProfileId"], Profile = DigestAuthFixer.ParseProfile((string)j["administrativeInfo"]),
                    NwksKey = (string)j["networkSessionKey"]
                }).ToArray();
        }

        /// <summary>
        ///     Передача downlink через LRC (port и data из тела запроса очереди)
        /// </summary>
        public bool SendMessage(QueueItem item)
        {
            JObject body = JObject.Parse(item.RequestData);
            // A multicast EUI is a fixed prefix plus the group address. A unicast lookup makes
            // another server request, and an unknown address returns false without sending.
            string eui = item.IsMulticast
                ? "02010101" + item.DevAddr
                : GetDevices(item.DevAddr).Select(d => d.DevEUI).FirstOrDefault();
            if (string.IsNullOrEmpty(eui))
                return false;

            // The body's port takes precedence over the item's: {"port":5,"data":"01FF"} for EUI E
            // gives DevEUI=E&FPort=5&Payload=01FF. Any non-null response counts as sent.
            string dir = "DevEUI=" + eui + "&FPort=" + ((int?)body["port"] ?? item.Port) + "&Payload=" + (string)body["data"];
            string resp;
            lock (DravonexPowerHttpServer.This.LockWan)
            {
                resp = GrabResponse(dir, "POST", null, true);
            }
            return resp != null;
        }

        static JObject[] ToArray(string json)
        {
            JToken token = JToken.Parse(json);
            // ответ - массив или объект с массивом (briefs)
            JArray arr = token as JArray ?? token.Children<JProperty>().Select(p => p.Value).OfType<JArray>().FirstOrDefault();
            // An object with no array property gives an empty result.
            return arr == null ? new JObject[0] : arr.OfType<JObject>().ToArray();
        }
    }
}
