/*
 * Exposes smart-socket data over an HTTP API. The OPTIONS handlers answer browser preflight
 * requests with the verbs each route accepts. The data actions first check the token state on the
 * injected Session, then open a database session from Session.SessParam.Stg and return sockets,
 * addresses, modifications, groups, schedules, event types or event dates as serialized lists. For
 * non-administrators, socket queries are limited to their customer's points through GetSocks.
 * Where an id can be numeric or text, the string action parses it first and hands numbers to a
 * NonAction overload. NewMulticast and ScheduleControl also talk to devices through digest, and
 * ScheduleControl waits for replies in the static answers and queue lists it shares with
 * SmartSocketModel.
 */
#define DSGSDL
#define adfasDSGSDL
using static PowerHttpServer.DravonexPowerHttpServer;
using DevExpress.Xpo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PowerExt;
using PowerHttpServer.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Description;
using Unity.SelfHostWebApiOwin;

namespace PowerHttpServer.Controllers
{
    [SessionFilter]
    public partial class SmartSocketsController : ApiController, ISession
    {
        /// <summary>
        ///     Сессия пользователя
        /// </summary>
        public SessionClass Session { get; set; }

        /// <summary>
        /// The session arrives through the constructor, and the code relies on it being a
        /// SessionClass: the cast throws InvalidCastException for any other ISessionClass
        /// implementation.
        /// </summary>
        public SmartSocketsController(ISessionClass session)
        {
            Session = (SessionClass)session;
        }

        /// <summary>
        ///     Опции запроса /devices
        /// </summary>
        [System.Web.Http.HttpOptions]
        [ResponseType(typeof(void))]
        public object get()
        {
            // Each OPTIONS handler returns an empty 200 response that carries only CORS headers.
            // When an action on the matching route gains or loses an HTTP verb, the Allow-Methods
            // list in its handler has to be changed to match, or browsers will block cross-origin
            // calls.
            var ret = this.Request.CreateResponse();
            ret.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            ret.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return ret;
        }

        /// <summary>
        ///     Опции запроса  /sockets/address
        /// </summary>
        [System.Web.Http.HttpOptions]
        [ResponseType(typeof(void))]
        public object addresses()
        {
            var ret = this.Request.CreateResponse();
            ret.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            ret.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return ret;
        }

        /// <summary>
        ///     Опции запроса /smart_sockets/lastdata
        /// </summary>
        [System.Web.Http.HttpOptions]
        [ResponseType(typeof(void))]
        public object lastdata()
        {
            var ret = this.Request.CreateResponse();
            ret.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            ret.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return ret;
        }

        /// <summary>
        ///     Опции запроса /smart_sockets/events
        /// </summary>
        [System.Web.Http.HttpOptions]
        [ResponseType(typeof(void))]
        public object events()
        {
            var ret = this.Request.CreateResponse();
            // Unlike most routes here, this one advertises POST rather than GET.
            ret.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
            ret.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return ret;
        }

        /// <summary>
        ///     Опции запроса /smart_sockets/events_on_month
        /// </summary>
        [System.Web.Http.HttpOptions]
        [ResponseType(typeof(void))]
        public object events_on_month()
        {
            var ret = this.Request.CreateResponse();
            ret.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            ret.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return ret;
        }

        /// <summary>
        ///     Опции запроса /smart_sockets/model
        /// </summary>
        [System.Web.Http.HttpOptions]
        [ResponseType(typeof(void))]
        public object model()
        {
            var ret = this.Request.CreateResponse();
            ret.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            ret.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return ret;
        }

        /// <summary>
        ///     Опции запроса /smart_sockets/multicast
        /// </summary>
        [System.Web.Http.HttpOptions]
        [ResponseType(typeof(void))]
        public object multicast()
        {
            var ret = this.Request.CreateResponse();
            ret.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            ret.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return ret;
        }

        /// <summary>
        ///     Опции запроса /smart_sockets/onoff
        /// </summary>
        [System.Web.Http.HttpOptions]
        [ResponseType(typeof(void))]
        public object onoff()
        {
            var ret = this.Request.CreateResponse();
            // This route advertises PUT as well as GET, so a browser preflight allows both.
            ret.Headers.Add("Access-Control-Allow-Methods", "GET, PUT, OPTIONS");
            ret.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return ret;
        }

