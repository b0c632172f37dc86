/*
 * Serves a device time query over Web API. Time checks the session token and the id, then confirms
 * the device exists in the database and has the ixlavia_cml profile's device type. It then queues
 * a downlink command and spins the Windows message loop until the server's activity event delivers
 * a reply on port 13 or a minute passes. The event handler and the waiting request share the
 * Answer and DevAddrAnswer fields, so both are reset before the handler is subscribed, and the
 * handler is removed once the wait ends. The reply bytes are converted from BCD into a date that
 * is returned as a formatted string, while the OPTIONS actions answer CORS preflight requests.
 */
namespace PowerHttpServer.Controllers
{
    using Dravonex;
    using static PowerHttpServer.DravonexPowerHttpServer;
    using PowerExt;
    using PowerHttpServer.Models;
    using PowerHttpServer.Queue;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Windows.Forms;
    using System.Web.Http;
    using System.Web.Http.Description;
    using Unity.SelfHostWebApiOwin;

    [SessionFilter]
    public class Ixlavia_cmlController : ApiController, ISession
    {
        public SessionClass Session { get; set; }
        public String DevAddrAnswer { get; set; }
        /// <summary>
        /// An empty array means "no reply yet" to the wait loop, so the handler signals arrival
        /// just by assigning non-empty data.
        /// </summary>
        private Byte[] Answer = new Byte[0];

        public Ixlavia_cmlController(ISessionClass session)
        {
            this.Session = session as SessionClass;
        }
        /// <summary>
        /// Preflight for get allows only GET and OPTIONS, while mode and time below also allow
        /// POST.
        /// </summary>
        [HttpOptions]
        [ResponseType(typeof(void))]
        public object get()
        {
            var response = this.Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }
        [HttpOptions]
        [ResponseType(typeof(void))]
        public object mode()
        {
            var response = this.Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }
        [HttpOptions]
        [ResponseType(typeof(void))]
        public object time()
        {
            var response = this.Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }
        [HttpGet]
        public object Time(string id)
        {
            // The expired case is tested first so an expired token gets its own message instead of
            // the generic invalid-token one.
            if (!this.Session.Authority && this.Session.AccessExpired)
            {
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"));
            }
            if (!this.Session.Authority)
            {
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));
            }

