/*
 * Web API controller that serves metered readings for devices and postal addresses. Its OPTIONS
 * actions answer CORS preflight requests. The POST ByDeviceId actions check the session token,
 * read the period, interval and start time from the query string, and read device ids from the
 * JSON body. They load the matching devices from the database and pass them to CurrentData;
 * ByDeviceId_sum then totals the result per supply type and param. The private DailyData and
 * DailyDataBegEnd helpers walk address, point, resource and device, call ReadDeviceData, and merge
 * rows into a DataModel. The only state the actions share is the Session set in the constructor.
 */
using PowerExt;
using PowerHttpServer.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json;
using Unity.SelfHostWebApiOwin;

namespace PowerHttpServer.Controllers {
    [SessionFilter]
    public partial class DataController : ApiController, ISession {

        /// <summary>
        /// Per-request session, checked at the start of _ByDeviceId and used for the storage
        /// connection parameters and as the session passed to AddSupply.
        /// </summary>
        public SessionClass Session { get; set; }

        /// <summary>
        /// The injected ISessionClass is cast to SessionClass, so any other implementation throws
        /// InvalidCastException here.
        /// </summary>
        public DataController(ISessionClass session) {
            Session = (SessionClass)session;
        }


        /// <summary>
        /// CORS preflight reply that allows only GET. Web API matches action names
        /// case-insensitively, so these lowercase OPTIONS actions answer for the routes of the same
        /// name.
        /// </summary>
        [HttpOptions]
        [System.Web.Http.Description.ResponseType(typeof(void))]
        public object customer() {
            var rm = Request.CreateResponse();
            rm.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            rm.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return rm;
        }


        /// <summary>
        /// Preflight for the POST-only device actions; the next two methods answer the same way for
        /// the _current and _sum routes.
        /// </summary>
        [HttpOptions]
        [System.Web.Http.Description.ResponseType(typeof(void))]
        public object bydeviceid() {
            var rm = Request.CreateResponse();
            rm.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
            rm.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return rm;
        }

        [HttpOptions]
        [System.Web.Http.Description.ResponseType(typeof(void))]
        public object bydeviceid_current() {
            var rm = Request.CreateResponse();
            rm.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
            rm.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return rm;
        }

        [HttpOptions]
        [System.Web.Http.Description.ResponseType(typeof(void))]
        public object bydeviceid_sum() {
            var rm = Request.CreateResponse();
            rm.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
            rm.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return rm;
        }

        [HttpOptions]
        [System.Web.Http.Description.ResponseType(typeof(void))]
        public object address() {
            var rm = Request.CreateResponse();
            rm.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            rm.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return rm;
        }

        [HttpOptions]
        [System.Web.Http.Description.ResponseType(typeof(void))]
        public object ValuesPeriod() {
            var rm = Request.CreateResponse();
            rm.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            rm.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return rm;
        }