        /// <summary>
        ///     Опции запроса /smart_sockets/schedule
        /// </summary>
        [System.Web.Http.HttpOptions]
        [ResponseType(typeof(void))]
        public object schedule()
        {
            var ret = this.Request.CreateResponse();
            ret.Headers.Add("Access-Control-Allow-Methods", "GET, PUT, OPTIONS");
            ret.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return ret;
        }

        /// <summary>
        ///     Опции запроса /smart_sockets/schedulecontrol
        /// </summary>
        [System.Web.Http.HttpOptions]
        [ResponseType(typeof(void))]
        public object schedulecontrol()
        {
            var ret = this.Request.CreateResponse();
            ret.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            ret.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return ret;
        }

        /// <summary>
        ///     Опции запроса /smart_sockets/service
        /// </summary>
        [System.Web.Http.HttpOptions]
        [ResponseType(typeof(void))]
        public object service()
        {
            var ret = this.Request.CreateResponse();
            // This route advertises PUT only, so its preflight allows no GET.
            ret.Headers.Add("Access-Control-Allow-Methods", "PUT, OPTIONS");
            ret.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return ret;
        }

        /// <summary>
        ///     Опции запроса /smart_sockets/servicetypes
        /// </summary>
        [System.Web.Http.HttpOptions]
        [ResponseType(typeof(void))]
        public object servicetypes()
        {
            var ret = this.Request.CreateResponse();
            ret.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            ret.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return ret;
        }

        /// <summary>
        ///     Опции запроса /smart_sockets/setup
        /// </summary>
        [System.Web.Http.HttpOptions]
        [ResponseType(typeof(void))]
        public object setup()
        {
            var ret = this.Request.CreateResponse();
            ret.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
            ret.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return ret;
        }

        /// <summary>
        ///     Опции запроса /smart_sockets/lamp
        /// </summary>
        [System.Web.Http.HttpOptions]
        [ResponseType(typeof(void))]
        public object changelamp()
        {
            var ret = this.Request.CreateResponse();
            ret.Headers.Add("Access-Control-Allow-Methods", "PUT, OPTIONS");
            ret.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return ret;
        }

        /// <summary>
        ///     Выборка умных розеток; для указанного клиента - только розетки на его точках учета.
        /// </summary>
        private IQueryable<acc_RealDevice> GetSocks(dbPowerExtDataContext db, customers cust)
        {
            // A null customer means no restriction, which is the administrator path. Every device
            // whose type GUID matches is returned. Both sides are upper-cased, so a GUID stored in
            // lower case still matches.
            if (cust == null)
                return from real in db.qit_acc_RealDevice
                       where real.DeviceType.Type_Guid.ToUpper() == "{04058D73-AACD-4912-B726-1B9436534C7D}"
                       select real;
            // The customer key is copied into a scalar so the query compares plain ids instead of
            // entity references.
            var id = cust.CustomerID;
            // The join ties a device to a point through the shared postal address id. The result
            // has one row per matching point, so a socket whose address has two points of the same
            // customer comes back twice.
            return from real in db.qit_acc_RealDevice
                   join point in db.qit_acc_Point on real.Post_Address.Id_PostAdress equals point.Id_Adress.Id_PostAdress
                   where real.DeviceType.Type_Guid.ToUpper() == "{04058D73-AACD-4912-B726-1B9436534C7D}"
                         && point.Id_cusromer.CustomerID == id
                   select real;
        }

