/*
 * Serves the api/devices endpoints: OPTIONS preflight replies, device creation, an address list,
 * and lists and deletes of device types and resource types. Every non-OPTIONS action first checks
 * the injected Session. An expired or invalid token gets 401, and the create, Post and delete
 * actions also require the Администратор role. Each action opens its own dbPowerExtDataContext
 * from DravonexPowerHttpServer.Stg and disposes it before returning. CreateDevice also talks to
 * the network server through the shared static DravonexPowerHttpServer.digest client. It registers
 * the device there first, then stores it locally through CreateDev, then queues one downlink.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PowerExt;
using PowerHttpServer.Models;
using Unity.SelfHostWebApiOwin;

namespace PowerHttpServer.Controllers
{
    [SessionFilter]
    public partial class DevicesController : System.Web.Http.ApiController, ISession
    {
        /// <summary>
        /// Pairs a deveui string with an unsigned value.
        /// </summary>
        private struct itelmaModel
        {
            public string deveui;
            public uint value;
        }

        public SessionClass Session { get; set; }

        /// <summary>
        /// The session arrives through the constructor and is cast to the concrete SessionClass.
        /// Any other ISessionClass implementation makes the cast throw InvalidCastException, and
        /// the controller is never built.
        /// </summary>
        public DevicesController(ISessionClass session)
        {
            Session = (SessionClass)session;
        }

        /// <summary>
        /// Разрешение кросс доменных входов
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpOptions]
        [System.Web.Http.Route("api/devices/{id?}")]
        [System.Web.Http.Description.ResponseType(typeof(void))]
        public object getsel()
        {
            // Preflight reply for api/devices and api/devices/{id}. It returns an empty response
            // whose two headers list the methods and request headers the browser may use on that
            // route.
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        /// <summary>
        /// Разрешение кросс доменных входов для сброса перепроверки
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpOptions]
        [System.Web.Http.Route("api/devices/itelma/{id?}")]
        [System.Web.Http.Description.ResponseType(typeof(void))]
        public object itelma()
        {
            // Preflight for the itelma route. It allows only GET, PUT and OPTIONS, a narrower
            // method list than the generic devices route.
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, PUT, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        /// <summary>
        /// Разрешение кросс доменных входов
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpOptions]
        [System.Web.Http.Route("api/devices/create")]
        [System.Web.Http.Description.ResponseType(typeof(void))]
        public object create()
        {
            // Preflight for the create route, which allows POST only, matching CreateDevice below.
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        /// <summary>
        /// Разрешение кросс доменных входов
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpOptions]
        [System.Web.Http.Route("api/devices/types/{id?}")]
        [System.Web.Http.Description.ResponseType(typeof(void))]
        public object types()
        {
            // Preflight for device types. It advertises GET, POST, PUT and DELETE, although the
            // GET and DELETE handlers are the ones that appear in this class.
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        /// <summary>
        /// Разрешение кросс доменных входов
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpOptions]
        [System.Web.Http.Route("api/devices/resurs_types/{id?}")]
        [System.Web.Http.Description.ResponseType(typeof(void))]
        public object restypes()
        {
            // Preflight for resource types, with the same method list as the device-types route.
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        /// <summary>
        /// Разрешение кросс доменных входов
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpOptions]
        [System.Web.Http.Route("api/devices/address")]
        [System.Web.Http.Description.ResponseType(typeof(void))]
        public object address()
        {
            // Preflight for the address list, which is read-only, so only GET and OPTIONS are
            // listed.
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        /// <summary>
        /// Создание устройства
        /// </summary>
        /// <param name="jobj">Данные JSon:integer serial,string type,integer[] address,string appkey,string profile</param>
        /// <returns>Созданный объект</returns>
        [System.Web.Http.HttpPost]
        [System.Web.Http.Route("api/devices/create")]
        public object CreateDevice([System.Web.Http.FromBody]JObject jobj)
        {
            // The expired-token test runs before the generic one so that an expired session gets
            // the more specific message. Swapping the two would turn every expired token into
            // "Невалидный токен".
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"));
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));
            // Non-administrators get 400 with an ErrorsModel body rather than 401, so clients tell
            // a rights error from an auth error by the status code.
            if (Session.SessParam.User.User_Type != UserRole.Администратор)
                return Request.CreateResponse(HttpStatusCode.BadRequest, ErrorsModel.NewError("", "Нет прав", "Нет прав для выполнения операции", HttpStatusCode.BadRequest));
            realStru real = new realStru();
            // The context stays open for the whole method, because FillDevice reads lookup data
            // from it and CreateDev later writes through it.
            using (dbPowerExtDataContext db = new dbPowerExtDataContext(DravonexPowerHttpServer.Stg))
            {
                // FillDevice turns the JSON body into a realStru. FullDataControl then decides
                // whether the request goes on; no network call is made for data that fails this
                // check.
                real = FillDevice(jobj, db);
                if (!real.FullDataControl())
                    return Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Переданные параметры не прошли проверку");
                // ER-Telecom registers the device through its client (ERAuthFixer.SetDevice, ThingPark
                // POST /devices); the two branches below call the DravonexLoraWAN API.
                if (DravonexPowerHttpServer.WanProtokol == LoraWanProtokol.ERTelecom)
                {
                    // In the first branch a single SetDevice call carries every key (AppKey,
                    // AppsKey, NwksKey) plus the profile parsed by DigestAuthFixer.ParseProfile. A
                    // false result stops creation with 500 and the client's Error text.
                    if (!DravonexPowerHttpServer.digest.SetDevice(new Device { DevEUI = real.SERIAL_NUM, DevAddr = real.code, AppKey = real.appkey, AppsKey = real.appskey, NwksKey = real.nwkskey, Profile = DigestAuthFixer.ParseProfile(real.profile) }))
                        return Request.CreateErrorResponse(HttpStatusCode.InternalServerError, DravonexPowerHttpServer.digest.Error);
                }
                else if (!string.IsNullOrEmpty(real.SERIAL_NUM) && real.SERIAL_NUM.Length == 16)//создание устройства в новом поколении сетевого узла
                {
                    // A 16-character SERIAL_NUM selects device registration by deveui, appkey and
                    // profile. A shorter or empty serial skips this POST entirely.
                    JObject obj = new JObject() { { "deveui", real.SERIAL_NUM }, { "appkey", real.appkey }, { "profile", real.profile } };
                    // GrabResponse returns null on failure, and that null is the only signal
                    // checked. A non-null body is not inspected here.
                    string str = DravonexPowerHttpServer.digest.GrabResponse("/api/devices", "POST", obj.ToString(Formatting.None, null));
                    if (str == null)
                        return Request.CreateErrorResponse(HttpStatusCode.InternalServerError, DravonexPowerHttpServer.digest.Error);
                }
                // This test is separate from the else-if above, so both can run. For example,
                // SERIAL_NUM "0011223344556677" (16 chars) with code "01020304" (8 chars) gives
                // POST /api/devices, then POST /api/nodes, then GET and POST /api/devices again.
                if (DravonexPowerHttpServer.WanProtokol != LoraWanProtokol.ERTelecom && !string.IsNullOrEmpty(real.code) && real.code.Length == 8)//обработка старого поколения сетевого узла
                {
                    // The node is created with the session keys and devaddr taken from real.code,
                    // rather than the appkey used for the device registration.
                    JObject obj = new JObject() { { "deveui", real.SERIAL_NUM }, { "devaddr", real.code }, { "appskey", real.appskey }, { "nwkskey", real.nwkskey }, { "profile", real.profile } };
                    string str = DravonexPowerHttpServer.digest.GrabResponse("/api/nodes", "POST", obj.ToString(Formatting.None, null));
                    if (str == null)
                        return Request.CreateErrorResponse(HttpStatusCode.InternalServerError, DravonexPowerHttpServer.digest.Error);
                    // The device is read back by deveui, so it must already exist on the server.
                    // An empty or null reply ends the request with a 500 naming the deveui.
                    str = DravonexPowerHttpServer.digest.GrabResponse("/api/devices/" + real.SERIAL_NUM, "GET");
                    if (string.IsNullOrEmpty(str))
                        return Request.CreateErrorResponse(HttpStatusCode.InternalServerError, "Не найдено устройство с deveui: " + real.SERIAL_NUM);
                    // The fetched device JSON is edited in place so that its "node" field points
                    // at real.code. The field is added when absent and replaced otherwise, and the
                    // whole object is then posted back.
                    obj = JObject.Parse(str);
                    if (obj["node"] == null)
                        obj.Add(new JProperty("node", real.code));
                    else
                        obj["node"].Replace(new JValue(real.code));
                    // The modified device object is posted back to /api/devices, and again only a
                    // null reply counts as failure.
                    str = DravonexPowerHttpServer.digest.GrabResponse("/api/devices", "POST", obj.ToString(Formatting.None, null));
                    if (str == null)
                        return Request.CreateErrorResponse(HttpStatusCode.InternalServerError, DravonexPowerHttpServer.digest.Error);
                }
                // CreateDev runs only after the network-side steps above have succeeded. Those
                // remote registrations are already in place when it runs, and nothing here
                // reverses them if it returns an error.
                var crt = CreateDev(db, real);
                if (crt is DeviceModel)
                {
                    // These three bytes are sent to port 201 of the device at real.code through the
                    // client's own downlink. The reply is ignored, and the created device is returned
                    // either way.
                    byte[] mess = {0, 4, 0};
                    // The JSON wraps the same devaddr and port as the QueueItem, plus the bytes as
                    // a string from Utils.ToByteString over the whole array.
                    JObject jtst = new JObject() { { "devaddr", real.code }, { "port", 201 }, { "data", Utils.ToByteString(mess, 0, -1) } };
                    // The profile is parsed again here so that the queued message uses the same
                    // profile value the device was registered with.
                    DravonexPowerHttpServer.digest.SendMessage(new Queue.QueueItem(real.code, 201, DigestAuthFixer.ParseProfile(real.profile), jtst.ToString(Formatting.None, null)));
                }
                // Whatever CreateDev produced is returned as is: a DeviceModel on success, or its
                // error result otherwise.
                return crt;
            }
        }

        /// <summary>
        /// Не используется
        /// </summary>
        /// <param name="jobj"></param>
        /// <returns></returns>
        [System.Web.Http.HttpPost]
        public object Post([System.Web.Http.FromBody]JObject jobj)
        {
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"));
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));
            if (Session.SessParam.User.User_Type != UserRole.Администратор)
                return Request.CreateResponse(HttpStatusCode.BadRequest, ErrorsModel.NewError("", "Нет прав", "Нет прав для выполнения операции", HttpStatusCode.BadRequest));
            DeviceModel r = null;
            // The shared LockObj serialises this creation path against any other code that locks
            // the same object. Returning from inside the lock and the using block still releases
            // both.
            lock (DravonexPowerHttpServer.This.LockObj)
            {
                using (dbPowerExtDataContext db = new dbPowerExtDataContext(DravonexPowerHttpServer.Stg))
                {
                    // Unlike CreateDevice, this path skips FullDataControl and every network call.
                    // It checks only that a device type was resolved, then writes straight to the
                    // database.
                    realStru real = FillDevice(jobj, db);
                    if (real.DeviceType == null)
                    {
                        return Request.CreateResponse(HttpStatusCode.BadRequest, ErrorsModel.NewError("", "Не передан тип", "Непередан тип девайса", HttpStatusCode.BadRequest));
                    }
                    return CreateDev(db, real);
                }
            }
        }

        /// <summary>
        /// Получение списка адресов
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("api/devices/address")]
        public object Address()
        {
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"));
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));
            // Query keys are matched case-insensitively. If both "type" and "address_type" appear,
            // the last one processed wins, because each match overwrites adrLevel.
            JArray ret = new JArray();
            var nvc = Request.GetQueryNameValuePairs();
            using (dbPowerExtDataContext db = new dbPowerExtDataContext(DravonexPowerHttpServer.Stg))
            {
                PowerExt.acc_LevelType adrLevel = null;
                foreach (var kv in nvc)
                {
                    switch (kv.Key.ToLower())
                    {
                        case "type":
                        case "address_type":
                            // The value is lowercased, and quotes are stripped only when they are
                            // the very first or last characters. Whitespace is trimmed last, so
                            // ?type="ул" becomes ул and matches either a Name or a Socr of "ул".
                            string str = kv.Value.ToLower().TrimStart('"').TrimEnd('"').Trim();
                            adrLevel =
                                db.qit_acc_LevelType.FirstOrDefault(
                                    t => t.Name.ToLower() == str || t.Socr.ToLower() == str);
                            break;
                    }
                }
                // A null adrLevel means no type parameter was given or its value matched no level.
                // Both cases fall back to the list of top-level addresses.
                if (adrLevel == null)
                {
                    // Top-level addresses are those with no Parent_Id, sorted by short Name. Each
                    // one carries next_level so the client can go on walking down the tree.
                    foreach (
                        PowerExt.acc_PostAdress adr in
                            db.qit_acc_PostAdress.Where(a => a.Parent_Id == null).OrderBy(t => t.Name))
                    {
                        // The key "Сокр" holds the level abbreviation, or an empty string when the
                        // address has no LevelType.
                        JObject js = new JObject
                        {
                            {"id", adr.Id_PostAdress},
                            {"name", adr.Name},
                            {"Сокр", adr.LevelType_Id == null ? "" : adr.LevelType_Id.Socr},
                            {"next_level", NextLevel(adr)}
                        };
                        ret.Add(js);
                    }
                }
                else
                {
                    // When a level is known, every address of that level is returned as a flat
                    // list, sorted by and labelled with its FullStringAddress instead of the short
                    // name.
                    foreach (
                        PowerExt.acc_PostAdress adr in
                            db.qit_acc_PostAdress.Where(a => a.LevelType_Id == adrLevel).OrderBy(t => t.FullStringAddress)
                        )
                    {
                        JObject js = new JObject
                        {
                            {"id", adr.Id_PostAdress},
                            {"name", adr.FullStringAddress},
                        };
                        ret.Add(js);
                    }
                }
            }
            // An empty JArray is still returned with 200 when nothing matches.
            return Ok(ret);
        }

        /// <summary>
        /// Получение списка типов устройств
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("api/devices/types")]
        public object Types()
        {
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"));
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));
            JArray ret = new JArray();
            using (dbPowerExtDataContext db = new dbPowerExtDataContext(DravonexPowerHttpServer.Stg))
            {
                // Device types are sorted by TYPE_NAME, and each entry exposes id, name and the
                // type's GUID.
                foreach (Devices_Type type in db.Devices_Type.OrderBy(t => t.TYPE_NAME))
                {
                    JObject js = new JObject(new JProperty("id", type.ID), new JProperty("name", type.TYPE_NAME), new JProperty("guid", type.Type_Guid));
                    ret.Add(js);
                }
            }
            return Ok(ret);
        }

        /// <summary>
        /// Удаление типов устройств
        /// </summary>
        /// <param name="id">Id типа устройства</param>
        /// <returns></returns>
        [System.Web.Http.HttpDelete]
        [System.Web.Http.Route("api/devices/types/{id}")]
        public object TypesDel(int id)
        {
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"));
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));
            if (Session.SessParam.User.User_Type != UserRole.Администратор)
                return Request.CreateResponse(HttpStatusCode.BadRequest, ErrorsModel.NewError("", "Нет прав", "Нет прав для выполнения операции", HttpStatusCode.BadRequest));
            using (dbPowerExtDataContext db = new dbPowerExtDataContext(DravonexPowerHttpServer.Stg))
            {
                // A missing id yields 404 with the id echoed in the error model. Nothing is
                // deleted in that case.
                Devices_Type res = db.Devices_Type.FirstOrDefault(t => t.ID == id);
                if (res == null)
                    return Request.CreateResponse(HttpStatusCode.NotFound, ErrorsModel.NewError(id.ToString(), "Не найдено", "Не найдено устройство", HttpStatusCode.NotFound));
                // The entity is removed and SubmitChanges is called while the context is still
                // open, before the using block disposes it.
                res.Delete();
                db.SubmitChanges();
            }
            return Ok();
        }

        /// <summary>
        /// Получение списка ресурсов
        /// </summary>
        /// <returns></returns>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("api/devices/resurs_types")]
        public object ResursTypes()
        {
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"));
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));
            JArray ret = new JArray();
            using (dbPowerExtDataContext db = new dbPowerExtDataContext(DravonexPowerHttpServer.Stg))
            {
                // Resource types are sorted by Name and return only id and name, with no GUID
                // field as device types have.
                foreach (PowerExt.acc_ResursType type in db.qit_acc_ResursType.OrderBy(t => t.Name))
                {
                    JObject js = new JObject(new JProperty("id", type.Id_Resurs), new JProperty("name", type.Name));
                    ret.Add(js);
                }
            }
            return Ok(ret);
        }

        /// <summary>
        /// удаление типа ресурса
        /// </summary>
        /// <param name="id">id типа ресурса</param>
        /// <returns></returns>
        [System.Web.Http.HttpDelete]
        [System.Web.Http.Route("api/devices/resurs_types/{id}")]
        [System.Web.Http.ActionName("resurs_types")]
        public object ResursTypesDel(int id)
        {
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"));
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));
            if (Session.SessParam.User.User_Type != UserRole.Администратор)
                return Request.CreateResponse(HttpStatusCode.BadRequest, ErrorsModel.NewError("", "Нет прав", "Нет прав для выполнения операции", HttpStatusCode.BadRequest));
            using (dbPowerExtDataContext db = new dbPowerExtDataContext(DravonexPowerHttpServer.Stg))
            {
                // Lookup is by Id_Resurs. The not-found message reuses the device wording.
                PowerExt.acc_ResursType res = db.qit_acc_ResursType.FirstOrDefault(t => t.Id_Resurs == id);
                if (res == null)
                    return Request.CreateResponse(HttpStatusCode.NotFound, ErrorsModel.NewError(id.ToString(), "Не найдено", "Не найдено устройство", HttpStatusCode.NotFound));
                // Deletion follows the same delete-then-SubmitChanges order as TypesDel, and an
                // empty 200 is returned on success.
                res.Delete();
                db.SubmitChanges();
            }
            return Ok();
        }
    }
}
