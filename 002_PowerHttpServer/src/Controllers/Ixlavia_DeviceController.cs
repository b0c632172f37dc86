/*
 * Serves an HTTP API for lighting devices: CORS preflight replies, an address tree with devices,
 * bulk device registration against a remote server, map coordinates, nested group data, mode and
 * dimming status, on/off times from a schedule file, queued light-mode commands and splitting a
 * file into numbered packets. Every data action checks the injected Session in the same order and
 * returns 401 before doing anything else. Each request then opens its own data context, checks
 * that it is connected and disposes it on every return path. Load drives Auth, ReadQR and
 * Registering in a retry loop. SendMode writes only to the global
 * DravonexPowerHttpServer.CurrentQueue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using System.Windows.Forms;
using Dravonex;
using DevExpress.Xpo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PowerExt;
using PowerHttpServer;
using PowerHttpServer.Models;
using PowerHttpServer.Queue;
using Unity.SelfHostWebApiOwin;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml.Linq;
using System.Collections.Concurrent;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using DevExpress.Data.Filtering;

namespace PowerHttpServer.Controllers
{
    [SessionFilter]
    public partial class Ixlavia_DeviceController : ApiController, ISession
    {
        private const string PowerNominalField = "Номинал мощности";

        private const string PowerNominal = "nominal";
        private const string PowerProVal = "powerPro";
        private const string PowerVal = "power";
        private const string PowerTime = "powertime";
        /// <summary>
        /// Schedule file that Sheduler reads from the application's startup folder; the same name
        /// appears in its not-found error text.
        /// </summary>
        private const string shedFileName = "current_scheduler.csv";

        #region Аналитика

        // классы для работы с каналами необходимы для сортировки, чтобы каналы публиковались с 1-го по N, а не с нуля
        internal partial class Pulse_counter
        {
            /// <summary>
            /// Starts at 0, but Resurs stays null until the type setter runs, because the lookup
            /// and creation happen only in the setter.
            /// </summary>
            private int _type = 0;

            /// <summary>
            /// Keeps the data context that the type setter searches and creates resource types in.
            /// </summary>
            public Pulse_counter(dbPowerExtDataContext db)
            {
                _db = db;
            }

            public int Index { get; set; }
            public float start_value { get; set; }

            public int type
            {
                get { return _type; }
                // Stores the value first, so the getter reflects it even when the lookup is
                // skipped. For 0, 1 or 2 it resolves Resurs by name, accepting two spellings per
                // type. A negative value also passes the guard, matches no row and falls to the
                // last branch of the name choice.
                set
                {
                    _type = value;
                    // Values above 2 return before any lookup, leaving Resurs at whatever it held
                    // before.
                    if (_type > 2) return;
                    // FirstOrDefault takes a single row even when both spellings exist in the
                    // table, so the result depends on row order.
                    Resurs = _db.qit_acc_ResursType.FirstOrDefault(r =>
                        (_type == 0 && (r.Name == "ХВС" || r.Name == "Холодная вода")) ||
                        (_type == 1 && (r.Name == "ГВС" || r.Name == "Горячая вода")) ||
                        (_type == 2 && (r.Name == "Охрана" || r.Name == "Охранный ввод")));
                    // An existing resource type wins; a new one is created only when neither
                    // spelling is found.
                    if (Resurs != null) return;
                    // The new object is bound to the same context, but no Save is called here, so
                    // it is written only when that context is later committed. It gets the short
                    // first spelling for its type.
                    Resurs = new acc_ResursType(_db)
                    {
                        Name = type == 0 ? "ХВС" : type == 1 ? "ГВС" : "Охрана"
                    };
                }
            }

            public acc_ResursType Resurs { get; set; }
            public acc_PostAdress Address { get; set; }
            public string serial { get; set; }
            public float impWeight { get; set; }
        }

        internal partial class Channel
        {
            public int Index { get; set; }
            public acc_PostAdress Address { get; set; }

            /// <summary>
            /// Each channel owns its own list of counters; the constructor creates it empty.
            /// </summary>
            public List<Pulse_counter> Counters { get; set; }

            public Channel(dbPowerExtDataContext db)
            {
                _db = db;
                // Created up front so callers can add counters right away without a null check.
                Counters = new List<Pulse_counter>();
            }
        }

        #endregion

        #region class Group

        /// <summary>
        /// Serializable tree node for an address or a group. Only members marked DataMember are
        /// written by a DataContract serializer, so any new field needs the attribute to reach the
        /// client.
        /// </summary>
        [DataContract]
        public class Group
        {
            [DataMember]
            public int id;

            [DataMember]
            public string devaddr_cml;

            [DataMember]
            public string name_cml;

            [DataMember]
            public string devaddr;

            [DataMember]
            public string name;

            [DataMember]
            public string type;

            [DataMember]
            public int address_id;

            [DataMember]
            public double latitude;

            [DataMember]
            public double longitude;

            [DataMember]
            public int count;

            /// <summary>
            /// Initialised inline so that FindGroup can recurse into any node and callers can add
            /// children without a null check.
            /// </summary>
            [DataMember]
            public List<Group> groups = new List<Group>();

            /// <summary>
            /// Typed as object, so a node can hold any kind of device description.
            /// </summary>
            [DataMember]
            public List<object> devices = new List<object>();

            /// <summary>
            /// Parameterless constructor for serializers and for nodes whose fields are filled by
            /// hand.
            /// </summary>
            public Group()
            {
            }

            /// <summary>
            /// Copies the id, name and coordinates from an address and marks the node type as
            /// "address".
            /// </summary>
            public Group(acc_PostAdress adr)
            {
                address_id = adr.Id_PostAdress;
                name = adr.Name;
                type = "address";
                // A missing coordinate becomes 0 rather than null. For example, Latitude null and
                // Longitude 37.6 give latitude 0 and longitude 37.6.
                latitude = adr.Latitude ?? 0;
                longitude = adr.Longitude ?? 0;
            }
        }

        #endregion

        private IOStream stream = null;

        private readonly string clsidCML = "{1C319F4D-30B2-4E29-A03E-49C750EEABF2},{BF56CAB0-9867-4CB4-AF0A-3A22A2A45DFA}";

        /// <summary>
        /// The cast throws if the supplied ISessionClass is not a SessionClass. Every action reads
        /// Authority, AccessExpired and SessParam.Stg from this object.
        /// </summary>
        public Ixlavia_DeviceController(ISessionClass session)
        {
            Session = (SessionClass) session;
        }

        public SessionClass Session { get; set; }

        #region OPTIONS

        /// <summary>
        /// Each HttpOptions method answers the browser preflight for the action of the same name.
        /// It returns 200 with no body, lists the verbs that action accepts plus OPTIONS, and
        /// allows the same three request headers.
        /// </summary>
        [HttpOptions]
        [ResponseType(typeof(void))]
        public object NEW()
        {
            // CreateResponse without arguments gives an empty 200 response, so the headers are the
            // whole answer.
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions]
        [ResponseType(typeof(void))]
        public object get()
        {
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions]
        [ResponseType(typeof(void))]
        public object delete()
        {
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "DELETE, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions]
        [ResponseType(typeof(void))]
        public object multicast_status()
        {
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions]
        [ResponseType(typeof(void))]
        public object rename()
        {
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "PUT, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions]
        [ResponseType(typeof(void))]
        public object dimming()
        {
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions]
        [ResponseType(typeof(void))]
        public object setmode()
        {
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions]
        [ResponseType(typeof(void))]
        public object settime()
        {
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions]
        [ResponseType(typeof(void))]
        public object data()
        {
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions]
        [ResponseType(typeof(void))]
        public object group_data()
        {
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions]
        [ResponseType(typeof(void))]
        public object binding()
        {
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions]
        [ResponseType(typeof(void))]
        public object log()
        {
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions]
        [ResponseType(typeof(void))]
        public object addresses()
        {
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions]
        [ResponseType(typeof(void))]
        public object groups()
        {
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions]
        [ResponseType(typeof(void))]
        public object setlocation()
        {
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions]
        [ResponseType(typeof(void))]
        public object move_cml()
        {
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions]
        [ResponseType(typeof(void))]
        public object gateways()
        {
            HttpResponseMessage response = Request.CreateResponse();
            // The only preflight here that advertises three verbs, because one route name serves
            // reading, creating and updating.
            response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions]
        [ResponseType(typeof(void))]
        public object sheduler()
        {
            HttpResponseMessage response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }
        #endregion

        /*/api/ixlavia_device/addresses | addresses() | Получить дерево устройств (связаны через класс DevicesObjectTree)|
         input: NO; 
         ответ: 