        /// <summary>
        ///     Массив структур.Каждая структура содержит один разумный дом - список возможных сервисов и/или событий, с которыми можно работать в
        ///     указанном разумном доме. Список устройств, подключенных к разумному дому, в данном объекте не приводится - по понятным причинам -
        ///     см. api/devices
        /// </summary>
        [System.Web.Http.HttpGet]
        public object Get()
        {
            // Expiry is checked first so the client gets the specific expired-token message. The
            // second check catches every other non-authorised state.
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            List<SmartSocketModel> result;
            #region Sql-запросы
            // Queries built inside this using block run lazily. They must be materialised (ToList,
            // foreach) before the session is disposed at the closing brace.
            using (var xpoSess = dbPowerExtDataContext.PowerExt(Session.SessParam.Stg))
            {
                // If there is no database connection, the client gets 403 with an error model
                // instead of an exception from the query.
                if (!xpoSess.IsConnected) return Request.CreateResponse(HttpStatusCode.Forbidden,
                        ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД", HttpStatusCode.Forbidden));
                customers cust = null;
                // Non-administrators are limited to their customer. The account is loaded by the
                // session user's id, and an account with no linked customer gets 403.
                if (Session.SessParam.User.User_Type != UserRole.Администратор)
                {
                    var acnt = xpoSess.GetObjectByKey<user_accounts>(Session.SessParam.User.id);
                    if (acnt.customer == null) return Request.CreateResponse(HttpStatusCode.Forbidden,
                        ErrorsModel.NewError("", "Неполные данные аккаунта", "Аккаунт не привязан к <Клиенту>", HttpStatusCode.Forbidden));
                    cust = acnt.customer;
                }
                // This composes the socket query, either filtered by customer or not. Nothing runs
                // until ToList on the next lines.
                var result0 = GetSocks(xpoSess, cust);
                var types = from x in result0 select new SmartSocketModel(x);
                // Builds one SmartSocketModel per device row while the session is still open. The
                // result is an empty list when no sockets match.
                result = types.ToList();
            }
            #endregion
            return Ok(result);
        }
        /// <summary>
        ///     Массив структур.Каждая структура содержит один адрес - список возможных сервисов и/или событий, с которыми можно работать в
        ///     указанном доме. Список устройств, подключенных к разумному дому, в данном объекте не приводится - по понятным причинам -
        ///     см. api/devices
        /// </summary>
        /// <param name="id">Идентификатор адреса</param>
        [System.Web.Http.NonAction]
        public object Addresses(uint id)
        {
            // Because of NonAction this overload is not routed. It is reached only from
            // Addresses(string) when the id parses as uint, so it repeats the token checks itself.
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            var result = new List<SmartSocketModel>();
            var retObj = new ObjectsTree("");
            #region Sql-запросы
            using (var xpoSess = dbPowerExtDataContext.PowerExt(Session.SessParam.Stg))
            {
                if (!xpoSess.IsConnected) return Request.CreateResponse(HttpStatusCode.Forbidden,
                    ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД", HttpStatusCode.Forbidden));
                customers cust = null;
                if (Session.SessParam.User.User_Type != UserRole.Администратор)
                {
                    var acnt = xpoSess.GetObjectByKey<user_accounts>(Session.SessParam.User.id);
                    if (acnt.customer == null) return Request.CreateResponse(HttpStatusCode.Forbidden,
                        ErrorsModel.NewError("", "Неполные данные аккаунта", "Аккаунт не привязан к <Клиенту>", HttpStatusCode.Forbidden));
                    cust = acnt.customer;
                }
                var types0 = GetSocks(xpoSess, cust);
                // Devices with no address are dropped before the comparison. The cast to long lets
                // the address key be compared with the unsigned id.
                var q = types0.Where(x => x.Post_Address != null && (long)x.Post_Address.Id_PostAdress == id); 
                var addrs = from x in q select x.Post_Address;
                // Each matching device adds its address as a leaf to the returned tree. An id that
                // matches nothing returns an empty tree, not 404.
                foreach (var a in addrs) { retObj.AddLeaf(a); }
            }
            #endregion
            return Ok(retObj);
        }
        /// <summary>
        ///     Массив структур.Каждая структура содержит один адрес - список возможных сервисов и/или событий, с которыми можно работать в
        ///     указанном доме. Список устройств, подключенных к разумному дому, в данном объекте не приводится - по понятным причинам -
        ///     см. api/devices
        /// </summary>
        /// <param name="id">Полный адрес</param>
        [System.Web.Http.HttpGet]
        public object Addresses(string id = null)
        {
            uint adrId;
            // A purely numeric id such as "125" goes to the uint overload. Text, negative numbers
            // or values above uint.MaxValue fall through to full-address matching below.
            if (uint.TryParse(id, out adrId)) return Addresses(adrId);
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            var retObj = new ObjectsTree("");
            #region Sql-запросы
            using (var xpoSess = dbPowerExtDataContext.PowerExt(Session.SessParam.Stg))
            {
                if (!xpoSess.IsConnected) return Request.CreateResponse(HttpStatusCode.Forbidden,
                    ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД", HttpStatusCode.Forbidden));
                customers cust = null;
                if (Session.SessParam.User.User_Type != UserRole.Администратор)
                {
                    var acnt = xpoSess.GetObjectByKey<user_accounts>(Session.SessParam.User.id);
                    if (acnt.customer == null) return Request.CreateResponse(HttpStatusCode.Forbidden,
                        ErrorsModel.NewError("", "Неполные данные аккаунта", "Аккаунт не привязан к <Клиенту>", HttpStatusCode.Forbidden));
                    cust = acnt.customer;
                }
                var types0 = GetSocks(xpoSess, cust);
                // Matching is exact, case-sensitive equality against ToFullString. A null or empty
                // id makes the predicate false for every row, so the tree comes back empty.
                var q = types0.Where(x => x.Post_Address != null &&
                !string.IsNullOrEmpty(id) && x.Post_Address.ToFullString() == id);
                var addrs = from x in q select x.Post_Address;
                foreach (var a in addrs) { retObj.AddLeaf(a); }
            }
            #endregion
            return Ok(retObj);
        }

