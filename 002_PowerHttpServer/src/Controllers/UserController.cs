/*
 * Serves per-session requests for the current user's account and for the devices, supplies and
 * customers reachable through that user's accounting points, each opening a storage context from
 * the session parameters for the length of the request. Device operations take a separate path:
 * the POST action reserves the device id in the shared ActiveDevList and hands the request body to
 * a BackgroundWorker, then answers at once. The worker runs the action on a device object created
 * from the device's CLSID and streams progress into a LogData held in the shared ActionsLogs
 * dictionary. OperationLog reads that entry back using the same key formula, device id plus
 * operation type shifted left by 24 bits, so both places must compute the key identically.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.ComponentModel;
using System.Security.Claims;
using System.Diagnostics;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.SelfHostWebApiOwin;

using PowerExt;
using PowerCommon;

using PowerHttpServer;
using PowerHttpServer.Models;

namespace PowerHttpServer.Controllers
{
    /// <summary>
    /// The session filter runs before every action and fills Session; each action still checks
    /// Authority itself and answers 401 when it is false.
    /// </summary>
    [SessionFilter]
    public class UserController : System.Web.Http.ApiController, ISession
	{

        /// <summary>
        /// Runs on a BackgroundWorker thread, not the request thread, so nothing it does or throws
        /// reaches the HTTP response; the caller sees only the log entry and the release of the
        /// device id.
        /// </summary>
        private void backWork_ExecOperation(object sender, DoWorkEventArgs e)
        {
            // The argument is an anonymous object built in ExecOperations; dynamic reads its
            // DevID, Params and Stg members by name, so renaming them there breaks these casts at
            // run time.
            int DevID = (int)((dynamic)e.Argument).DevID;
            string data = (string)((dynamic)e.Argument).Params;
            
            OperationModel obj;
            // The device is released on every way out, so a failed run does not keep it locked.
            try
            {
            // An unparsable body ends the run quietly; the outer finally still releases the device
            // id.
            try
            {
                obj = JsonConvert.DeserializeObject<OperationModel>(data);
            }
            catch (Exception ex)
            {
                return;
            }

			// The worker opens its own storage context from the session's storage object it was
			// given, because the request's context is gone by the time the worker runs.
			using (var stg = dbPowerExtDataContext.PowerExt((StorageNetExt)((dynamic)e.Argument).Stg))
            {
                IDevice pDev = (IDevice)stg.Storage.Devices.ByID(DevID);
                if (pDev == null)
                    return;
                // The device record stores the CLSID of the class that drives it; the type is
                // resolved from that registration and instantiated. Each missing step (no device,
                // no registered type, object not an IDeviceObject) returns without creating a log
                // entry.
                Type type = System.Type.GetTypeFromCLSID(new Guid(pDev.CLSID));
                if (type == null)
                    return;
                IDeviceObject obj2 = (System.Activator.CreateInstance(type)) as IDeviceObject;
                if (obj2 == null)
                    return;

                // Same key as OperationLog builds from its two route values. Example: DevID 5 with
                // OpType 2 gives 5 + 33554432 = 33554437. Device ids must stay below 2^24 or keys
                // for different operation types collide, and OpType 128 or more shifts into the
                // sign bit.
                var LogKey = DevID + (obj.OpType << 24);
                // The shared dictionary is created on first use.
                if (DravonexPowerHttpServer.ActionsLogs == null)
                    DravonexPowerHttpServer.ActionsLogs = new ConcurrentDictionary<long, LogData>();
                var logItem = new LogData();
                // GetOrAdd keeps a single LogData per key. When one already exists from an earlier
                // run, Reuse is called on it and that instance is kept, so OperationLog callers
                // keep reading the same object.
                LogData log = DravonexPowerHttpServer.ActionsLogs.GetOrAdd(LogKey, logItem);
                if (log != logItem)
                {
                    log.Reuse();
                    logItem = log;
                }
                // Init comes before the listener is attached and before ExecuteAction, so the
                // device object is set up before any progress callback can arrive.
                obj2.Init(pDev);
                TListener listener = new TListener(obj2) { log = logItem };
                PowerCommon.TDeviceActionResult result;
                // The finally runs Finish and detaches the listener even when ExecuteAction
                // throws, so the device object stops calling into the log once the run ends.
                try
                {
                    // The C# literal "\\r\\n" is the four characters backslash, r, backslash, n;
                    // escaped line breaks in the options text become real CR LF before the device
                    // parses them.
                    result = obj2.ExecuteAction(obj.OpType, obj.Options.Replace("\\r\\n", "\r\n"));
                }
                finally
                {
                    logItem.Finish(LogKey);
                    listener.Clear();
                }
                int removed;
                bool removeok = DravonexPowerHttpServer.ActiveDevList.TryRemove(DevID, out removed);
            }
            }
            finally
            {
                int removed;
                DravonexPowerHttpServer.ActiveDevList.TryRemove(DevID, out removed);
            }
        }

        /// <summary> Запустить операцию устройства</summary>
        [System.Web.Http.HttpPost]
        [System.Web.Http.ActionName("Operations")]
        public object ExecOperations(int id = -1)
        {
            // The expired-token check must come first: an expired session also has Authority false
            // and would otherwise get the generic invalid-token message.
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(System.Net.HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            else if (!Session.Authority)
                return Request.CreateResponse(System.Net.HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            else if (Session.SessParam==null)
                return Request.CreateResponse(HttpStatusCode.InternalServerError, ErrorsModel.NewError("server", "Ошибка соединения", "Ошибка подключения к серверу Энергоресурсов", HttpStatusCode.InternalServerError));
            else
            {
                if (DravonexPowerHttpServer.ActiveDevList == null)
                    DravonexPowerHttpServer.ActiveDevList = new ConcurrentDictionary<int, int>();
                // TryAdd is the per-device lock: a second request for the same id while a run is
                // active gets 500 until the worker's finally removes it. When no id is given, the
                // default -1 is the key that gets reserved.
                if (!DravonexPowerHttpServer.ActiveDevList.TryAdd(id, id))
                {
                    Debug.WriteLine("not TryAdd ");
                    return Request.CreateResponse(HttpStatusCode.InternalServerError, ErrorsModel.NewError("server", "Ошибка выполнения", "Для этого устройства уже запущена операция", HttpStatusCode.InternalServerError));
                }

                var backWork = new BackgroundWorker();
                backWork.DoWork += new DoWorkEventHandler(backWork_ExecOperation); 
                // The body is read synchronously here, before Ok is returned, so the worker gets a
                // plain string and holds no reference to the request.
                backWork.RunWorkerAsync(new { DevID=id, Params=Request.Content.ReadAsStringAsync().Result, Stg=Session.SessParam.Stg});
                // 200 means only that the run was queued; progress and completion are read through
                // OperationLog.
                return Ok();
			}
        }

        /// <summary>
        /// Bridges the device object's detail callbacks into a LogData. It registers itself with
        /// the device in its constructor, and Clear must be called to unregister it when the run is
        /// over.
        /// </summary>
        internal class TListener : IActionDetailsListener
        {
            IDeviceObject fdevobj;
            internal LogData log;
            public TListener(IDeviceObject devobj)
            {
                fdevobj = devobj;
                ((IActionDetails)devobj).SetListener(this);
            }
            public void Operation(TDetailedOperationMode AMode, string AStr, int ARepeatNum)
            {
                // Progress is read from the device at the moment of each callback and stored with
                // the message.
                var progress = fdevobj.ActionProgress;
                // Locks on the log object, the same lock OperationLog takes while serializing, so
                // a reader never sees an entry half added. After Clear the log is null and lock
                // would throw, so callbacks must not arrive after Clear.
                lock (log)
                {
                    log.AddLog (AStr, progress);
                }
                Debug.WriteLine(AStr + " " + ((int)AMode).ToString() + " " + ARepeatNum.ToString() + " % "+progress.ToString());
            }

            /// <summary>
            /// Unregisters from the device first and then drops both references, so neither the
            /// device object nor the log keeps the other alive through this listener.
            /// </summary>
            internal void Clear()
            {
                ((IActionDetails)fdevobj).SetListener(null);
                fdevobj = null;
                log = null;
            }

            /// <summary>
            /// Only writes a debug line, to show when listeners are collected.
            /// </summary>
            ~TListener() {
                Debug.WriteLine("~TListener");
            }
        }

        /// <summary> Лог устройства </summary>
        [System.Web.Http.HttpGet]
        [System.Web.Http.ActionName("OperationLog")]
        public object OperationLog(int id, int id2)
        {
            LogData log;
            // id is the device and id2 the operation type, combined as in backWork_ExecOperation.
            // Example: /OperationLog/5/2 looks up key 33554437.
            var key = id+(id2<<24);
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(System.Net.HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            else if (!Session.Authority)
                return Request.CreateResponse(System.Net.HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));
            else if ((DravonexPowerHttpServer.ActionsLogs == null) || !DravonexPowerHttpServer.ActionsLogs.TryGetValue(key, out log))
                return Request.CreateResponse(HttpStatusCode.InternalServerError, ErrorsModel.NewError("server", "Ошибка лога", "Нет лога для этого устройства", HttpStatusCode.InternalServerError));
            else
            {
                // Serializing under the log's lock gives a consistent snapshot while the worker
                // may still be appending.
                lock (log)
                {
                    // A lock does not block a return; the lock is released as the method leaves
                    // the block.
                    return Ok(JObject.FromObject(log));
                }
            }
        }

        /// <summary>
        /// Set by the constructor, with the SessionFilter's results read from it by every action.
        /// </summary>
        public SessionClass Session { get; set; }

        /// <summary>
        /// The session arrives through dependency injection and is cast to SessionClass, so any
        /// other ISessionClass implementation fails here with InvalidCastException.
        /// </summary>
        public UserController(ISessionClass session)
		{
			Session = (SessionClass)session;
		}

        /// <summary> список методов </summary>
        /// <remarks>возвращает список методов API, на которые текущий сеанс подключен</remarks>
        [System.Web.Http.HttpOptions]
        [System.Web.Http.Description.ResponseType(typeof(void))]
        public object get()
        {
            // Answers a CORS preflight for the resource with the allowed methods and headers and
            // an empty 200 body.
            var response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }
		/// <summary> список методов </summary>
		/// <remarks>возвращает список методов API, на которые текущий сеанс подключен</remarks>
		[System.Web.Http.HttpOptions]
        [System.Web.Http.Description.ResponseType(typeof(void))]
        public object devices()
        {
            // Same preflight answer as get, for the devices resource.
            var response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }
		/// <summary> список методов </summary>
		/// <remarks>возвращает список методов API, на которые текущий сеанс подключен</remarks>
		[System.Web.Http.HttpOptions]
        [System.Web.Http.Description.ResponseType(typeof(void))]
        public object addresses()
        {
            // Same preflight answer as get, for the addresses resource.
            var response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }
        /// <summary> список методов </summary>
        /// <remarks>возвращает список методов API, на которые текущий сеанс подключен</remarks>
        [System.Web.Http.HttpOptions]
        [System.Web.Http.Description.ResponseType(typeof(void))]
        public object supplies()
        {
            // Same preflight answer as get, for the supplies resource.
            var response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }
        /// <summary> список методов </summary>
        /// <remarks>возвращает список методов API, на которые текущий сеанс подключен</remarks>
        [System.Web.Http.HttpOptions]
        [System.Web.Http.Description.ResponseType(typeof(void))]
        public object customers()
        {
            // Same preflight answer as get, for the customers resource.
            var response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

		/// <summary> Текущий пользователь </summary>
		[System.Web.Http.HttpGet]
		public object Get()
		{
			if (!Session.Authority && Session.AccessExpired)
				return Request.CreateResponse(System.Net.HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
			else if (!Session.Authority)
				return Request.CreateResponse(System.Net.HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));
			
			using (var stg = dbPowerExtDataContext.PowerExt(Session.SessParam.Stg))
			{
				// A context that failed to connect gives 403 rather than 500.
				if (!stg.IsConnected)
					return Request.CreateResponse(HttpStatusCode.Forbidden, ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД", HttpStatusCode.Forbidden));

				// The account row is looked up by the id stored in the session and wrapped in a
				// UserModel for the response.
				user_accounts obj = stg.GetObjectByKey<user_accounts>(Session.SessParam.User.id);

				var user = new UserModel(obj);
				return user;
			}
		}

		/// <summary> Список устройств </summary>
		[System.Web.Http.HttpGet]
		public object Devices(int id = -1)
		{
			if (!Session.Authority && Session.AccessExpired)
				return Request.CreateResponse(System.Net.HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
			else if (!Session.Authority)
				return Request.CreateResponse(System.Net.HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));
			else if (Session.SessParam == null)
				return Request.CreateResponse(HttpStatusCode.InternalServerError, ErrorsModel.NewError("server", "Ошибка соединения", "Ошибка подключения к серверу Энергоресурсов", HttpStatusCode.InternalServerError));
			else
			{
                // Query keys are lower-cased, so matching ignores case; when a key repeats, the
                // last value wins.
                var queryParams = Request.GetQueryNameValuePairs();

                string filter = null, orderby = null, top = null, skip = null;
                int cust_id = -1, address_id = -1;
                foreach (var keyValuePair in queryParams)
                {
                    switch (keyValuePair.Key.ToLower())
                    {
                        case "filter":
                            filter = keyValuePair.Value;
                            break;
                        case "orderby":
                            orderby = keyValuePair.Value;
                            break;
                        case "top":
                            top = keyValuePair.Value;
                            break;
                        case "skip":
                            skip = keyValuePair.Value;
                            break;
                        case "address_id":    
                            // int.TryParse sets the target to 0 on failure, so a value such as
                            // "abc" becomes 0 and passes the >= 0 tests below as address 0.
                            int.TryParse(keyValuePair.Value, out address_id);
                            break;
                        case "customer_id":
                            int.TryParse(keyValuePair.Value, out cust_id);
                            break;
                    }
                }

                using (var stg = dbPowerExtDataContext.PowerExt(Session.SessParam.Stg))
				{
					if (!stg.IsConnected)
						return Request.CreateResponse(HttpStatusCode.Forbidden, ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД", HttpStatusCode.Forbidden));

					user_accounts u = stg.GetObjectByKey<user_accounts>(Session.SessParam.User.id);
					UserModel user = new UserModel(u);

					List<DeviceModel> re = new List<DeviceModel>();

					// The role picks both the source of devices and how the filters combine.
					switch (Session.SessParam.User.User_Type)
					{
						case UserRole.devtest:
						case UserRole.mo:
							// For devtest and mo the filters exclude one another: id wins over
							// customer_id, which wins over address_id. A device reached through
							// several points is added once for each point.
							if (id >= 0)
							{
                                foreach (acc_Point point in user.Points)
                                {
                                    foreach (acc_AP_Resurs ap in point.acc_AP_Resurss)
                                    {
                                        foreach (acc_Devices dev_acc in ap.acc_Devicess)
                                        {
                                            if (id != dev_acc.real_device.Id_RealDevice)
                                                continue;
                                            re.Add(new DeviceModel(dev_acc.real_device, point));
                                        }
                                    }
                                }
                                return re.AsQueryable<DeviceModel>();
                            }
                            else if (cust_id >= 0)
                            {
                                foreach (acc_Point point in user.Points)
                                {
                                    foreach (acc_AP_Resurs ap in point.acc_AP_Resurss)
                                    {
                                        foreach (acc_Devices dev_acc in ap.acc_Devicess)
                                        {
                                            re.Add(new DeviceModel(dev_acc.real_device, point));
                                        }
                                    }
                                }
                                // All of the user's devices are built first and then narrowed by
                                // the customer id carried on each DeviceModel.
                                re = re.Where(d => d.customer_id == cust_id).ToList();
                                return re.AsQueryable<DeviceModel>();
                            }
                            else
                            {
                                // With no id or customer filter, the answer is an address tree
                                // filled with its devices instead of a flat list: the subtree
                                // under address_id, or 404 if the user has no such node.
                                if (address_id >= 0)
                                {
                                    var addr_pnt = user.Addresses_Points.GetTreeById(address_id);
                                    if (addr_pnt == null)
                                        return NotFound();

                                    var tree = new DevicesObjectTree(addr_pnt);
                                    tree.FillDevices();
                                    return tree;
                                }
                                else
                                { 
                                    // The whole address tree of the user, wrapped in Ok, unlike
                                    // the subtree case, which is returned bare.
                                    var addr_pnt = new DevicesObjectTree(user.Addresses_Points);
                                    addr_pnt.FillDevices();
                                    return Ok(addr_pnt);
                                }
                            }
						// Admins see the devices of their own customer's points rather than
						// user.Points, and here id, customer_id and address_id are all applied one
						// after another. Example: id=7&customer_id=3 keeps only device 7 when it
						// belongs to customer 3.
						case UserRole.admin:
                            foreach (acc_Point point in u.customer.acc_Points)
                            {
                                foreach (acc_AP_Resurs ap in point.acc_AP_Resurss)
                                {
                                    foreach (acc_Devices dev_acc in ap.acc_Devicess)
                                        re.Add(new DeviceModel(dev_acc.real_device, point));
                                }
                            }
                            if (id >= 0)
                                re = re.Where(d => d.id == id).ToList();
                            if (cust_id >= 0)
                                re = re.Where(d => d.customer_id == cust_id).ToList();
                            if (address_id >= 0)
                                re = re.Where(d => d.address_id == address_id).ToList();
                            return re.AsQueryable<DeviceModel>();
						// Any other role gets 200 with no body.
						default:
							return Ok();
					}
				}
			}
		}
		/// <summary> Коммунальные услуги </summary>
		[System.Web.Http.HttpGet]
		public object Supplies(int id = -1)
		{
            //url: /api/User/supplies?customer_id
            
			if (!Session.Authority && Session.AccessExpired)
				return Request.CreateResponse(System.Net.HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
			else if (!Session.Authority)
				return Request.CreateResponse(System.Net.HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));

            // Parsed as in Devices, including the 0 that a failed TryParse leaves behind.
            var queryParams = Request.GetQueryNameValuePairs();
            

            string filter = null, orderby = null, top = null, skip = null;

            int cust_id = -1, address_id = -1;
            foreach (var keyValuePair in queryParams)
            {
                switch (keyValuePair.Key.ToLower())
                {
                    case "filter":
                        filter = keyValuePair.Value;
                        break;
                    case "orderby":
                        orderby = keyValuePair.Value;
                        break;
                    case "top":
                        top = keyValuePair.Value;
                        break;
                    case "skip":
                        skip = keyValuePair.Value;
                        break;
                    case "address_id":
                        int.TryParse(keyValuePair.Value, out address_id);
                        break;
                    case "customer_id":
                        int.TryParse(keyValuePair.Value, out cust_id);
                        break;
                }
            }

            using (var stg = dbPowerExtDataContext.PowerExt(Session.SessParam.Stg))
			{
				if (!stg.IsConnected)
					return Request.CreateResponse(HttpStatusCode.Forbidden, ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД", HttpStatusCode.Forbidden));

				user_accounts account = stg.GetObjectByKey<user_accounts>(Session.SessParam.User.id);
				UserModel user = new UserModel(account);

				List<acc_AP_Resurs> ap_res_all=null;
				List<UtilityModel> re;

				// All three handled roles take the same path through user.Points.
				switch (Session.SessParam.User.User_Type)
				{
					case UserRole.devtest:
					case UserRole.mo:
					case UserRole.admin:
						ap_res_all = new List<acc_AP_Resurs>();
						foreach (acc_Point point in user.Points)
						{
							foreach (acc_AP_Resurs ap in point.acc_AP_Resurss)
								ap_res_all.Add(ap);
						}

						// Distinct relies on the type's own equality, so a resource reached
						// through several points is wrapped once only when the instances compare
						// equal.
						ap_res_all = ap_res_all.Distinct().ToList();

						// Each resource is wrapped with the open context, so UtilityModel can load
						// its data while stg is still undisposed.
						re = ap_res_all.Select(u => new UtilityModel(u, stg)).ToList();

                        if (id >= 0)
                            re = re.Where(d => d.SupplyId == id).ToList();

                        if (cust_id >= 0)
                            re = re.Where(d => d.customer_id == cust_id).ToList();

                        // Keeps supplies at the address itself or at any of its child addresses.
                        // Example: address 10 with children 11 and 12 keeps supplies at 10, 11 and
                        // 12. An unknown address leaves only exact matches on its id.
                        if (address_id>=0)
                        {
                            var addr = stg.GetObjectByKey<acc_PostAdress>(address_id);

                            List<int> adrss = new List<int>();
                            if (addr != null)
                                adrss = addr.GetChildAddresses().Select(a => a.Id_PostAdress).Distinct().ToList();

                            re = re.Where(d => d.address_id == address_id || adrss.Contains(d.address_id)).ToList();
                        }

                        // This instance is used only as the equality comparer, so the grouping
                        // depends on how SupplyType compares two entries.
                        SupplyType stEqCmpr = new SupplyType(0, "");
                        // One SupplyType per distinct type id and name, and each is then filled
                        // with the matching supplies. Example: supplies of types 1, 1 and 2 yield
                        // two groups, the first holding two supplies.
                        var supply_types = re.Select(u => new SupplyType(u.SupplyTypeId, u.SupplyName)).Distinct(stEqCmpr).ToArray();

                        foreach (var list in supply_types)
                        {
                            list.supplies.AddRange(re.Where(u => u.SupplyTypeId == list.supply_type));
                        }

                        return supply_types;
					// Roles other than the three above get 400.
					default:
						return Request.CreateResponse(HttpStatusCode.BadRequest, ErrorsModel.NewError("Не поддерживается", "Не поддерживается для администратора", "", HttpStatusCode.BadRequest));
				}

			}
		}
		/// <summary> Потребители </summary>
		[System.Web.Http.HttpGet]
		public object Customers(int id = -1)
		{
			//url: /api/User/customers?address_id
			if (!Session.Authority && Session.AccessExpired)
				return Request.CreateResponse(System.Net.HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
			else if (!Session.Authority)
				return Request.CreateResponse(System.Net.HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));

			List<customers> crers = new List<customers>();

			using (var stg = dbPowerExtDataContext.PowerExt(Session.SessParam.Stg))
			{
				if (!stg.IsConnected)
					return Request.CreateResponse(HttpStatusCode.Forbidden, ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД", HttpStatusCode.Forbidden));

				List<int> ids = new List<int>();

				// An account_type of 0 sees only its own customer; address filters are read only
				// in the else branch, so ids stays empty and the last return applies.
				if (Session.SessParam.User.account_type == 0)
					crers.Add(stg.GetObjectByKey<customers>(Session.SessParam.User.customer.CustomerID)); // все абоненты, кроме админа
				else
				{
					user_accounts account = stg.GetObjectByKey<user_accounts>(Session.SessParam.User.id);
					UserModel user = new UserModel(account);


					// Unlike Devices, the key must be exactly "address_id" and values that do not
					// parse are skipped rather than turned into 0. Every address_id in the query
					// counts, together with its child addresses.
					var queryParams1 = Request.GetQueryNameValuePairs().Where(q => q.Key == "address_id");
					foreach (var keyValuePair in queryParams1)
					{
						int i_sup;
						if (!int.TryParse(keyValuePair.Value, out i_sup))
							continue;

						List<acc_PostAdress> list = new List<acc_PostAdress>();
						list.Add(stg.GetObjectByKey<acc_PostAdress>(i_sup));
						if (list[0] == null)
						{
							ids.Add(i_sup); // нет такого адреса - по нему ничего не найдется
							continue;
						}
						list.AddRange(list[0].GetChildAddresses());
						ids.AddRange(list.Select(a => a.Id_PostAdress));
					}
					ids = ids.Distinct().ToList();

					// Customers come from the user's points, each customer once, optionally
					// narrowed to the route id.
					crers = user.Points.Select(p => p.Id_cusromer).Distinct().ToList();
					if (id >= 0)
						crers = crers.Where(u => u.CustomerID == id).ToList();
				}

				// With an address filter, each customer keeps only supplies at the collected
				// addresses, and customers left without any are dropped; when none remain the
				// answer is 200 with no body.
				if (ids.Count > 0)
				{
					var cmrs = crers.Select(u => new CustomerModel(u)).ToList();

					foreach (var cmr in cmrs)
					{
						if (cmr.supplies == null)
							continue;
						cmr.supplies = cmr.supplies.Where(s => s!=null && ids.Contains(s.address_id)).ToList();
					}
					cmrs = cmrs.Where(u => u.supplies != null && u.supplies.Any()).ToList();
					if (cmrs.Any())
						return cmrs.ToArray();
					else
						return Ok();
				}
				else
					return crers.Select(u => new CustomerModel(u)).Where(u => u.supplies != null && u.supplies.Any()).ToList();
			}
		}
		/// <summary> Адреса </summary>
		[System.Web.Http.HttpGet]
        public object Addresses(int id = -1)
		{
			//url: /api/User/addresses?customer_id
			if (!Session.Authority && Session.AccessExpired)
				return Request.CreateResponse(System.Net.HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
			else if (!Session.Authority)
				return Request.CreateResponse(System.Net.HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));
			else if (Session.SessParam.Stg == null)
                return Request.CreateResponse(HttpStatusCode.InternalServerError, ErrorsModel.NewError("server", "Ошибка соединения", "Ошибка подключения к серверу Энергоресурсов", HttpStatusCode.InternalServerError));
			else
			{
				// Builds the same customer list as the non-zero account_type path of Customers:
				// customers of the user's points, supplies narrowed by address_id and its child
				// addresses, and customers without supplies dropped. Unlike Customers, it does not
				// branch on account_type, and an empty filtered result is returned as an empty
				// list rather than Ok.
				using (var stg = dbPowerExtDataContext.PowerExt(Session.SessParam.Stg))
				{
					if (!stg.IsConnected)
						return Request.CreateResponse(HttpStatusCode.Forbidden, ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД", HttpStatusCode.Forbidden));

					List<customers> crers = new List<customers>();

					List<int> ids = new List<int>();
					
					user_accounts account = stg.GetObjectByKey<user_accounts>(Session.SessParam.User.id);
					UserModel user = new UserModel(account);

					// Values that do not parse are skipped, and each found address adds itself and
					// all of its child addresses to ids.
					var queryParams1 = Request.GetQueryNameValuePairs().Where(q => q.Key == "address_id");
					foreach (var keyValuePair in queryParams1)
					{
						int i_sup;
						if (!int.TryParse(keyValuePair.Value, out i_sup))
							continue;

						List<acc_PostAdress> list = new List<acc_PostAdress>();
						list.Add(stg.GetObjectByKey<acc_PostAdress>(i_sup));
						if (list[0] == null)
						{
							ids.Add(i_sup); // нет такого адреса - по нему ничего не найдется
							continue;
						}
						list.AddRange(list[0].GetChildAddresses());
						ids.AddRange(list.Select(a => a.Id_PostAdress));
					}
                    ids = ids.Distinct().ToList();

					crers = user.Points.Select(p => p.Id_cusromer).Distinct().ToList();
                    if (id >= 0)
                        crers = crers.Where(u => u.CustomerID == id).ToList();

					if (ids.Count > 0)
					{
						var cmrs = crers.Select(u => new CustomerModel(u)).ToList();

						foreach (var cmr in cmrs)
						{
							if (cmr.supplies == null)
								continue;
							// Supplies are narrowed to the collected address ids; customers whose
							// list ends up empty are removed on the next line.
							cmr.supplies = cmr.supplies.Where(s => ids.Contains(s.address_id)).ToList();
						}
						cmrs = cmrs.Where(u => u.supplies != null && u.supplies.Any()).ToList();

						return cmrs;
					}
					else
						return crers.Select(u => new CustomerModel(u)).Where(u => u.supplies != null && u.supplies.Any()).ToList();
				}
			}
		}
	}
}