[
//--это тот же класс DevicesObjectTree.ObjectsTree
{name:"..."
,objects:[ //--это массив из DevicesObjectTree
	  {id:12345,name:"...", <--дом
	   objects:[ //--это тот же класс DevicesObjectTree
		      {name:"Входные группы", <п.адреса точки подключения ВГ
		       objects:[{code:"...", name: "...", lonoca:...} ,...], <п.адреса ВГ
		       {name:"Точки подключения", <п.адреса точки подключения ЭС
		       objects:[{code:"...", name: "...", lonoca:...} ] <п.адреса ЭС
		       {name:"Наружное освещение" <п.адреса наружное освещение
		       {code:"...", name: "...", lonoca:...} <устройства объектов
		     }
	     ]
 }]*/
        [HttpGet]
        public object Addresses()
        {
            // An unauthorised session is reported as "expired" when AccessExpired is set and as
            // "invalid" otherwise. If Authority is true, AccessExpired is never checked. Later
            // actions repeat this same two-step check.
            if (!Session.Authority && Session.AccessExpired)
            {
                return Request.CreateResponse(HttpStatusCode.Unauthorized,
                    ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            }
            else if (!Session.Authority)
            {
                return Request.CreateResponse(HttpStatusCode.Unauthorized,
                    ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            }
            else
            {
                // The context is opened on the caller's own storage and disposed by using,
                // including on the early 403 return.
                using (dbPowerExtDataContext db = dbPowerExtDataContext.PowerExt(Session.SessParam.Stg))
                {
                    // A failed connection yields 403 with an error model instead of an exception.
                    if (!db.IsConnected)
                    {
                        return Request.CreateResponse(HttpStatusCode.Forbidden,
                            ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД",
                                HttpStatusCode.Forbidden));
                    }

                    // The root node wraps an empty-named ObjectsTree, and each top-level address
                    // is attached under it.
                    ObjectsTree tmp = new ObjectsTree(new ObjectsTree(""));
                    // Only addresses with no parent start branches; AddChildren fills in the
                    // deeper levels of each branch.
                    foreach (var adr in from a in db.qit_acc_PostAdress
                        where a.Parent_Id == null
                        select a)
                    {
                        ObjectsTree tmp1 = new ObjectsTree(adr);
                        tmp.Add(tmp1);
                        AddChildren(tmp1,false);
                    }
                    // The device tree is built only after every address branch is attached, so
                    // FillDevices sees the complete hierarchy.
                    DevicesObjectTree dtree = new DevicesObjectTree(tmp);

                    dtree.FillDevices();

                    // The filled DevicesObjectTree is serialized as the response body.
                    return Request.CreateResponse(HttpStatusCode.OK, dtree);
                }
            }
        }

        /*/api/ixlavia_device/load/{id} | Load(id) post | Загрузить приборы из строк (значения через ';') и зарегистрировать их|
                id - номера столбцов devaddr, широты и долготы через '_' (по умолчанию 1_2_3)
                параметры запроса: address, user, pass - сервер регистрации
         input: строки в теле запроса
         ответ: Ok - список строк, не прошедших регистрацию
		 */
        [HttpPost]
        public object Load(string id)
        {
            // Registers devices listed as text lines, one device per line with ';' between fields.
            // It replies with the lines that could not be processed or registered.
            if (!Session.Authority && Session.AccessExpired)
            {
                return Request.CreateResponse(HttpStatusCode.Unauthorized,
                    ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            }
            else if (!Session.Authority)
            {
                return Request.CreateResponse(HttpStatusCode.Unauthorized,
                    ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            }
            else // валидный токен
            {
                // Reads the body synchronously through .Result; an empty body gives 400 before any
                // remote call is made.
                string strData = Request.Content.ReadAsStringAsync().Result;
                if (string.IsNullOrEmpty(strData))
                    return Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Нет данных");
                // Any id that does not split into exactly three parts falls back to columns 1, 2
                // and 3.
                string[] split_id = id.Split('_');
                if (split_id.Length != 3) split_id = new[] { "1", "2", "3" };
                // Converts the 1-based column numbers to 0-based indices. For example, "4_7_8"
                // gives 3, 6 and 7. Each part must be numeric, or decimal.Parse throws.
                decimal[] columns = split_id.Select(s => decimal.Parse(s) - 1).ToArray(); // № столбцов devaddr, width, latitud
                IEnumerable<KeyValuePair<string, string>> parameters = Request.GetQueryNameValuePairs();
                // Any query key other than address, user or pass gives 400, so unknown options are
                // refused rather than ignored.
                if (parameters.Any(q => q.Key != "address" && q.Key != "user" && q.Key != "pass"))
                    return BadRequest();
                // параметры адреса, логина и пароля сервера регистрации
                string address = "", name = "", pass = "";
                // If a key appears twice, the later value overwrites the earlier one.
                foreach (KeyValuePair<string, string> item in parameters)
                {
                    switch (item.Key)
                    {
                        case "address":
                            address = item.Value; // адрес сервера регистрации
                            break;
                        case "user":
                            name = item.Value; // логин на сервере регистрации
                            break;
                        case "pass":
                            pass = item.Value; // пароль на сервере регистрации
                            break;
                    }
                }
                List<string> lst = new List<string>(); // не зарегистрированные приборы и приборы не в базе
                // An empty array from Auth is treated as a failed login, and the request stops
                // with 403 before any line is read.
                string[] auth = Auth(address, name, pass); // авторизируемся на сервере регистрации
                if (auth.Length == 0)
                    return Request.CreateErrorResponse(HttpStatusCode.Forbidden, "Не авторизовался на apiServer");
                using (StringReader sr = new StringReader(strData)) // разбираем строки и их значения, полученные от клиента
                {
                    string sstr = "";
                    // Lines are handled one by one, so failures are reported per line and one bad
                    // line does not stop the others.
                    while ((sstr = sr.ReadLine()) != null) // прочитали строку
                    {
                        string[] val = sstr.Split(';'); // разберем строку на значения
                        // A line needs more fields than the highest column index. With columns 0,
                        // 1 and 2 it needs at least three fields; shorter lines are reported
                        // unchanged.
                        if (val.Length <= (int) columns.Max())
                        {
                            lst.Add(sstr);
                            continue;
                        }
                        // The device number is upper-cased before the lookup, so lookups do not
                        // depend on letter case.
                        string qr = val[(int) columns[0]].ToUpper(); //ищем qr по заводскому номеру
                        double width; // Широта
                        // The coordinates are parsed with the current culture's number format; a
                        // line whose value does not parse is reported unchanged.
                        if (!double.TryParse(val[(int) columns[1]], out width))
                        {
                            lst.Add(sstr);
                            continue;
                        }
                        double latitud; // Долгота
                        if (!double.TryParse(val[(int) columns[2]], out latitud))
                        {
                            lst.Add(sstr);
                            continue;
                        }
                        // An empty result from ReadQR means the device is not in the database. The
                        // line is reported with a "not found" prefix and is not sent for
                        // registration.
                        string newQr = ReadQR(qr, width, latitud); // ищем qr в БД
                        if (string.IsNullOrEmpty(newQr))
                        {
                            lst.Add($"не найден в БД - {sstr}");
                            continue;
                        }
                        bool? regGood;
                        int count = 0;
                        // A null result means the remote server answered 401. The code logs in
                        // again and retries, up to three attempts per line. A true or false result
                        // ends the loop at once, so only authorisation failures are retried.
                        do
                        {
                            count++;
                            regGood = Registering(newQr, address, auth); // пытаемся зарегистрировать прибор
                            // The refreshed auth is kept for the following lines as well, not only
                            // for this retry.
                            if (!regGood.HasValue)
                                auth = Auth(address, name, pass);
                        } while ((!regGood.HasValue) && count < 3);
                        // Both a rejected registration (false) and three 401 answers in a row
                        // (null) land here as a registration failure.
                        if (!regGood.HasValue || !regGood.Value)
                        {
                            lst.Add($"не прошла регистрация - {sstr}");
                        }
                    }
                }
                // An empty list means every line was found and registered.
                return Ok(lst);
            }
        }

        /// <summary>
        /// Регистрация прибора
        /// </summary>
        /// <param name="qr">станица с описанием прибора</param>
        /// <param name="address">сервер, встроенный или регистрации</param>
        /// <param name="auth">хранилище токенов</param>
        /// <returns></returns>
        private bool? Registering(string qr, string address, string[] auth)
        {
            // Posts one device description to the remote server's "new" action. It returns null on
            // 401, false on any other error status and true on success.
            using (var client = new HttpClient())
            {
                // The first element of auth is sent as the raw Authorization header value, with no
                // scheme added here.
                client.DefaultRequestHeaders.Add("Authorization", auth[0]);
                // The request is blocked on with .Result. The body is encoded with
                // Encoding.Default but labelled as JSON.
                HttpResponseMessage response =
                    client.PostAsync("http://" + address + "/api/ixlavia_device/new",
                        new StringContent(qr, Encoding.Default, "application/json")).Result;
                if (!response.IsSuccessStatusCode)
                {
                    // Only 401 becomes null, which is the signal the caller uses to log in again.
                    // For example, 500 returns false and is not retried.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                        return null;
                }
                return response.IsSuccessStatusCode;
            }
        }

        /// <summary>
        /// Создать отражение устройства в STG.
        /// </summary>
        /// <param name="profile">Профиль устройства</param>
        /// <param name="real">устройство в спускаемом аппарате</param>
        /// <param name="dev">если задано, к нему добавляются параметры всех адаптеров</param>
        /// <param name="count"></param>
        /// <returns></returns>
        private devices CreateStgDevice(ProfileDevice profile, acc_RealDevice real, acc_Devices dev, int count)
        {
            // The data context is taken from the device's own session; the as-cast gives null if
            // that session is another type.
            dbPowerExtDataContext db = real.Session as dbPowerExtDataContext;

            // Devices with the ixlavia_cml profile get no STG record, and the caller receives
            // null.
            if (profile.profile == LoraProfiles.ixlavia_cml)
                return null;

            // The profile creates the record; Reload then refreshes it from storage before
            // parameters are added.
            devices newDevice = profile.NewDevice(real, count);
            db.Reload(newDevice, true);
            // When dev is given, one parameter row is saved for each parameter of each adapter of
            // the device. For example, two adapters with three parameters each give six rows.
            if (dev != null)
            {
                // Добавить параметры
                foreach (var adap in real.acc_ref_adapterss)
                {
                    foreach (acc_ref_parameter parameter in adap.acc_ref_parameters)
                    {
                        acc_Devices_Parameters parameters = new acc_Devices_Parameters(db)
                        {
                            acc_devices = dev,
                            acc_ref_parameter = parameter
                        };
                        parameters.Save();
                    }
                }
            }
            // A single SubmitChanges commits the new device and all parameter rows together after
            // the loops.
            db.SubmitChanges();
            return newDevice;
        }

        /*/api/ixlavia_device/in_group/all/{id} | In_Group(id=acc_real_device.id_address) :string | Создать группу в регистрации|
                 input: NO
                 ответ: { ok = true, data = "MD001122.devaddr"}
         */

        [HttpGet]
        [Route("api/ixlavia_device/in_group/all/{id:int}")]
        public object In_Group(int id)
        {
            // The route accepts only integer ids. The work is delegated to In_GroupAll with true
            // as the second argument.
            return In_GroupAll(id, true);
        }

        /// <summary>
        /// Depth-first search for the group whose address_id equals the child's ParentID. A group
        /// is checked before its subgroups, and the first match in list order is returned. Null
        /// means no group in the whole tree matches.
        /// </summary>
        private Group FindGroup(List<Group> list, acc_PostAdress chld)
        {
            foreach (Group group in list)
            {
                if (group.address_id == chld.ParentID) return group;
                Group tmp = FindGroup(group.groups, chld);
                if (tmp != null) return tmp;
            }
            return null;
        }

        /*/api/ixlavia_device/locations | Locations() | Устройства в карте|
         *  input: NO; 
         * ответ: 
         * [
         *   {
         *      “devaddr”: “MD000108”
         *      “lat”: ...
         *      “long”: ...
         *   },
         */
        [HttpGet]
        public object Locations()
        {
            // Lists the coordinates of every device that has a code and an address with both
            // latitude and longitude set.
            if (!Session.Authority && Session.AccessExpired)
            {
                return Request.CreateResponse(HttpStatusCode.Unauthorized,
                    ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            }
            else if (!Session.Authority)
            {
                return Request.CreateResponse(HttpStatusCode.Unauthorized,
                    ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            }
            Newtonsoft.Json.Linq.JArray arr = new Newtonsoft.Json.Linq.JArray();
            // Unlike the other actions, this context is opened on DravonexPowerHttpServer.Stg
            // rather than on the session's storage.
            using (dbPowerExtDataContext db = PowerExt.dbPowerExtDataContext.PowerExt(DravonexPowerHttpServer.Stg))
            {
                if (!db.IsConnected)
                {
                    return Request.CreateResponse(HttpStatusCode.Forbidden,
                        ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД",
                            HttpStatusCode.Forbidden));
                }
                // Devices with an empty code or no post address are filtered out in the query
                // itself.
                foreach (acc_RealDevice real in db.qit_acc_RealDevice.Where(r =>
                    !string.IsNullOrEmpty(r.code) && r.Post_Address != null))
                {
                    // Devices whose address lacks either coordinate are skipped, so every entry
                    // has both lat and long.
                    if (!real.Post_Address.Latitude.HasValue || !real.Post_Address.Longitude.HasValue)
                        continue;
                    arr.Add(new JObject(new object[]
                    {
                        new Newtonsoft.Json.Linq.JProperty("devaddr", real.code),
                        new Newtonsoft.Json.Linq.JProperty("lat", real.Post_Address.Latitude),
                        new Newtonsoft.Json.Linq.JProperty("long", real.Post_Address.Longitude)
                    }));
                }
            }
            return Ok(arr);
        }

        private DevExpress.Xpo.DB.SelectStatementResultRow[] GetDeviceList(dbPowerExtDataContext db, int aParentID)
        {
            // Returns devices whose address is a direct child of aParentID, each with its latest
            // record. Columns are device id, code, upper-cased type GUID, record id and record
            // time. The '?' placeholder is bound to aParentID. Only adapters with logical_id 0
            // count, and only a record whose time equals that adapter's maximum is kept, so two
            // records sharing the maximum time give two rows.
            DevExpress.Xpo.DB.SelectStatementResultRow[] valuesNormal = db.ExecuteQuery(
                @"SELECT " +
                " N0.id_real_device, " +
                " N0.code, " +
                " UPPER(N5.type_guid), " +
                "N3.ID_RECORD, " +
                "N3.RECORD_TIME " +

                @"FROM acc_realdevice N0 " +
                @"INNER JOIN `acc_postadress` N1 " +
                @"ON N0.`id_post_address` = N1.`id_postadress` " +

                @"LEFT JOIN `acc_ref_adapters` N2 " +
                @"ON N0.`id_real_device` = N2.`id_real_device` " +

                @"LEFT JOIN devices_type N5 " +
                @"ON N0.`id_device_type` = N5.`id` " +

                @"INNER JOIN `records` N3 " +
                @"ON N2.`adapter` = N3.`id_adapter` " +

                @"WHERE N1.`parent_id` = ? AND N2.`logical_id` = 0 AND " +
                @"( N3.`RECORD_TIME` = " +
                @"(SELECT " +
                @"MAX(N4.RECORD_TIME) " +
                @"FROM records N4 " +
                @"WHERE N4.id_adapter = N2.adapter) ) ",
                aParentID).ResultSet[0].Rows;
            // Same columns for devices whose adapter has no record at all: the left join leaves
            // RECORD_TIME null. Because the WHERE clause tests N2.logical_id, a device without
            // such an adapter appears in neither set.
            DevExpress.Xpo.DB.SelectStatementResultRow[] valuesNull = db.ExecuteQuery(
                @"SELECT " +
                " N0.id_real_device, " +
                " N0.code, " +
                " UPPER(N5.type_guid), " +
                "N3.ID_RECORD, " +
                "N3.RECORD_TIME " +

                @"FROM acc_realdevice N0 " +
                @"INNER JOIN `acc_postadress` N1 " +
                @"ON N0.`id_post_address` = N1.`id_postadress` " +

                @"LEFT JOIN `acc_ref_adapters` N2 " +
                @"ON N0.`id_real_device` = N2.`id_real_device` " +

                @"LEFT JOIN devices_type N5 " +
                @"ON N0.`id_device_type` = N5.`id` " +

                @"LEFT JOIN `records` N3 " +
                @"ON N2.`adapter` = N3.`id_adapter` " +

                @"WHERE N1.`parent_id` = ? AND N2.`logical_id` = 0 AND " +
                @"N3.RECORD_TIME IS NULL",
                aParentID).ResultSet[0].Rows;

            // The two sets are disjoint by construction and are merged and sorted by device id,
            // the first column.
            var vals = valuesNormal.Concat(valuesNull)
                .OrderBy(r => r.Values[0]);

            return vals.ToArray();
        }

        /*/api/ixlavia_device/group_data/all/{id}	Group_Data	Данные группы	{муниц_просвещение параметры FieldList, array child}
         * ответ : { муниц_просвещение[{name:"МУП...", параметры {name:"Ток нагрузки, A", typ:7, value:11.7},...],
        "child"[
        {"name":"...",адрес точки подключения [ {"name":"...", "value":...} параметры, child[...]},
        ]
        }*/
        [HttpGet]
        [Route("api/ixlavia_device/group_data/all/{id}")]
        public object Group_Data(int id)
        {
            // This route always includes all descendants, not only direct children.
            return Group_Data(id, true);
        }

        /*/api/ixlavia_device/group_data/{id}	Group_Data	Данные группы	{muniname, devaddr, parameters:[{name, typ, value}]}
         * ответ : { муниц_просвещение[{имя:"МУП...", параметры[{name:"Ток нагрузки, A", typ:7, value:11.7},...]*/

        [HttpGet]
        public object Group_Data(int id, bool child = false)
        {
            // Builds a nested dictionary for the address: id, name, code, devices and a "child"
            // list. With child set, every descendant returned by GetChildAddresses is included;
            // without it, only direct children.
            if (!Session.Authority && Session.AccessExpired)
            {
                return Request.CreateResponse(HttpStatusCode.Unauthorized,
                    ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            }
            else if (!Session.Authority)
            {
                return Request.CreateResponse(HttpStatusCode.Unauthorized,
                    ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            }

            using (dbPowerExtDataContext db = dbPowerExtDataContext.PowerExt(Session.SessParam.Stg))
            {
                if (!db.IsConnected)
                {
                    return Request.CreateResponse(HttpStatusCode.Forbidden,
                        ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД",
                            HttpStatusCode.Forbidden));
                }
                // An unknown id gives 400 rather than 404.
                acc_PostAdress parent = db.GetObjectByKey<acc_PostAdress>(id);
                if (parent == null)
                    return Request.CreateErrorResponse(HttpStatusCode.BadRequest,
                        "Не найден адрес по заданному id.");

                // First throws if no ixlavia_nema_v2 profile is registered. Init prepares the
                // profile on this context before GetData uses it.
                ProfileDevice prof = DravonexPowerHttpServer.profiles.First(p => p.profile == LoraProfiles.ixlavia_nema_v2);
                prof.Init(db);

                Dictionary<string, object> adresses = new Dictionary<string, object>();
                Dictionary<string, object> arr = new Dictionary<string, object>();
                Dictionary<string, object> childarr = new Dictionary<string, object>();
                List<Dictionary<string, object>> parents = new List<Dictionary<string, object>>();

                // The root node describes the requested address itself.
                adresses["id"] = id;
                adresses["name"] = parent.Name;
                adresses["devaddr"] = parent.Code;
                adresses["devices"] = GetData(parent, prof);
                // When child is false, only addresses whose direct parent is the requested address
                // pass the filter.
                foreach (acc_PostAdress children in PowerExt.Extention.GetChildAddresses(parent)
                    .Where(a => child || a.Parent_Id == parent))
                {
                    arr = new Dictionary<string, object>();
                    arr["id"] = children.Id_PostAdress;
                    arr["name"] = children.Name;
                    arr["devaddr"] = children.Code;
                    arr["devices"] = GetData(children, prof);
                    // The parent is searched among the nodes built so far. If a grandchild is
                    // returned before its parent, it is not found and is attached to the root
                    // instead, so the nesting depends on the order GetChildAddresses returns.
                    childarr = FindParent(adresses, children);
                    if (childarr == null)
                        childarr = adresses;
                    // The "child" key is created on first use, so leaf nodes have no "child" key
                    // at all.
                    if (!childarr.ContainsKey("child"))
                        childarr["child"] = new List<Dictionary<string, object>>();
                    ((List<Dictionary<string, object>>)childarr["child"]).Add(arr);
                }
                // The single root is wrapped in a list, so the response is a JSON array with one
                // element.
                parents.Add(adresses);
                return Ok(parents);
            }
        }

        /// <summary>
        /// Поиск родителя устройства
        /// </summary>
        /// <param name="adr"></param>
        /// <param name="children"></param>
        /// <returns></returns>
        private Dictionary<string, object> FindParent(Dictionary<string, object> adr, acc_PostAdress children)
        {
            // The unboxing cast needs "id" to hold an int, which holds for the values stored by
            // Group_Data. The search is depth-first and returns the first node whose id equals the
            // child's ParentID, or null.
            if ((int) adr["id"] == children.ParentID)
                return adr;
            if (adr.ContainsKey("child"))
            {
                foreach (Dictionary<string, object> item in (List<Dictionary<string, object>>) adr["child"])
                {
                    Dictionary<string, object> text = FindParent(item, children);
                    if (text != null)
                        return text;
                }
            }
            return null;
        }

        /*/api/ixlavia_device/setmode/{devaddr}	SendMode	Включить/выключить фонарь	MD002222, mode={0- выкл, 1- вкл, 2- авто}
        ответ : { ok:true }*/

        public static void SendMode(string devaddr, byte mode, bool isMultiple, bool once = false,
            bool nonvolatile = false, bool lightness = false)
        {
            // Builds a four-byte command ending with the mode byte and queues it without waiting
            // for delivery.
            List<byte> bytes = new List<byte>();
            // Multicast sends always use ixlavia_nema_v2; only a single device has its profile
            // looked up by address.
            LoraProfiles prof = LoraProfiles.ixlavia_nema_v2;
            if (!isMultiple)
                prof = DravonexPowerHttpServer.digest.GetLoraProfiles(devaddr);
            bytes.Add(0x07);
            // The second byte depends on the profile: 0x08 for ixlavia_nema, 0x0A otherwise. For
            // example, mode 1 on ixlavia_nema gives 07 08 05 01.
            bytes.Add((byte) (prof == LoraProfiles.ixlavia_nema ? 0x08 : 0x0A));
            bytes.Add(0x05);
            bytes.Add(mode);

            ProfileDevice profile = DravonexPowerHttpServer.profiles.First(p => p.profile == LoraProfiles.ixlavia_nema_v2);
            // The port is 2 for multicast and 3 for a single device. The bytes become an
            // upper-case hex string without dashes: BitConverter gives "07-08-05-01", and the
            // Replace call turns it into "07080501". For profiles other than ixlavia_nema, the
            // bytes first pass through Data_with_CryptoLora, keyed by the fixed string in
            // lightness mode and by devaddr otherwise.
            var data = new Dictionary<string, object>
            {
                {"port", isMultiple ? 2 : 3},
                {"time", "immediately"},
                {
                    "data",
                    BitConverter.ToString(prof == LoraProfiles.ixlavia_nema
                            ? bytes.ToArray()
                            : Utils.Data_with_CryptoLora(bytes.ToArray(),
                                lightness ? "010ED67F" : devaddr))
                        .Replace("-", "")
                }
            };
            // A multicast command is queued only if PrepareMulticast succeeds. Otherwise the
            // failure is logged when logging is on, and the method returns with nothing queued.
            if (isMultiple)
                if (!profile.PrepareMulticast(devaddr))
                {
                    if (DravonexPowerHttpServer.Logs)
                        DravonexPowerHttpServer.This.OnOnActivityChange(new ActivityEventArgs(DateTime.Now, "010ED67F", 0,
                            "",
                            "Не подготвил ноду ", 0, 0, true));
                    return;
                }
            // Normally the queue item is addressed to devaddr itself.
            if (!lightness)
                DravonexPowerHttpServer.CurrentQueue.Add(new QueueItem(devaddr, isMultiple ? 2 : 3,
                    LoraProfiles.ixlavia_nema_v2, JsonConvert.SerializeObject(data), 1, isMultiple, once));
            else
            {
                // In lightness mode the item is addressed to the fixed string and carries devaddr
                // as its Gateway instead.
                DravonexPowerHttpServer.CurrentQueue.Add(new QueueItem("010ED67F", isMultiple ? 2 : 3,
                    LoraProfiles.ixlavia_nema_v2, JsonConvert.SerializeObject(data), 1, isMultiple, once)
                {Gateway = devaddr});
            }
        }

        /*/api/ixlavia_device/multicast_status/{id} | Multicast_Status | Получить статус режима и диммирования
         input: NO;
         ответ:
{
	"auto_mode": true,
	"date_mode": "2017-05-30T19:06:21.459Z",
	"dimming": 90,
	"date_dimm": "2017-05-30T19:06:21.459Z"
}*/

        /// <summary>
        /// /api/ixlavia_device/multicast_status/{id} | Multicast_Status | Получить статус режима и диммирования
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        public object Multicast_Status(string id)
        {
            // Reports the last mode and dimming commands logged for a multicast address, but only
            // if they fall inside the current night window. Otherwise it reports the defaults:
            // auto on, dimming "100" and dates at DateTime.MinValue.
            if (!Session.Authority && Session.AccessExpired)
            {
                return Request.CreateResponse(HttpStatusCode.Unauthorized,
                    ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            }
            else if (!Session.Authority)
            {
                return Request.CreateResponse(HttpStatusCode.Unauthorized,
                    ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            }
            else if (string.IsNullOrEmpty(id))
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest,
                    ErrorsModel.NewError(id, "Не задан devaddr", "", HttpStatusCode.BadRequest));
            }

            // An address that the digest does not know as a multicast gives 400 before the
            // database is opened.
            Multicast multicst = DravonexPowerHttpServer.digest.GetMulticasts(id).FirstOrDefault();
            if (multicst == null)
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest,
                    ErrorsModel.NewError(id, "devaddr не Multicast", "", HttpStatusCode.BadRequest));
            }

            bool isAuto = true;
            string strDiming = "100";
            DateTime dateMode = DateTime.MinValue, dateDiming = DateTime.MinValue;
            using (dbPowerExtDataContext db = dbPowerExtDataContext.PowerExt(Session.SessParam.Stg))
            {
                if (!db.IsConnected)
                {
                    return Request.CreateResponse(HttpStatusCode.Forbidden,
                        ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД",
                            HttpStatusCode.Forbidden));
                }
                // Finds the last log entry for this address, compared case-insensitively, with
                // command 5 or 7.
                api_logging q = db.qit_api_logging.LastOrDefault(l =>
                    l.devaddr.ToUpper() == id.ToUpper() && (l.command == 5 || l.command == 7));
                if (q != null)
                {
                    // The window runs from TimeQueueFrom to TimeQueueTo across midnight. Take From
                    // 18:00, To 06:00 and the time now 03:00: an entry sent yesterday at 20:00 or
                    // today at 02:00 counts, but one sent yesterday at 10:00 does not.
                    if (DateTime.Now.TimeOfDay <= DravonexPowerHttpServer.TimeQueueTo.TimeOfDay)
                    {
                        if (((q.date_send.Date == DateTime.Today.AddDays(-1) &&
                             q.date_send.TimeOfDay >= DravonexPowerHttpServer.TimeQueueFrom.TimeOfDay) ||
                            (q.date_send.TimeOfDay <= DravonexPowerHttpServer.TimeQueueTo.TimeOfDay &&
                             q.date_send.Date == DateTime.Today)))
                        {
                            // Command 7 always reports auto as false. Otherwise auto is true only
                            // if the entry's data text contains the auto marker.
                            isAuto = q.command != 7 && q.data.Contains("авто");
                            dateMode = q.date_send;
                        }
                    }
                    else if (DateTime.Now.TimeOfDay >= DravonexPowerHttpServer.TimeQueueFrom.TimeOfDay)
                    {
                        // After From on the same evening, only entries sent today at or after From
                        // count.
                        if ((q.date_send.TimeOfDay >= DravonexPowerHttpServer.TimeQueueFrom.TimeOfDay &&
                             q.date_send.Date == DateTime.Today))
                        {
                            isAuto = q.command != 7 && q.data.Contains("авто");
                            dateMode = q.date_send;
                        }
                    }
                    else
                    {
                        // Between To and From, outside the window, dimming is reported as "0" even
                        // when an entry exists. The else-if below does the same when there is no
                        // entry.
                        strDiming = "0"; 
                    }
                }
                else if (DateTime.Now.TimeOfDay > DravonexPowerHttpServer.TimeQueueTo.TimeOfDay ||
                         DateTime.Now.TimeOfDay < DravonexPowerHttpServer.TimeQueueFrom.TimeOfDay)
                    strDiming = "0";

                // The second lookup uses commands 3 or 7 and applies the same window, this time to
                // the dimming value.
                q = db.qit_api_logging.LastOrDefault(l =>
                    l.devaddr.ToUpper() == id.ToUpper() && (l.command == 3 || l.command == 7));
                if (q != null)
                {
                    if (DateTime.Now.TimeOfDay <= DravonexPowerHttpServer.TimeQueueTo.TimeOfDay)
                    {
                        if (((q.date_send.Date == DateTime.Today.AddDays(-1) &&
                             q.date_send.TimeOfDay >= DravonexPowerHttpServer.TimeQueueFrom.TimeOfDay) ||
                            (q.date_send.TimeOfDay <= DravonexPowerHttpServer.TimeQueueTo.TimeOfDay &&
                             q.date_send.Date == DateTime.Today)))
                        {
                            // Dimming is the text after the first '='; for example, "dim=75" gives
                            // "75". Text with no '=' keeps the value already set. A valid entry
                            // can replace a "0" set by the mode block above.
                            string[] param = q.data.Split('=');
                            if (param.Length > 1)
                                strDiming = param[1];
                            dateDiming = q.date_send;
                        }
                    }
                    else if (DateTime.Now.TimeOfDay >= DravonexPowerHttpServer.TimeQueueFrom.TimeOfDay)
                    {
                        if ((q.date_send.TimeOfDay >= DravonexPowerHttpServer.TimeQueueFrom.TimeOfDay &&
                             q.date_send.Date == DateTime.Today))
                        {
                            string[] param = q.data.Split('=');
                            if (param.Length > 1)
                                strDiming = param[1];
                            dateDiming = q.date_send;
                        }
                    }
                    else
                    {
                        strDiming = "0"; 
                    }
                }
                else if (DateTime.Now.TimeOfDay > DravonexPowerHttpServer.TimeQueueTo.TimeOfDay ||
                         DateTime.Now.TimeOfDay < DravonexPowerHttpServer.TimeQueueFrom.TimeOfDay)
                    strDiming = "0";
            }

            // Dimming is returned as a string; a date stays at DateTime.MinValue when no entry
            // inside the window was found.
            return Ok(new JObject(
                new Newtonsoft.Json.Linq.JProperty("auto_mode", new Newtonsoft.Json.Linq.JValue(isAuto)),
                new Newtonsoft.Json.Linq.JProperty("date_mode", new Newtonsoft.Json.Linq.JValue(dateMode)),
                new Newtonsoft.Json.Linq.JProperty("dimming", new Newtonsoft.Json.Linq.JValue(strDiming)),
                new Newtonsoft.Json.Linq.JProperty("date_dimm", new Newtonsoft.Json.Linq.JValue(dateDiming))));
        }

        /*/api/ixlavia_device/sheduler/{date_mode} | Sheduler | Получить переключения режимов 
        input: date_mode = YYYY-MM-DD
        ответ: {“time_on”: “18:00”, “time_off”: “23:00”}*/

        /// <summary>
        /// /api/ixlavia_device/sheduler/{date_mode} | Sheduler | Получить переключения режимов 
        /// </summary>
        /// <param name="id">YYYY-MM-DD</param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/ixlavia_device/sheduler/{id}")]
        public object Sheduler(string id)
        {
            // Reads the on and off times for a date from the schedule file. The file is read again
            // on every request.
            if (!Session.Authority && Session.AccessExpired)
            {
                return Request.CreateResponse(HttpStatusCode.Unauthorized,
                    ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            }
            else if (!Session.Authority)
            {
                return Request.CreateResponse(HttpStatusCode.Unauthorized,
                    ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            }
            Dictionary<string, object> dict = new Dictionary<string, object>();
            string fileName = Path.Combine(Application.StartupPath, shedFileName);
            // The file check comes before the date check, so a missing file gives 500 even for a
            // malformed date.
            if (File.Exists(fileName))
            {
                DateTime date;
                // The date is parsed with the current culture; a value that fails to parse gives
                // 400.
                if (!DateTime.TryParse(id, out date))
                    return Request.CreateResponse(HttpStatusCode.BadRequest,
                        ErrorsModel.NewError("Ошибка", "Неверная дата в запросе", "", HttpStatusCode.BadRequest));
                schedule_ixlavia schedule = new schedule_ixlavia(File.ReadAllLines(fileName));
                // Off and On may return null. That becomes an empty string in the response instead
                // of a missing key.
                TimeSpan? off = schedule.Off(date);
                TimeSpan? on = schedule.On(date);
                dict["time_on"] = (object) on ?? "";
                dict["time_off"] = (object) off ?? "";
            }
            else
                return Request.CreateResponse(HttpStatusCode.InternalServerError,
                    ErrorsModel.NewError("Ошибка", $"Файл {shedFileName} не найден", "", HttpStatusCode.BadRequest));
            // The dictionary is returned directly, and Web API serializes it with status 200.
            return dict;
        }

        /// <summary>
        /// Подготовить файл для отправки.
        /// </summary>
        /// <param name="file">Файл, который нужно преобразоывать</param>
        /// <param name="prof">Профиль</param>
        /// <param name="repAll">повтор всего пакета</param>
        /// <param name="repEach">повтор каждго пакета</param>
        /// <param name="Seq">номер последовательности</param>
        /// <returns></returns>
        private List<byte[]> PrepareFile(byte[] file, ProfileDevice prof, ushort repAll, ushort repEach, out byte Seq)
        {
            // Splits the file into 44-byte blocks. Each packet is the profile's HWSW bytes, then a
            // 4-byte header, then up to 44 data bytes; the last packet is shorter when the length
            // is not a multiple of 44.
            int block_size = 0x2C; // 44 байта в блоке
            List<byte[]> reply = new List<byte[]>();
            // The block count is rounded up and shifted into bits 12–23. For example, 100 bytes
            // give 3 blocks, which becomes 0x3000. The field holds up to 4095 blocks, about 180
            // KB.
            uint blockCount = (uint) (file.Length/block_size + (file.Length%block_size > 0 ? 1 : 0)) << 12;
            // Seeding with the current millisecond gives only 1000 possible seeds. Seq falls in
            // 0..254 and fills bits 24–31 of every header.
            Random rand = new Random(DateTime.Now.Millisecond);
            Seq = (byte) rand.Next(0xff);
            uint sequence = ((uint) Seq) << 24;
            ushort index = 0;
            for (int i = 0; i < file.Length;)
            {
                List<byte> nbyte = new List<byte>();
                nbyte.AddRange(prof.HWSW);
                uint bIndex = 0;
                // The block index takes the low 12 bits and wraps after 4095. For example, with
                // Seq 0x5A, block 1 of 3 has the header 0x5A003001.
                bIndex |= (uint) (index & 0x0FFF);
                bIndex |= blockCount;
                bIndex |= sequence;
                index++;
                // BitConverter writes the header in machine byte order, which on little-endian
                // hosts is 01 30 00 5A for the value above.
                nbyte.AddRange(BitConverter.GetBytes(bIndex));
                // Takes the bytes from i up to i+44, so the final block simply contains whatever
                // remains of the file.
                List<byte> nfillbyte = file.Where((b, ind) => ind >= i && ind < i + block_size).ToList();
                nbyte.AddRange(nfillbyte);
                i += block_size;
                // Each packet is repeated repEach times in a row; repEach 0 drops every packet.
                for (int j = 0; j < repEach; j++)
                {
                    reply.Add(nbyte.ToArray());
                }
            }
            List<byte[]> reply1 = new List<byte[]>();
            // The whole sequence is repeated repAll times. For example, 3 blocks with repEach 2
            // and repAll 2 give AABBCC AABBCC, 12 packets. repAll 0 or an empty file gives an
            // empty list, but Seq is still set.
            for (int j = 0; j < repAll; j++)
            {
                reply1.AddRange(reply.ToArray());
            }
            return reply1;
        }

        #region Вспомогательные функции

        /// <summary>
        /// Static, so every controller instance, one per request, shares this single lock object.
        /// </summary>
        private static object lockStorage = new object();

        #endregion
    }
}