        /// <summary>
        /// This NonAction overload is reached only from Model(string) with an integer id. It
        /// returns every modification whose id equals that value, wrapped as SetupModel.
        /// </summary>
        [System.Web.Http.NonAction]
        public object Model(int id)
        {
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            var result = new List<SetupModel>();
            #region Sql-запросы
            // This method builds the context with new, while Get and Addresses use the PowerExt
            // factory.
            using (var xpoSess = new dbPowerExtDataContext(Session.SessParam.Stg))
            {
                var mods = from x in xpoSess.qit_modifications where x.id == id select new SetupModel(x);
                result = mods.ToList();
            }
            #endregion
            return Ok(result);
        }

        [System.Web.Http.HttpGet]
        public object Model(string id = null)
        {
            int modelId;
            // An integer id such as "7" goes to the exact-id overload. A null or empty id returns
            // all modifications. Any other text is matched as a case-insensitive name prefix, so
            // "ab" matches a name starting "AB-".
            if (int.TryParse(id, out modelId)) return Model(modelId);
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            var result = new List<SetupModel>();
            #region Sql-запросы
            if (string.IsNullOrEmpty(id))
                using (var xpoSess = new dbPowerExtDataContext(Session.SessParam.Stg))
                {
                    var mods = from x in xpoSess.qit_modifications select new SetupModel(x);
                    result = mods.ToList();
                }
            else
                using (var xpoSess = new dbPowerExtDataContext(Session.SessParam.Stg))
                {
                    var mods = from x in xpoSess.qit_modifications
                               where x.name.ToLower().StartsWith(id.ToLower())
                               select new SetupModel(x);
                    result = mods.ToList();
                }
            #endregion
            return Ok(result);
        }


        /// <summary>
        /// Список szupremo-устройств, с возможность запроса активных multicast-каналов для них.
        /// </summary>
        [System.Web.Http.HttpGet]
        public object Multicast()
        {
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            // запрос multicast - для всех групп
            List<MulticastModel> result;
            #region Sql-запросы
            using (var xpoSess = new dbPowerExtDataContext(Session.SessParam.Stg))
            {
                if (!xpoSess.IsConnected) return Request.CreateResponse(HttpStatusCode.Forbidden,
                    ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД", HttpStatusCode.Forbidden));
                // Every group is returned as a MulticastModel, with no filter by customer.
                var acc_groups = from x in xpoSess.qit_acc_groups select new MulticastModel(x);
                result = acc_groups.ToList();
            }
            #endregion
            return Ok(result);
        }


