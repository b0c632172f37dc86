/*
 * Holds helper members of the device controller for street-light devices on a LoRa network.
 * AddChildren builds an address tree recursively. Auth and ReadQR prepare data for an external
 * registration server. In_GroupAll gives an address a group devaddr and sets up its multicast
 * channel on the Lora server, saving the new code only if that succeeds. GetData reports each
 * device's latest record. SendDimm builds a dimming command and places it on the server's shared
 * queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PowerExt;
using PowerHttpServer.Models;
using PowerHttpServer.Queue;

namespace PowerHttpServer.Controllers
{
    public partial class Ixlavia_DeviceController
    {
        internal partial class Pulse_counter
        {
            private dbPowerExtDataContext _db;
        }

        internal partial class Channel
        {
            private dbPowerExtDataContext _db;
        }

        /// <summary>
        /// Добавить в узел дерева дочерние адреса (рекурсивно), с points - и точки учета адреса.
        /// </summary>
        private void AddChildren(ObjectsTree node, bool points)
        {
            // Only nodes that wrap an address are expanded; any other node is left as it is.
            var adr = node.GetObject() as acc_PostAdress;
            if (adr == null)
                return;
            // Children are added in name order, and each child is fully expanded before the next
            // one (depth first).
            foreach (var child in adr.acc_PostAdressCollection.OrderBy(a => a.Name).ToList())
            {
                var item = new ObjectsTree(child);
                node.Add(item);
                AddChildren(item, points);
            }
            // Points are appended after all sub-addresses, so in each node the addresses come
            // first.
            if (points)
                foreach (var pnt in adr.acc_Points.ToList())
                    node.Add(new ObjectsTree(pnt));
        }

        /// <summary>
        /// Авторизация на сервере регистрации (api/auth/token).
        /// </summary>
        /// <returns>[заголовок Authorization, refresh_token] или пустой массив</returns>
        private string[] Auth(string address, string user, string pass)
        {
            // The credentials are nested as data.attributes.username and data.attributes.password.
            var body = new JObject { { "data", new JObject { { "attributes", new JObject { { "username", user }, { "password", pass } } } } } };
            try
            {
                using (var client = new HttpClient())
                {
                    // The request goes over plain http to the given host, and Result blocks until
                    // the response arrives.
                    HttpResponseMessage response = client.PostAsync("http://" + address + "/api/auth/token",
                        new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json")).Result;
                    if (!response.IsSuccessStatusCode)
                        return new string[0];
                    // On success, the array always has two items; a missing access_token still
                    // yields "Bearer " and a missing refresh_token yields null.
                    var token = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                    return new[] { "Bearer " + (string)token["access_token"], (string)token["refresh_token"] };
                }
            }
            catch (AggregateException)
            {
                // Transport failures surface from Result as AggregateException and are reported as
                // the same empty array as a rejected login.
                return new string[0];
            }
        }

        /// <summary>
        /// Описание прибора для регистрации по заводскому номеру (или devaddr) из БД с координатами
        /// из файла; null - прибор не найден.
        /// </summary>
        private string ReadQR(string qr, double latitude, double longitude)
        {
            using (dbPowerExtDataContext db = dbPowerExtDataContext.PowerExt(Session.SessParam.Stg))
            {
                if (!db.IsConnected)
                    return null;
                // The serial is trimmed and upper-cased before comparing, and code is only
                // upper-cased. So qr matches only if the caller has already upper-cased it.
                var real = db.qit_acc_RealDevice.FirstOrDefault(r => (r.SERIAL_NUM ?? "").Trim().ToUpper() == qr || (r.code ?? "").ToUpper() == qr);
                if (real == null)
                    return null;
                // A device with no type gets no profile, and "profile" is then null in the output.
                var prof = DravonexPowerHttpServer.profiles.FirstOrDefault(p => real.DeviceType != null && p.clsid.ToUpper() == (real.DeviceType.Type_Guid ?? "").ToUpper());
                return new JObject
                {
                    { "devaddr", real.code },
                    { "serial", real.SERIAL_NUM },
                    { "name", real.Name },
                    { "type", real.DeviceType?.Type_Guid },
                    { "profile", prof?.profile.ToString() },
                    { "lat", latitude },
                    { "long", longitude }
                }.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// Группа (multicast) адреса id: при отсутствии у адреса devaddr группы - новый 01xxxxxx;
        /// канал готовится на Lora-сервере (all - группа адреса с дочерними адресами).
        /// </summary>
        private object In_GroupAll(int id, bool all)
        {
            // An expired token and an invalid token both return 401, but with different messages.
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            else if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            using (dbPowerExtDataContext db = dbPowerExtDataContext.PowerExt(Session.SessParam.Stg))
            {
                if (!db.IsConnected)
                    return Request.CreateResponse(HttpStatusCode.Forbidden, ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД", HttpStatusCode.Forbidden));
                acc_PostAdress adr = db.GetObjectByKey<acc_PostAdress>(id);
                if (adr == null)
                    return Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Не найден адрес по заданному id.");
                // A new code is "01" followed by six hex digits. For example, Next returning
                // 0xABCD gives "0100ABCD". A new code is drawn again while another address already
                // uses it.
                if (string.IsNullOrEmpty(adr.Code))
                {
                    var rnd = new Random();
                    do
                        adr.Code = "01" + rnd.Next(0x1000000).ToString("X6");
                    while (db.qit_acc_PostAdress.Any(a => a.Code == adr.Code && a != adr));
                }
                // Every group uses the multicast setup of the ixlavia_nema_v2 profile, and First
                // throws if that profile is not loaded.
                ProfileDevice prof = new ProfileDevice(DravonexPowerHttpServer.profiles.First(p => p.profile == LoraProfiles.ixlavia_nema_v2));
                if (!prof.PrepareMulticast(adr.Code))
                {
                    var error = ErrorsModel.NewError(adr.Code, "Ошибка создания группы", "Не создан multicast на Lora-сервере", HttpStatusCode.InternalServerError);
                    db.DropChanges();
                    return Request.CreateResponse(HttpStatusCode.InternalServerError, error);
                }
                // The address, including any newly generated code, is saved only after the
                // multicast channel exists; on failure, DropChanges discards the generated code.
                db.SubmitChanges();
                return Ok(new w<string>(adr.Code));
            }
        }

        /// <summary>
        /// Последние данные приборов профиля на адресе: {id, name, devaddr, date, parameters[{name, typ, value}]}.
        /// </summary>
        private List<Dictionary<string, object>> GetData(acc_PostAdress adr, ProfileDevice prof)
        {
            var result = new List<Dictionary<string, object>>();
            // When the profile has no devtype, every device at the address is listed.
            foreach (var real in adr.acc_RealDevices.Where(r => prof.devtype == null || r.DeviceType == prof.devtype))
            {
                var item = new Dictionary<string, object> { { "id", real.Id_RealDevice }, { "name", real.Name }, { "devaddr", real.code } };
                // Data is read only from the adapter with logical id 0.
                var adapter = real.acc_ref_adapterss.FirstOrDefault(a => a.logical_id == 0 && a.adapter != null)?.adapter;
                // Only the newest record by RECORD_TIME is used; with no records, date is null and
                // parameters is an empty list.
                var record = adapter?.records.OrderByDescending(r => r.RECORD_TIME).FirstOrDefault();
                item["date"] = record?.RECORD_TIME;
                item["parameters"] = record == null ? new List<object>() : record.data.Where(d => d.KeyIDs.adapter_parameters != null)
                    .Select(d => (object)new Dictionary<string, object> {
                        { "name", d.KeyIDs.adapter_parameters.PARAMETER_NAME }, { "typ", d.KeyIDs.adapter_parameters.VALUE_TYPE }, { "value", d.PARAM_VALUE } }).ToList();
                result.Add(item);
            }
            return result;
        }

        /*/api/ixlavia_device/dimming/{devaddr}	SendDimm	Диммирование фонаря	dimm 0-100 */
        /// <summary>
        /// Команда диммирования (07 08|0A 03 dimm) в очередь, как SendMode; twice - отправить дважды.
        /// </summary>
        public static void SendDimm(string devaddr, byte dimm, bool isMultiple, bool twice, LoraProfiles prof, bool once,
            bool nonvolatile = false, bool lightness = false)
        {
            // For a single device, the prof argument is replaced by the profile the digest reports
            // for that devaddr; for a group, the caller's value is used.
            if (!isMultiple)
                prof = DravonexPowerHttpServer.digest.GetLoraProfiles(devaddr);
            // The second byte is 0x08 for ixlavia_nema and 0x0A for any other profile, and the
            // last byte is the dimming level.
            var bytes = new byte[] { 0x07, (byte)(prof == LoraProfiles.ixlavia_nema ? 0x08 : 0x0A), 0x03, dimm };
            // Groups use port 2 and single devices port 3. The payload is hex without dashes, sent
            // as is for ixlavia_nema and otherwise passed through Utils.Data_with_CryptoLora with
            // the target address.
            var data = new Dictionary<string, object>
            {
                {"port", isMultiple ? 2 : 3},
                {"time", "immediately"},
                {
                    "data",
                    BitConverter.ToString(prof == LoraProfiles.ixlavia_nema
                            ? bytes
                            : Utils.Data_with_CryptoLora(bytes, lightness ? "010ED67F" : devaddr)).Replace("-", "")
                }
            };
            ProfileDevice profile = DravonexPowerHttpServer.profiles.First(p => p.profile == LoraProfiles.ixlavia_nema_v2);
            // A group command is dropped, and nothing is queued, if its multicast channel cannot
            // be prepared; the failure is logged only when Logs is on.
            if (isMultiple && !profile.PrepareMulticast(devaddr))
            {
                if (DravonexPowerHttpServer.Logs)
                    DravonexPowerHttpServer.This.OnOnActivityChange(new ActivityEventArgs(DateTime.Now, devaddr, 0, "", "Не подготвил ноду ", 0, 0, true));
                return;
            }
            // With lightness, the item is addressed to the fixed address, and the given devaddr
            // travels as Gateway instead.
            for (int i = 0; i < (twice ? 2 : 1); i++)
                DravonexPowerHttpServer.CurrentQueue.Add(new QueueItem(lightness ? "010ED67F" : devaddr, isMultiple ? 2 : 3,
                    LoraProfiles.ixlavia_nema_v2, JsonConvert.SerializeObject(data), 1, isMultiple, once, nonvolatile)
                { Gateway = lightness ? devaddr : null });
        }
    }
}