        #region getdata
        /// <summary>
        /// Collects the readings of every device under every resource of each point into the
        /// DataModel's list, in point, resource and device order.
        /// </summary>
        private DataModel DailyData(System.Collections.Generic.List<PowerExt.acc_Point> points, DateTime begdate, DateTime enddate, bool increments = false, EAdapterType archiveType = EAdapterType.Суточный) {
            // End date is pushed forward one day so that readings on the last requested day fall
            // inside the range.
            enddate = enddate.AddDays(1);
            DataModel data = new DataModel(begdate, enddate) { increments_data = increments };
            // Checks enddate against MinValue plus one day because enddate has already been
            // shifted. The DataModel keeps the bounds it was built with, even when both dates fall
            // back to today.
            if(begdate == DateTime.MinValue || enddate == DateTime.MinValue.AddDays(1))
                begdate = enddate = DateTime.Today;
            foreach(var point in points) {
                foreach(var resurs in point.acc_AP_Resurss) {
                    // The cast needs data.data to already be a List<CustomerDataModel>, or it
                    // throws. The reading flag is the inverse of increments, and the last argument
                    // is true only for the Суточный and Месячный archive types.
                    foreach(var deviceric in resurs.acc_Devicess) {
                        ((List<CustomerDataModel>)data.data).AddRange(ReadDeviceData(resurs, deviceric, archiveType, begdate, enddate, !data.increments_data, archiveType == EAdapterType.Суточный || archiveType == EAdapterType.Месячный));
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Address variant: the rows of each address, plus its child addresses when withChilds is
        /// set, are merged into a List&lt;SupplyDataModel&gt; through AddSupply.
        /// </summary>
        private DataModel DailyData(List<acc_PostAdress> adrList, DateTime begdate, DateTime enddate, bool increments = false, EAdapterType archiveType = EAdapterType.Суточный, bool withChilds = true) {
            enddate = enddate.AddDays(1);
            var data = new DataModel(begdate, enddate) { increments_data = increments };
            data.data = new List<SupplyDataModel>();
            if(begdate == DateTime.MinValue || enddate == DateTime.MinValue.AddDays(1))
                begdate = enddate = DateTime.Today;

            foreach(var adr in adrList) {
                // Remembers where this address's rows start, so that the final pass stamps
                // address_id only on the rows added for this address.
                int first = ((List<SupplyDataModel>)data.data).Count;
                foreach(var point in adr.acc_Points) {
                    foreach(var resurs in point.acc_AP_Resurss) {
                        foreach(var deviceric in resurs.acc_Devicess) {
                            // Converts each CustomerDataModel to SupplyDataModel through the
                            // identity Select, then merges the rows using the parent address's
                            // Session.
                            var models = ReadDeviceData(resurs, deviceric, archiveType, begdate, enddate, !data.increments_data, archiveType == EAdapterType.Суточный || archiveType == EAdapterType.Месячный).Select<CustomerDataModel, SupplyDataModel>(d => d).ToList();
                            ((List<SupplyDataModel>)data.data).AddSupply(models, adr.Session);
                        }
                    }
                }
                // Each child's readings are merged per resource into one collection, tagged with
                // the parent's id, and merged into the result with the third AddSupply argument
                // set to true.
                if(withChilds) {
                    foreach(var adrCh in adr.GetChildAddresses()) {
                        var collection = new List<SupplyDataModel>();
                        foreach(var point in adrCh.acc_Points) {
                            foreach(var resurs in point.acc_AP_Resurss) {
                                var dlist = new List<SupplyDataModel>();
                                foreach(var deviceric in resurs.acc_Devicess) {
                                    dlist.AddRange(ReadDeviceData(resurs, deviceric, archiveType, begdate, enddate, !data.increments_data, archiveType == EAdapterType.Суточный || archiveType == EAdapterType.Месячный).Select<CustomerDataModel, SupplyDataModel>(c => c));
                                }
                                // The child's rows are merged with the parent address's Session,
                                // not with a session of the child.
                                collection.AddSupply(dlist, adr.Session);
                            }
                        }
                        // Child rows carry the parent address id, so the caller sees them as
                        // belonging to the requested address.
                        collection.ForEach(d => d.address_id = adr.Id_PostAdress);
                        ((List<SupplyDataModel>)data.data).AddSupply(collection, adr.Session, true);
                    }
                }
                ((List<SupplyDataModel>)data.data).Skip(first).ToList().ForEach(d => d.address_id = adr.Id_PostAdress);
            }
            return data;
        }

        /// <summary>
        /// Moves a record into a day that starts at time. It keeps only the record's hour and drops
        /// its minutes. Example with time 06:00: a record at 03:40 maps to the previous day at
        /// 03:00, and a record at 14:35 maps to the same day at 14:00.
        /// </summary>
        public DateTime DTH(records r, TimeSpan time) {
            var res = r.RECORD_TIME.Date;
            if(r.RECORD_TIME.TimeOfDay < time)
                res = res.AddDays(-1);
            // Hour/24 is the fraction of a day, so AddDays adds whole hours; 15/24 adds 15 hours.
            return res.AddDays((double)((double)r.RECORD_TIME.Hour / 24));
        }

        /// <summary>
        /// Snaps a timestamp to the reporting period implied by a day start of time and the archive
        /// type.
        /// </summary>
        private DateTime TimeInteral(DateTime dt, TimeSpan time, EAdapterType archType) {
            switch(archType) {
                case EAdapterType.Часовой:
                    // Hourly: a timestamp at or after the day start is kept as is. An earlier one
                    // becomes midnight of the previous day, not an hour on that day.
                    return dt.TimeOfDay >= time ? dt : dt.Date.AddDays(-1);
                case EAdapterType.Суточный:
                    // Daily: the timestamp becomes midnight of its own date, or of the previous
                    // date when it is earlier than the day start.
                    return dt.TimeOfDay >= time ? dt.Date : dt.Date.AddDays(-1);
                case EAdapterType.Месячный:
                    return dt;
                default:
                    // Types not handled above give DateTime.MinValue.
                    return DateTime.MinValue;
            }
        }

        #endregion getdata

        /// <summary>
        /// Shares all parsing and lookup with ByDeviceId; it differs only in passing true as the
        /// current flag to CurrentData.
        /// </summary>
        [HttpPost]
        public object ByDeviceId_Current() {
            return _ByDeviceId(true);
        }

        [HttpPost]
        public object ByDeviceId() {
            return _ByDeviceId(false);
        }

        /// <summary>
        /// Handles the shared request work in this order: authorization, body, query, date bounds,
        /// id parsing, database lookup, then CurrentData. Each failure step returns an
        /// HttpResponseMessage with an error model instead of data.
        /// </summary>
        private object _ByDeviceId(bool current) {
            #region err
            // An expired token is checked first so that it gets its own message. Any other
            // unauthorized session also gets 401.
            if(!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", ""));
            if(!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", ""));

            // Reads the body synchronously by blocking on .Result. An empty body is rejected
            // before the query is parsed.
            var content = Request.Content.ReadAsStringAsync().Result;
            if(string.IsNullOrEmpty(content))
                return Request.CreateResponse(HttpStatusCode.BadRequest, ServerErrorsModel.NewError("Пустой контент", ""));
            #endregion err

            // Unknown keys are ignored, and when a key repeats its last value wins.
            var query = Request.GetQueryNameValuePairs();
            DateTime begindate = DateTime.MinValue;
            DateTime enddate = DateTime.MinValue;
            EAdapterType archiveType = EAdapterType.Суточный;
            TimeSpan stime = TimeSpan.Zero;
            bool increments = false;

            foreach(var q in query) {
                switch(q.Key) {
                    case "begin_date":
                        // A date that fails TryParse leaves MinValue. For begin_date this produces
                        // the BadRequest below.
                        DateTime.TryParse(q.Value, out begindate);
                        break;
                    case "end_date":
                        DateTime.TryParse(q.Value, out enddate);
                        break;
                    case "interval":
                        // Matching is case-insensitive, and an unrecognized interval keeps the
                        // earlier value, Суточный by default.
                        switch(q.Value.ToLower()) {
                            case "daily":
                                archiveType = EAdapterType.Суточный;
                                break;
                            case "monthly":
                                archiveType = EAdapterType.Месячный;
                                break;
                            case "hourly":
                                archiveType = EAdapterType.Часовой;
                                break;
                        }
                        break;
                    case "increments":

                        // An unparsable value leaves false.
                        bool.TryParse(q.Value, out increments);
                        break;
                    case "start_time":

                        // Values of one day or more, such as "1.00:00", are reset to zero so that
                        // the start stays within a single day.
                        TimeSpan.TryParse(q.Value, out stime);
                        if(stime.TotalDays >= 1)
                            stime = TimeSpan.Zero;
                        break;
                    default:
                        break;
                }
            }
            // begin_date is required, while a missing end_date defaults to today.
            if(begindate == DateTime.MinValue)
                return Request.CreateResponse(HttpStatusCode.BadRequest, ErrorsModel.NewError("", "Ошибка запроса", "Не задана дата начала периода запроса", HttpStatusCode.BadRequest));
            if(enddate == DateTime.MinValue)
                enddate = DateTime.Today;
            // With a positive start time, begin becomes its date plus that time. With zero, begin
            // keeps whatever time of day was parsed.
            if(stime > TimeSpan.Zero) {
                begindate = begindate.Date.Add(stime);
            }
            // The end always moves to the next midnight plus the start time. Example: end_date of
            // a given day with start_time 06:00 gives 06:00 on the following day, so that day's
            // last reporting period is included.
            enddate = enddate.Date.AddDays(1).Add(stime);


            string[] ids = null;
            try {
                // The body must be a JSON array of strings; anything that fails to deserialize
                // returns 400.
                ids = JsonConvert.DeserializeObject<string[]>(content);
            } catch {
                return Request.CreateResponse(HttpStatusCode.BadRequest, ErrorsModel.NewError("", "Ошибка контента", "Ошибка при разборе иднтификаторов", HttpStatusCode.BadRequest));
            }

            // The database context is disposed when the method leaves this block, including the
            // early 403 return.
            using(dbPowerExtDataContext ctx = dbPowerExtDataContext.PowerExt(Session.SessParam.Stg)) {
                if(!ctx.IsConnected)
                    return Request.CreateResponse(HttpStatusCode.Forbidden, ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД", HttpStatusCode.Forbidden));

                System.Collections.Generic.List<acc_RealDevice> rld = new System.Collections.Generic.List<acc_RealDevice>();
                // Ids that are not integers are skipped without an error. Duplicate ids are not
                // removed, so a device listed twice is added twice.
                foreach(var id in ids) {
                    int devId;
                    if(!Int32.TryParse(id, out devId))
                        continue;

                    acc_RealDevice realDevice = ctx.GetObjectByKey<acc_RealDevice>(devId);
                    // Devices that do not exist or have no DeviceType are dropped, so the list
                    // passed on may be empty.
                    if(realDevice is null || realDevice.DeviceType is null)
                        continue;
                    rld.Add(realDevice);
                }
                // The result of CurrentData is returned from inside the using block, so any work
                // CurrentData does on the context finishes before the context is disposed.
                return CurrentData(rld, begindate, enddate, increments, archiveType, stime, current);
            }
        }

        /// <summary>
        /// Totals per-device rows into one row per supplytype_id and param pair, with values summed
        /// per report_date.
        /// </summary>
        [HttpPost]
        public object ByDeviceId_sum() {
            var result = _ByDeviceId(false);
            DataModel model = result as DataModel;
            // Error responses from _ByDeviceId are not DataModel instances and are passed through
            // unchanged.
            if(model == null)
                return result;
            // The sum works only when data is a List<DeviceDataModel> whose rows carry their
            // values in current.
            List<DeviceDataModel> volumes = model.data as List<DeviceDataModel>;
            List<SupplyDataModel> supplies = new List<SupplyDataModel>();
            foreach(var device in volumes) {
                // Groups keep the order in which they are first seen. Two devices with the same
                // supply type and param share one group.
                var supplyModel = supplies.FirstOrDefault(n => n.supplytype_id == device.supplytype_id && n.param == device.param);
                if(supplyModel == null) {
                    supplyModel = new SupplyDataModel() {
                        supply_type = device.supply_type, param = device.param,
                        supplytype_id = device.supplytype_id,
                        current = new List<ValuesData>()
                    };
                    supplies.Add(supplyModel);
                }
                foreach(var values in device.current) {
                    // Values with the same report_date are added together. Example: values of 10
                    // and 4 for the same date in two devices of one group give one entry of 14.
                    var current = supplyModel.current.FirstOrDefault(c => c.report_date == values.report_date);
                    if(current == null) {
                        current = new ValuesData() { report_date = values.report_date };
                        supplyModel.current.Add(current);
                    }
                    current.value += values.value;
                }
            }

            // The per-device list is replaced by the grouped totals in the same model.
            model.data = supplies;
            return model;

        }

        /// <summary>
        /// Same walk as the address DailyData, but it uses the ReadDeviceData overload without an
        /// archive type, always sets increments_data, and always includes child addresses.
        /// </summary>
        private DataModel DailyDataBegEnd(List<acc_PostAdress> adrList, DateTime begdate, DateTime enddate) {
            enddate = enddate.AddDays(1);
            var data = new DataModel(begdate, enddate) { increments_data = true };
            data.data = new List<SupplyDataModel>();
            if(begdate == DateTime.MinValue || enddate == DateTime.MinValue.AddDays(1))
                begdate = enddate = DateTime.Today;

            foreach(var adr in adrList) {
                int first = ((List<SupplyDataModel>)data.data).Count;
                foreach(var point in adr.acc_Points) {
                    foreach(var resurs in point.acc_AP_Resurss) {
                        foreach(var deviceric in resurs.acc_Devicess) {
                            // The trailing Skip(first) pass after the loops stamps this address's
                            // id on every row it added.
                            var models = ReadDeviceData(resurs, deviceric, begdate, enddate).Select<CustomerDataModel, SupplyDataModel>(d => d).ToList();
                            ((List<SupplyDataModel>)data.data).AddSupply(models, adr.Session);
                        }
                    }
                }
                // Child rows are merged per resource with the parent's Session and tagged with the
                // parent id, as in DailyData.
                foreach(var adrCh in adr.GetChildAddresses()) {
                    var collection = new List<SupplyDataModel>();
                    foreach(var point in adrCh.acc_Points) {
                        foreach(var resurs in point.acc_AP_Resurss) {
                            var dlist = new List<SupplyDataModel>();
                            foreach(var deviceric in resurs.acc_Devicess) {
                                dlist.AddRange(ReadDeviceData(resurs, deviceric, begdate, enddate).Select<CustomerDataModel, SupplyDataModel>(c => c));
                            }
                            collection.AddSupply(dlist, adr.Session);
                        }
                    }
                    collection.ForEach(d => d.address_id = adr.Id_PostAdress);
                    ((List<SupplyDataModel>)data.data).AddSupply(collection, adr.Session, true);
                }
                ((List<SupplyDataModel>)data.data).Skip(first).ToList().ForEach(d => d.address_id = adr.Id_PostAdress);

            }
            return data;
        }

        /// <summary>
        /// Tree variant: the DataTree mirrors the ObjectsTree, each node is filled by
        /// FillDataTreeBegEnd, and the nodes are then flattened into a list.
        /// </summary>
        private DataModel DailyDataBegEnd(ObjectsTree tree, DateTime begdate, DateTime enddate) {
            enddate = enddate.AddDays(1);
            var data = new DataModel(begdate, enddate) { increments_data = true };
            data.data = new List<SupplyDataModel>();
            if(begdate == DateTime.MinValue || enddate == DateTime.MinValue.AddDays(1))
                begdate = enddate = DateTime.Today;


            // data.data points at the tree while it is filled and is then replaced by
            // dataModels.ToList().
            var dataModels = new DataTree(tree);
            data.data = dataModels;
            FillDataTreeBegEnd(dataModels, begdate, enddate);
            data.data = dataModels.ToList();

            return data;
        }

        /// <summary>
        /// Same shape as DailyDataBegEnd for a tree, but the nodes are filled by FillDataTree with
        /// the increments flag and archive type passed through.
        /// </summary>
        private DataModel DailyData(ObjectsTree tree, DateTime begdate, DateTime enddate, bool increments, PowerExt.EAdapterType type) {
            enddate = enddate.AddDays(1);
            var data = new DataModel(begdate, enddate) { increments_data = increments };
            data.data = new List<SupplyDataModel>();
            if(begdate == DateTime.MinValue || enddate == DateTime.MinValue.AddDays(1))
                begdate = enddate = DateTime.Today;
            var dataModels = new DataTree(tree);
            data.data = dataModels;
            FillDataTree(dataModels, begdate, enddate, increments, type);
            data.data = dataModels.ToList();
            return data;
        }

        /// <summary>
        /// Fills one tree node from its address and then recurses into the node's children, so a
        /// parent is always filled before its descendants.
        /// </summary>
        private void FillDataTree(DataTree data, DateTime begdate, DateTime enddate, bool increments, PowerExt.EAdapterType type) {

            // The node's object must be an acc_PostAdress; otherwise adr is null and the next loop
            // throws.
            var adr = data.GetObject() as acc_PostAdress;
            foreach(var point in adr.acc_Points) {
                foreach(var resurs in point.acc_AP_Resurss) {
                    var list = new List<CustomerDataModel>();
                    foreach(var deviceric in resurs.acc_Devicess) {
                        list.AddRange(ReadDeviceData(resurs, deviceric, type, begdate, enddate, !increments, type == EAdapterType.Суточный || type == EAdapterType.Месячный));
                    }
                    if(list.Count > 0) {
                        // Only non-negative customer ids count. Only the first row's customer
                        // decides whether the whole batch is merged or appended.
                        var customers = data.data.Where(d => d.customer_id >= 0).Select(d => d.customer_id).ToList();
                        // Merge path: values of new rows are added onto existing rows with the
                        // same customer_id and supply_id, matched by report_date. Example: an
                        // existing row with 5 and 7 on two dates plus a new row with 3 on the
                        // first date becomes 8 and 7.
                        if(customers.Contains(list[0].customer_id)) {
                            var rem = new List<CustomerDataModel>();
                            foreach(var dataModel in list) {
                                // A date that exists only in the new row finds no match here and
                                // is not carried into the existing row.
                                foreach(var d in data.data.Where(d => d.customer_id == dataModel.customer_id && d.supply_id == dataModel.supply_id)) {
                                    foreach(var values in d.current) {
                                        // Every new row that matched an existing row is queued for
                                        // removal, so only rows with no existing match are
                                        // appended.
                                        var v = dataModel.current.FirstOrDefault(c => c.report_date == values.report_date);
                                        if(v != null)
                                            values.value += v.value;
                                    }
                                    rem.Add(dataModel);
                                }
                            }
                            // list.Remove drops the first equal entry, so a row queued twice is
                            // removed once and the second Remove does nothing.
                            while(rem.Count > 0) {
                                list.Remove(rem[0]);
                                rem.RemoveAt(0);
                            }
                            data.data.AddRange(list);
                        } else
                            data.data.AddRange(list);
                    }
                }
            }
            // Leaf nodes have null childrens, which ends the recursion.
            if(data.childrens != null) {
                foreach(var ch in data.childrens)
                    FillDataTree(ch, begdate, enddate, increments, type);
            }
        }

        /// <summary>
        /// Same merge and recursion as FillDataTree, but it reads through the ReadDeviceData
        /// overload without an archive type.
        /// </summary>
        private void FillDataTreeBegEnd(DataTree data, DateTime begdate, DateTime enddate) {

            var adr = data.GetObject() as acc_PostAdress;
            foreach(var point in adr.acc_Points) {
                foreach(var resurs in point.acc_AP_Resurss) {
                    var list = new List<CustomerDataModel>();
                    foreach(var deviceric in resurs.acc_Devicess) {
                        list.AddRange(ReadDeviceData(resurs, deviceric, begdate, enddate));
                    }
                    if(list.Count > 0) {
                        // Unlike FillDataTree, customer ids are not filtered here, so negative ids
                        // can also trigger the merge path.
                        var customers = data.data.Select(d => d.customer_id).ToList();
                        if(customers.Contains(list[0].customer_id)) {
                            var rem = new List<CustomerDataModel>();
                            foreach(var dataModel in list) {
                                foreach(var d in data.data.Where(d => d.customer_id == dataModel.customer_id && d.supply_id == dataModel.supply_id)) {
                                    foreach(var values in d.current) {
                                        var v = dataModel.current.FirstOrDefault(c => c.report_date == values.report_date);
                                        if(v != null)
                                            values.value += v.value;
                                    }
                                    rem.Add(dataModel);
                                }
                            }
                            while(rem.Count > 0) {
                                list.Remove(rem[0]);
                                rem.RemoveAt(0);
                            }
                            data.data.AddRange(list);
                        } else
                            data.data.AddRange(list);
                    }
                }
            }
            if(data.childrens != null) {
                foreach(var ch in data.childrens)
                    FillDataTreeBegEnd(ch, begdate, enddate);
            }
        }

        /// <summary>
        /// Lazily yields the requested type followed by each finer type in a fixed order. Example:
        /// Суточный gives Суточный, Часовой, Получасовой, Интервальный and Мгновенный; an unlisted
        /// type gives nothing.
        /// </summary>
        private IEnumerable<EAdapterType> AdapsTypes(EAdapterType type) {
            switch(type) {
                case EAdapterType.Месячный:
                    yield return EAdapterType.Месячный;
                    // goto case falls through to the next finer type, because C# does not allow
                    // implicit fall-through between cases.
                    goto case EAdapterType.Суточный;
                case EAdapterType.Суточный:
                    yield return EAdapterType.Суточный;
                    goto case EAdapterType.Часовой;
                case EAdapterType.Часовой:
                    yield return EAdapterType.Часовой;
                    goto case EAdapterType.Получасовой;
                case EAdapterType.Получасовой:
                    yield return EAdapterType.Получасовой;
                    goto case EAdapterType.Интервальный;
                case EAdapterType.Интервальный:
                    yield return EAdapterType.Интервальный;
                    goto case EAdapterType.Мгновенный;
                case EAdapterType.Мгновенный:
                    yield return EAdapterType.Мгновенный;
                    break;
            }
        }
    }
}