        [System.Web.Http.HttpPut]
        public object NewMulticast()
        {
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            // The random device address comes from Random seeded with the current millisecond
            // (0–999). The two session keys come from the cryptographic RandomNumberGenerator.
            Random rnd = new Random(DateTime.Now.Millisecond);
            RandomNumberGenerator keyRng = RandomNumberGenerator.Create();
            byte[] bytesId3 = new byte[3];
            var result = new JObject();
            string Addr;
            // The loop runs until it finds an address that is not already a multicast and not a
            // device, then breaks after one create attempt. There is no limit on retries.
            while (true)
            {
                rnd.NextBytes(bytesId3);
                // The address is "01" followed by the three random bytes in hex. For example,
                // bytes 0A 1B 2C give "010A1B2C".
                Addr = "01" + BitConverter.ToString(bytesId3).Replace("-", "");
                bytesId3 = Utils.ToByteArray(Addr).Skip(1).ToArray();
                // Fresh 16-byte AppSKey and NwkSKey values are generated on every pass, so a
                // retried address never reuses keys from an earlier attempt.
                byte[] bytesAppSkey = new byte[16];
                byte[] bytesNwkSkey = new byte[16];
                keyRng.GetBytes(bytesAppSkey);
                keyRng.GetBytes(bytesNwkSkey);
                // Both lookups go through digest. An address that is already taken restarts the
                // loop with new random bytes.
                if (digest.GetMulticasts(Addr).Any()) continue;
                else if (digest.GetDevices(Addr).Any()) continue;
                try
                {
                    // The DevEUI is the fixed prefix "02010101" plus the address. For "010A1B2C"
                    // that gives "02010101010A1B2C", which is 16 hex digits. The channel is
                    // created with the modbus_lora profile only.
                    var newmc = new Multicast()
                    {
                        DevAddr = Addr,
                        AppsKey = BitConverter.ToString(bytesAppSkey).Replace("-", ""),
                        NwksKey = BitConverter.ToString(bytesNwkSkey).Replace("-", ""),
                        Profiles = new LoraProfiles[] { LoraProfiles.modbus_lora },
                        DevEUI = "02" + "010101" + Addr
                    };
                    // A rejected create is turned into an HttpResponseException, so it ends up in
                    // the same catch as a failed confirmation.
                    if (!digest.SetMulticast(newmc)) throw new HttpResponseException(HttpStatusCode.Forbidden);
                    // After a 2-second wait, the multicast list is read again to confirm the
                    // channel exists. If it is absent, the create is treated as failed.
                    Thread.Sleep(2000);
                    if (!digest.GetMulticasts(Addr).Any()) throw new HttpResponseException(HttpStatusCode.Forbidden);
                    // On success the response holds the address and both keys as hex strings. This
                    // is the only place the keys are returned to the caller.
                    result.Add(new JProperty("multicast_devaddr", Addr));
                    result.Add(new JProperty("appskey", newmc.AppsKey));
                    result.Add(new JProperty("nwkskey", newmc.NwksKey));
                }
                catch (HttpResponseException e)
                { return Request.CreateResponse(HttpStatusCode.Forbidden,
                    ErrorsModel.NewError(e.Response.StatusCode.ToString(), "Ошибка создания multicast channel", e.Message, HttpStatusCode.BadRequest)); }
                // Leaves the retry loop after one successful creation.
                break;
            }
            // The JObject is returned directly, not through Ok(), so the framework serialises it
            // as the response body.
            return result;
        }


        [System.Web.Http.HttpGet]
        public object Schedule()
        {
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            List<ScheduleModel> result = new List<ScheduleModel>();
            #region Sql-запросы
            using (var xpoSess = new dbPowerExtDataContext(Session.SessParam.Stg))
            {
                if (!xpoSess.IsConnected) return Request.CreateResponse(HttpStatusCode.Forbidden,
                    ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД", HttpStatusCode.Forbidden));
                // Flattens the schedules of all groups into one sequence and then regroups it by
                // each schedule's own group reference.
                var schedsq = from g in xpoSess.qit_acc_groups from s in g.schedulesCollection select s;
                var schedsg = from s in schedsq group s by s.@group into g select g;
                foreach (var g in schedsg)
                {
                    var grp = g.Key;
                    // Within each group, the schedule with the latest date is taken as the active
                    // one. The result has one ScheduleModel per group that has any schedules.
                    var act_sched = g.OrderByDescending(s => s.date).FirstOrDefault();
                    if (act_sched == null) continue;
                    result.Add(new ScheduleModel(act_sched));
                }
            }
            #endregion
            return Ok(result);
        }