            if (String.IsNullOrEmpty(id))
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, ErrorsModel.NewError(id, "Ошибка devaddr`а", "Не задан devaddr", HttpStatusCode.BadRequest));
            }
            // The shared lock is held for the whole exchange, including the one-minute wait, so
            // only one request taking this lock is subscribed to the activity event and waiting at
            // a time.
            lock (DravonexPowerHttpServer.This.Lock4Answer)
            {
                using (var dbAdapter = dbPowerExtDataContext.PowerExt(this.Session.SessParam.Stg))
                {
                    if (dbAdapter.IsConnected == false)
                    {
                        return Request.CreateResponse(HttpStatusCode.Forbidden, ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД", HttpStatusCode.Forbidden));
                    }
                    var real = dbAdapter.qit_acc_RealDevice.FirstOrDefault(r => r.code == id);
                    // The profile supplies devtype for the type check below and is initialised
                    // against the open database before use.
                    var profile = DravonexPowerHttpServer.profiles.FirstOrDefault(p => p.profile == LoraProfiles.ixlavia_cml);
                    profile.Init(dbAdapter);
                    if (real == null)
                    {
                        return Request.CreateResponse(HttpStatusCode.BadRequest, ErrorsModel.NewError(id, "Ошибка devaddr`а", "Не найдено устройство с devaddr",
                            HttpStatusCode.BadRequest));
                    }
                    if (real.DeviceType != profile.devtype)
                    {
                        return Request.CreateResponse(HttpStatusCode.BadRequest, ErrorsModel.NewError(id, "Ошибка типа", "Устройство с devaddr, не поддерживаемого типа.",
                            HttpStatusCode.BadRequest));
                    }
                    // The reply is cleared and the expected address set before subscribing, so the
                    // handler only accepts data for this request's device.
                    Answer = new Byte[0];
                    DevAddrAnswer = id;
                    DravonexPowerHttpServer.This.OnActivityChange += This_OnActivityChange;
                    var parametrs_in = new Dictionary<String, Object>();
                    parametrs_in["port"] = 13;
                    parametrs_in["time"] = "immediately";
                    parametrs_in["data"] = "0c";
                    // The queued item targets port 13 with its parameters serialised as JSON, and
                    // the handler expects the reply on that same port.
                    var item = new QueueItem(id, 13, LoraProfiles.ixlavia_cml, Newtonsoft.Json.JsonConvert.SerializeObject(parametrs_in));
                    DravonexPowerHttpServer.CurrentQueue.Add(item);
                    var start = DateTime.Now;

                    while (Answer.Length == 0 && start.AddMinutes(1) >= DateTime.Now) Application.DoEvents();
                    DravonexPowerHttpServer.This.OnActivityChange -= This_OnActivityChange;
                    if (Answer.Length == 0)
                    {
                        return Request.CreateResponse(HttpStatusCode.Forbidden, ErrorsModel.NewError(id, "Нет ответа", "Нет ответа от устройства за 1 мин.",
                            HttpStatusCode.Forbidden));
                    }
                    // A usable reply starts with a zero status byte and has at least six more
                    // bytes for the date fields.
                    if (Answer[0] != 00 || Answer.Length < 7)
                    {

                        return Request.CreateResponse(HttpStatusCode.Forbidden, ErrorsModel.NewError(id, "Ошибка", "Устройсво вернуло ошибку",
                            HttpStatusCode.Forbidden));
                    }
                    var dt = Dravonex.Utils.BCDToBytes(Answer.Skip(1).ToArray());
                    // The converted values are read as seconds, minutes, hours, day, month and a
                    // year offset from 2000; for example {30, 15, 12, 5, 3, 24} gives 2024-03-05
                    // 12:15:30.
                    var date = new DateTime(dt[5] + 2000, dt[4], dt[3], dt[2], dt[1], dt[0]);
                    // "G" formats with the current culture's general pattern, short date plus long
                    // time.
                    object result = new w<String>(date.ToString("G"));
                    return Request.CreateResponse(HttpStatusCode.OK, result);
                }
            }
        }

        void This_OnActivityChange(object sender, ActivityEventArgs e)
        {
            // Events from other devices or other ports are ignored, so only the reply to the
            // queued time command fills Answer.
            if (e.DevAddr != DevAddrAnswer || e.Port != 13) return;
            Answer = e.Data.ToByteArray();
        }

        class CMLInfo
        {
            public int id;
            public String devaddr;
            public String name;
            public int address_id;
            public String address;
            public CMLStatusArhiv data = null;

            /// <summary>
            /// A null or empty code or name becomes an empty string. A device without a postal
            /// address gets an empty address and address_id -1.
            /// </summary>
            public CMLInfo(acc_RealDevice real)
            {
                id = real.Id_RealDevice;
                devaddr = String.IsNullOrEmpty(real.code) ? "" : real.code;
                name = String.IsNullOrEmpty(real.Name) ? "" : real.Name;
                address = real.Post_Address == null ? "" : real.Post_Address.FullStringAddress;
                address_id = real.Post_Address == null ? -1 : real.Post_Address.Id_PostAdress;

            }
        }
        class CMLStatus
        {
            public DateTime datetime;
            public string mode;
            public string key1;
            public string key2;
            public Boolean rtc_error;
            public Boolean eeprom_error;
            public CMLStatus() { }
        }
        class CMLStatusArhiv
        {
            public DateTime last_time;
            public bool key1;
            public bool key2;
            public bool auto;
            public CMLStatusArhiv() { }
        }
    }
}