        [System.Web.Http.HttpGet]
        public object ScheduleControl(int id)
        {
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            #region Sql-запрос
            using (var xpoSess = new dbPowerExtDataContext(Session.SessParam.Stg))
            {
                if (!xpoSess.IsConnected) return Request.CreateResponse(HttpStatusCode.Forbidden,
                    ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД", HttpStatusCode.Forbidden));
                // The device is looked up by its integer key, and a missing device gets 404 before
                // any radio traffic.
                var device = xpoSess.GetObjectByKey<acc_RealDevice>(id);
                if (device == null) return Request.CreateResponse(HttpStatusCode.NotFound,
                    ErrorsModel.NewError(id.ToString(), "Не найдено устройство", "Не найдено устройство в БД", HttpStatusCode.NotFound));
                var schedule = ReadSchedule(device);
                if (schedule == null) return Request.CreateResponse(HttpStatusCode.NotFound,
                    ErrorsModel.NewError(id.ToString(), "Не найдено расписание", "Не найдено расписание", HttpStatusCode.NotFound));
                // The stored schedule file is parsed into a Timing. Its CRCs and scene count are
                // later compared with what the device reports.
                var scheduleParam = new Timing(schedule.file);
                var smrtdev = new SmartSocketModel(device);
                // The device is found by serial number, and only the first match is used. With no
                // match the result is 404, and no command is sent.
                var dvxs = digest.GetDevices(device.SERIAL_NUM);
                if (dvxs.Length == 0) return Request.CreateResponse(HttpStatusCode.NotFound, ErrorsModel.NewError(device.SERIAL_NUM,
                    "Не найдено устройство", "Не найдено устройство в Lora-сервере", HttpStatusCode.NotFound));
                // Sends the read-schedule-CRC command to the device. A send failure returns 403 at
                // once.
                if (!SmartSocketModel.SendCommand(dvxs[0], ESmart_Command.Read_schedule_crc, 0, 0, true))
                    return Request.CreateResponse(HttpStatusCode.Forbidden, ErrorsModel.NewError(device.SERIAL_NUM, "Ошибка при передаче", "Ошибка при передаче комманды", HttpStatusCode.Forbidden));
                Queue.QueueItem x;
                // Polling loop: it sleeps in 200 ms steps while no answer is waiting. If the
                // shared queue is also empty, nothing is outstanding any more, and the method
                // gives up with 403.
                while (true)
                {
                    while (SmartSocketModel.answers.Count == 0)
                    {
                        if (SmartSocketModel.queue.Count == 0) return Request.CreateResponse(HttpStatusCode.Forbidden, ErrorsModel.NewError(device.SERIAL_NUM, "Не получен ответ.", "Не получен ответ от устройства.", HttpStatusCode.Forbidden));
                        Thread.Sleep(200);
                    }
                    // The count is checked again under the lock because another request may have
                    // taken the last answer between the wait loop and the lock. In that case
                    // continue restarts the outer loop.
                    lock (SmartSocketModel.answers)
                    {
                        if (SmartSocketModel.answers.Count == 0) continue;
                        // The oldest answer is taken and removed from the shared list, so no other
                        // waiter can see it, even if it turns out not to be for this device.
                        x = SmartSocketModel.answers[0];
                        SmartSocketModel.answers.RemoveAt(0);
                    }
                    // Only an answer whose hex content starts with this prefix and whose DevAddr
                    // equals the device's, ignoring case, ends the wait. Any other answer is
                    // discarded and the loop goes on.
                    if (x.ResponseContent.ToUpper().StartsWith("0B0FF30A") && string.Equals(x.DevAddr, dvxs[0].DevAddr, StringComparison.OrdinalIgnoreCase)) break;
                }
                byte[] b = Utils.ToByteArray(x.ResponseContent);
                // Byte 4 is the device status, and any nonzero value is reported through
                // ErrorCode. Replies shorter than 9 bytes are rejected because bytes 5–8 are read
                // below. ElementAtOrDefault yields 0 for a missing byte.
                if (b.Length < 9 || b[4] > 0)
                    return Request.CreateResponse(HttpStatusCode.Forbidden, ErrorsModel.NewError(b.ElementAtOrDefault(4).ToString(), "Ошибка в ответе.", "Ошибка:" + smrtdev.ErrorCode(b.ElementAtOrDefault(4)), HttpStatusCode.Forbidden));
                // Bytes 5–6 are read as a UInt16 in the machine's byte order. On a little-endian
                // host, 34 12 gives 0x1234. If the CRC matches and old_group equals group,
                // old_group is cleared and saved, which marks the group change as applied.
                if (scheduleParam.CalculateCRC() == BitConverter.ToUInt16(b, 5) && device.old_group == device.group)
                {
                    device.old_group = null;
                    xpoSess.SubmitChanges();
                }
                // The server-side values (full CRC, mask CRC, scene count) are reported next to
                // the device's values from bytes 5–6, 7 and 8, so the client can see which part
                // differs.
                var result = new JObject(
                    new JProperty("name", schedule.name),
                    new JProperty("full_crc", scheduleParam.CalculateCRC()), new JProperty("mask_crc", scheduleParam.CalculateMaskCRC()),
                    new JProperty("scene_count", scheduleParam.scenes.Count), new JProperty("full_crc_in_device", BitConverter.ToUInt16(b, 5)),
                    new JProperty("mask_crc_in_device", b[7]), new JProperty("scene_count_in_device", b[8]));
                return Ok(result);
            }
            #endregion
        }


        /// <summary>
        /// Получения списка типов уведомлений.
        /// </summary>
        [System.Web.Http.HttpGet]
        public object ServiceTypes()
        {
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            List<IdNameModel> result;
            #region Sql-запросы
            using (var xpoSess = new dbPowerExtDataContext(Session.SessParam.Stg))
            {
                if (!xpoSess.IsConnected) return Request.CreateResponse(HttpStatusCode.Forbidden,
                    ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД", HttpStatusCode.Forbidden));
                // Each event type is projected to an id/name pair, in the order the database
                // returns them.
                var evnts = from x in xpoSess.qit_acc_EventType select new IdNameModel()
                {
                    id = x.Event_Id,
                    name = x.Name
                };
                result = evnts.ToList();

            }
            #endregion
            return Ok(result);
        }


        /// <summary>
        ///     Получение списка дат событий на выбранный месяц.
        /// </summary>
        /// <param name="id">Месяц отчета</param>
        [System.Web.Http.HttpGet]
        public object Events_On_Month(string id)
        {
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            DateTime month;
            // The month is parsed with the current culture. Unparseable input gets 403, not 400.
            if (!DateTime.TryParse(id, out month))
                return Request.CreateResponse(HttpStatusCode.Forbidden, ErrorsModel.NewError(id, "Неверная дата ", "Неверная дата месяца отчета", HttpStatusCode.Forbidden));
            // Snaps to the first day of the month while keeping the time of day. For example, day
            // 17 becomes AddDays(-16), which is day 1.
            month = month.AddDays(1 - month.Day);
            List<string> result = new List<string>();
            #region Sql-запросы
            using (var xpoSess = new dbPowerExtDataContext(Session.SessParam.Stg))
            {
                if (!xpoSess.IsConnected) return Request.CreateResponse(HttpStatusCode.Forbidden,
                    ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД", HttpStatusCode.Forbidden));
                // The range is half-open, [first day, first day of the next month), so events at
                // the next month's start are excluded.
                var evnts = from h in xpoSess.QueryInTransaction<acc_realdevice_history>()
                            where h.event_begin >= month && h.event_begin < month.AddMonths(1)
                            select h into e
                            select e.event_begin != null ? e.event_begin.Value.ToShortDateString() : "";
                result = evnts.ToList();
            }
            #endregion
            return Ok(result);
        }
    }
}
