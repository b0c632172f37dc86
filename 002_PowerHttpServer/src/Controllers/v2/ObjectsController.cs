/*
 * Serves the v2 HTTP API for objects and object types: listing and reading objects, reading an
 * object over a date range, creating and editing objects, and creating, extending and deleting
 * types and their parameters, plus OPTIONS replies that name the allowed methods per route. Each
 * action first checks the injected session's authority flags, then opens its own database context
 * from Stg settings and loads the current user by the session's user id. Readability and
 * editability are decided per object through CanRead and CanChange, while type administration
 * requires the user's authority flag. Writes of parameter values go through InsertParams and
 * writes of parameter definitions through InsertType, and both commit the context themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using Newtonsoft.Json.Linq;
using PowerExt;
using PowerHttpServer.Models;
using SQLDriver2;
using SQLDriver2.DravonexDataModelCode;
using Unity.SelfHostWebApiOwin;
using static PowerHttpServer.DravonexPowerHttpServer;
using JProperty = Newtonsoft.Json.Linq.JProperty;
using user_accounts = SQLDriver2.user_accounts;

namespace PowerHttpServer.Controllers.v2 {
    /// <summary>
    /// Every route below is relative to the apiv2 prefix, so Get(long) answers a path such as
    /// apiv2/objects/5.
    /// </summary>
    [SessionFilter, RoutePrefix("apiv2")]
    public class ObjectsController : ApiController, ISession {
        /// <summary>
        /// Carries Authority, AccessExpired and SessParam, which every action reads; InsertParams
        /// also moves SessParam.CurDateTime forward, so the value changes over a request.
        /// </summary>
        public SessionClass Session { get; set; }

        /// <summary>
        /// The session arrives through the constructor and is kept for the whole request; no action
        /// replaces it.
        /// </summary>
        public ObjectsController(SessionClass session) {
            Session = session;
        }

        #region OPTIONS

        /// <summary>
        /// Получение списка объектов OPTIONS
        /// </summary>
        /// <returns></returns>
        [HttpOptions, Route("objects")]
        public object objects() {
            // Answers a CORS preflight with an empty success response whose headers list the
            // methods and request headers allowed on this route; the method body makes no session
            // check.
            var response = Request.CreateResponse();
              response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
              response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        /// <summary>
        /// Получение объекта OPTIONS
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpOptions, Route("objects/{id:long}")]
        public object objects(long id) {
            // Same preflight reply as above, but for a single object, whose route also takes PUT,
            // POST and DELETE.
            var response = Request.CreateResponse();
              response.Headers.Add("Access-Control-Allow-Methods", "GET, PUT, POST, DELETE, OPTIONS");
              response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        /// <summary>
        /// Получение данныйх по объекту OPTIONS
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpOptions, Route("objects/{id:long}/data")]
        public object objects_data(long id) {
            var response = Request.CreateResponse();
              response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
              response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        /// <summary>
        /// Both routes map here, so a preflight for objects/type and for objects/type/5 gets the
        /// same headers; the id only selects the route.
        /// </summary>
        [HttpOptions, Route("objects/type"), Route("objects/type/{id:int}")]
        public object objects_type(int? id=null) {
            var response = Request.CreateResponse();
              response.Headers.Add("Access-Control-Allow-Methods", "GET, PUT, POST, OPTIONS");
              response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }
        [HttpOptions, Route("objects/type/parameter/{id:int}")]
        public object objects_type_del(int id) {
            var response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "DELETE, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }
        #endregion
        #region GET
        /// <summary>
        /// Получение списка объектов
        /// </summary>
        /// <returns></returns>
        [HttpGet, Route("objects")]
        public object Get() {

            #region Проверки
            // The expired case is tested first so the client gets the specific expired message;
            // any other missing authority falls to the generic invalid token reply below, both as
            // 401.
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"));

            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));
            #endregion

            // A fresh context is opened per request and disposed by the using block; the First
            // call that follows throws if the session's user id has no account row.
            using (var dbPower = new dbPowerv2((dbPowerv2.ServerTypes)Stg.SType, Stg.Storage)) {
                //Получить пользователя
                var user = dbPower.QueryInTransaction<user_accounts>().First(u => u.id == Session.SessParam.User.id);

                var objectList = new List<ObjectModel>();

                // A null deleted flag counts as not deleted through the ?? false, so only rows
                // marked true are left out.
                foreach (var o in dbPower.QueryInTransaction<objects>().Where(o => !(o.deleted ?? false)))
                {
                      // Readability is judged per object against the loaded user after the rows
                      // are fetched, so unreadable objects are silently left out of the list.
                      if (!o.CanRead(user)) continue;
                      var j = new ObjectModel(o, user);
                      objectList.Add(j);
                }

                // When no object is readable the reply is still a success with an empty list.
                return Ok(objectList);
            }
        }

        /// <summary>
        /// Получение объекта
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet, Route("objects/{id:long}")]
        public object Get(long id) {

            #region Проверки
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"));

            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));
            #endregion
            using (var dbPower = new dbPowerv2((dbPowerv2.ServerTypes)Stg.SType, Stg.Storage)) {
                //Получить пользователя
                var user = dbPower.QueryInTransaction<user_accounts>().First(u => u.id == Session.SessParam.User.id);

                // Deleted objects and ids that do not exist give the same null result.
                var o = dbPower.QueryInTransaction<objects>().FirstOrDefault(j => !(j.deleted ?? false) && j.id_object == id);

                // A missing object and one the user may not read both get the same 403 reply, so
                // the client cannot tell them apart.
                if (o == null||!o.CanRead(user))
                    return Request.CreateErrorResponse(HttpStatusCode.Forbidden, "Объект не найден");

                var obj = new ObjectModel(o,user);

                return Ok(obj);
            }
        }

        /// <summary>
        /// Получение данных по объекту
        /// </summary>
        /// <returns></returns>


        [HttpGet, Route("objects/{id:long}/data")]
        public object Data(long id) {
            #region Проверки

            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"));

            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));
            #endregion

            // DateTime.MinValue serves as the marker for a date the client did not supply.
            var date1 = DateTime.MinValue;
            var date2 = DateTime.MinValue;

            #region выборка параметров
            // Keys are lowered before matching, so BEGIN_DATE works too, and beg_date and
            // begin_date are aliases; if a key repeats, the last value wins. DateTime.TryParse
            // sets the result to MinValue on failure, so an unparsable date is treated as absent.
            var q = Request.GetQueryNameValuePairs();

            foreach (var item in q)
            {
                switch (item.Key.ToLower())
                {
                case "beg_date":
                case "begin_date":
                    DateTime.TryParse(item.Value, out date1);
                    break;
                case "end_date":
                    DateTime.TryParse(item.Value, out date2);
                    break;
                }
            }
            #endregion
            #region дефолтные значения
            // A missing end date becomes midnight of the local current day, while a missing begin
            // date stays MinValue and goes to the model as is.
            if (date2 == DateTime.MinValue)
                date2 = DateTime.Now.Date;
            #endregion
            #region запрос к БД

            using (var dbPower = new dbPowerv2((dbPowerv2.ServerTypes)Stg.SType, Stg.Storage)) {
                //Получить пользователя
                var user = dbPower.QueryInTransaction<user_accounts>().First(u => u.id == Session.SessParam.User.id);

                // Unlike Get(long), this action answers a missing or unreadable object with 404
                // rather than 403.
                var o = dbPower.QueryInTransaction<objects>().FirstOrDefault(j => j.id_object == id && !(j.deleted ?? false));

                //Проверка объекта на существование
                if (o == null)
                    return Request.CreateResponse(HttpStatusCode.NotFound, ErrorsModel.NewError(id.ToString(), "Не найден объект", "Не найден объект", HttpStatusCode.NotFound));

                //Проверка объект на доступность
                if (!o.CanRead(user))
                   return Request.CreateResponse(HttpStatusCode.NotFound, ErrorsModel.NewError(id.ToString(), "Не найден объект", "Не найден объект", HttpStatusCode.NotFound));

                // The four-argument model constructor gets the date range, and date1 may still be
                // MinValue here.
                var obj = new ObjectModel(o, user, date1, date2);

                return Ok(obj);
            }
            #endregion

        }

        /// <summary>
        /// Получение одного типа объектов
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet, Route("objects/type/{id:int}")]
        public object ObjectTypeId(int id) {
            // The route's int constraint guarantees id is not negative, so ObjectType treats it as
            // a lookup of one type.
            return ObjectType(id);
        }

        /// <summary>
        /// Получение типа объектов
        /// </summary>
        /// <returns></returns>
        [HttpGet, Route("objects/type")]
        public object ObjectType(int id = -1) {

            #region Проверки
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"));

            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));
            #endregion
            using (var dbPower = new dbPowerv2((dbPowerv2.ServerTypes)Stg.SType, Stg.Storage)) {
                //Получить пользователя
                var user = dbPower.QueryInTransaction<user_accounts>().First(u => u.id == Session.SessParam.User.id);

                var ans = new JArray();

                // A negative id makes the filter pass every type; otherwise only the matching type
                // remains. The result is ordered by name.
                var types = dbPower.QueryInTransaction<objects_types>().Where(t=>(id<0||t.id_type==id)).OrderBy(t=>t.name).ToList();

                foreach (var type in types)
                {

                    var n = new JObject(new JProperty("type_id", type.id_type), new JProperty("name", type.name));
                    var c = new JArray();
                    // Parameters are queried once per type and ordered by id_parameter, so each
                    // type's list keeps a stable order between calls.
                    foreach (var p in dbPower.QueryInTransaction<parameters>().Where(p => p.object_type == type).OrderBy(p=>p.id_parameter)) {
                        c.Add(JObject.FromObject(new ObjectParameter(p)));
                    }
                    n.Add("parameters", c);

                    // With a specific id, the first and only match is returned at once as a single
                    // object rather than an array.
                    if (id >= 0) {
                        return Ok(n);
                    }
                    ans.Add(n);
                }
                // Reaching here with an id of 0 or more means the filtered list was empty. For
                // example, objects/type/7 with no type 7 ends in this 404.
                if (id >= 0)
                    return Request.CreateResponse(HttpStatusCode.NotFound, ErrorsModel.NewError(id.ToString(), "Тип не найден", "Тип не найден", HttpStatusCode.NotFound));
                return Ok(ans);
            }
        }

        #endregion
        #region PUT

        /// <summary>
        /// Изменяет описание объекта объекта
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpPut, Route("objects/{id:long}")]
        public object put(long id) {

            #region Проверки
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"));

            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));
            #endregion

            #region Проверка параметров
            JObject json;
            try {

                // The body is read synchronously through .Result, and any parse failure, including
                // an empty body, becomes a 400.
                json = JObject.Parse(Request.Content.ReadAsStringAsync().Result);
            } catch (Exception e) {
                return Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Неверный формат запроса");
            }

            // A label is required even for requests that only change parameters.
            if (!json.ContainsKey("label") || !(json["label"] is JToken)) return Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Не указано имя");

            #endregion

            using (var dbPower = new dbPowerv2((dbPowerv2.ServerTypes)Stg.SType, Stg.Storage)) {
                //Получить пользователя
                var user = dbPower.QueryInTransaction<user_accounts>().First(u => u.id == Session.SessParam.User.id);

                // This lookup, unlike those in the GET actions, does not exclude deleted objects.
                var o = dbPower.QueryInTransaction<objects>().FirstOrDefault(u => u.id_object == id);
                if (o == null || !o.CanRead(user)) return Request.CreateErrorResponse(HttpStatusCode.Forbidden, "Объект не найден");
                // Since the label check above passed, this branch runs on every request that gets
                // here, so CanChange is always checked before name, label or pos is touched.
                if ((json.ContainsKey("name") && json["name"] is JToken) || (json.ContainsKey("label") && json["label"] is JToken) || (json.ContainsKey("pos") && json["pos"] is JToken)) {
                    if (!o.CanChange(user)) return Request.CreateErrorResponse(HttpStatusCode.Forbidden, "Нет прав для редактирования объекта");
                    if (json.ContainsKey("name") && json["name"] is JToken) o.name = json["name"].ToString();
                    if (json.ContainsKey("label") && json["label"] is JToken) o.label = json["label"].ToString();
                    if (json.ContainsKey("pos") && json["pos"] is JToken) {
                        var pos = json["pos"];

                        // pos must hold exactly three elements: [1, 2.5, "3"] is accepted because
                        // each element is parsed from its string form, while [1, 2] gives a 400.
                        // The coordinates are assigned only after all three parse.
                        if (pos.Count() == 3) {
                            double x, y, z;
                            if (!double.TryParse(pos[0].ToString(), out x) ||
                                !double.TryParse(pos[1].ToString(), out y) ||
                                !double.TryParse(pos[2].ToString(), out z)
                                ) return Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Неверный формат координат");

                            o.pos_x = x;
                            o.pos_y = y;
                            o.pos_z = z;
                        } else
                            return Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Неверный формат координат");
                    }
                }

                object ans;
                // An empty parameters array clears all of the object's data_list rows, which needs
                // CanChange. A non-empty array is handed to InsertParams, which adds rows and
                // keeps the existing ones.
                if (json.ContainsKey("parameters") && json["parameters"] is JToken) {
                    var p = json["parameters"];
                    if ((p is JArray) && ((JArray)p).Count == 0) {
                        if (!o.CanChange(user)) return Request.CreateErrorResponse(HttpStatusCode.Forbidden, "Нет прав для редактирования объекта");
                        foreach (var l in o.data_list) {
                            l.Delete();
                        }
                        ans = this.Ok(new ObjectModel(o, user));
                    } else {
                        // InsertParams commits on its own, and whatever it returns, a model or an
                        // error response, becomes this action's reply.
                        ans = InsertParams(p, o, dbPower, user);
                    }
                } else {
                    ans = this.Ok(new ObjectModel(o,user));
                }
                // The save and commit here persist the name, label, pos changes and row deletions
                // made above.
                o.Save();
                dbPower.commit();
                return ans;
            }

        }

        /// <summary>
        /// Изменяет параметры типа объекта
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>

        [HttpPut, Route("objects/type/{id:int}")]
        public object put_type(int id) {

            #region Проверки
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"));

            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));

            // The body must be an object whose parameters member is an array; it is parsed here
            // for the check and again on the next line to get the array.
            if (!(JObject.Parse(Request.Content.ReadAsStringAsync().Result)["parameters"] is JArray))
                return Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Неверный формат запроса");

            var json = JObject.Parse(Request.Content.ReadAsStringAsync().Result)["parameters"] as JArray;

            // An empty array makes json.First null, which is not a JObject, so an empty parameter
            // list is rejected with 400.
            if (!(json.First is JObject)) return Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Неверный формат запроса");

            #endregion


            using (var dbPower = new dbPowerv2((dbPowerv2.ServerTypes)Stg.SType, Stg.Storage)) {

                //Получить пользователя
                var user = dbPower.QueryInTransaction<user_accounts>().First(u => u.id == Session.SessParam.User.id);

                // A null authority flag counts as false, so only users with the flag set may
                // change types.
                if (!(user.authority ?? false)) return Request.CreateErrorResponse(HttpStatusCode.Forbidden, "Требуется роль администратора");
                var type = dbPower.QueryInTransaction<objects_types>().FirstOrDefault(t=>t.id_type==id);

                if (type == null) return Request.CreateErrorResponse(HttpStatusCode.Forbidden, "Тип не найден");

                var ans = new JArray();

                // InsertType only adds new parameter definitions; the parameters the type already
                // has are kept.
                InsertType(json, type, dbPower);
                // The reply lists every parameter of the type after the insert, not only the new
                // ones.
                return Ok(type.parameters.Select(p => new ObjectParameter(p)).ToList());
            }

        }

        #endregion
        #region POST
        /// <summary>
        /// Создание объекта
        /// </summary>
        /// <returns></returns>
        [HttpPost, Route("objects")]
        public object post() {

            #region Проверки
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"));
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));
            #endregion
            #region Проверка параметров
            JObject json;
            try {
                json = JObject.Parse(Request.Content.ReadAsStringAsync().Result);
            } catch (Exception e) {
                return Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Неверный формат запроса");
            }

            // Only the presence of name is checked, so any JSON value is taken and stored as its
            // string form.
            if ( !(json.ContainsKey("name") && json["name"] is JToken)) return Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Не указано имя");
            int type_id;
            // type_id is parsed from its string form, so both 12 and "12" are accepted, while "x"
            // or a missing key gives 400.
            if ( !(json.ContainsKey("type_id") && int.TryParse(json["type_id"].ToString(), out type_id))) return Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Не указан тип");

            #endregion
            using (var dbPower = new dbPowerv2((dbPowerv2.ServerTypes)Stg.SType, Stg.Storage)) {


                //Получить пользователя
                var user = dbPower.QueryInTransaction<user_accounts>().First(u => u.id == Session.SessParam.User.id);

                // Creation passes only when send is false or null and authority is true. For
                // example, send null with authority true is allowed, while send true gives 403
                // whatever authority holds.
                if (!((user.send ?? false) == false && (user.authority ?? false) != false))
                    return Request.CreateErrorResponse(HttpStatusCode.Forbidden, "Недостатчно прав для создания объекта");

                var type = dbPower.QueryInTransaction<objects_types>().FirstOrDefault(t => t.id_type == type_id);
                if (type == null) return Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Не найден тип");

                // Missing optional text fields become empty strings, and the creating user's id is
                // recorded on the new object.
                var o = new objects(false) {
                    object_type = type,
                    deleted = false,
                    label = (json.ContainsKey("label") && json["label"] is JToken) ? json["label"].ToString() : "",
                    name = json["name"].ToString(),
                    diler = "",
                    operat = "",
                    id_create_user = user.id
                };

                // Coordinates follow the same three-element rule as in put.
                if (json.ContainsKey("pos") && json["pos"] is JToken) {
                    var pos = json["pos"];

                    if (pos.Count() == 3) {
                        double x, y, z;
                        if (!double.TryParse(pos[0].ToString(), out x) || 
                            !double.TryParse(pos[1].ToString(), out y) || 
                            !double.TryParse(pos[2].ToString(), out z) 
                            ) return Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Неверный формат координат");

                        o.pos_x = x;
                        o.pos_y = y;
                        o.pos_z = z;
                    } else 
                   return Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Неверный формат координат");
                }

                // Without parameters the object is saved and committed here. With parameters,
                // InsertParams saves the still-unsaved object itself before adding values, and
                // then commits.
                object ans = null;
                if (json.ContainsKey("parameters") && json["parameters"] is JToken) {
                    ans = InsertParams(json["parameters"], o, dbPower, user);
                } else {
                    o.Save();
                    dbPower.commit();
                }

                // ans stays null only in the branch without parameters, where a fresh model of the
                // saved object is returned.
                return ans ?? Ok(new ObjectModel(o, user));
            }
        }
        /// <summary>
        /// Удаляет не используемый тип объекта
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpDelete, Route("objects/type/{id:int}")]
        public object delete_type(int id) {
           #region Проверки
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"));

            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));

            #endregion


            using (var dbPower = new dbPowerv2((dbPowerv2.ServerTypes)Stg.SType, Stg.Storage)) {

                //Получить пользователя
                var user = dbPower.QueryInTransaction<user_accounts>().First(u => u.id == Session.SessParam.User.id);

                // Deleting a type requires the authority flag, with null read as false.
                if (!(user.authority ?? false)) return Request.CreateErrorResponse(HttpStatusCode.Forbidden, "Требуется роль администратора");
                var type = dbPower.QueryInTransaction<objects_types>().FirstOrDefault(t=>t.id_type==id);

                if (type == null)
                    return Request.CreateResponse(HttpStatusCode.NotFound, ErrorsModel.NewError(id.ToString(), "Не найден тип", "Не найден тип", HttpStatusCode.NotFound));

                // The type row is deleted and committed in one step. The method body makes no
                // separate check of whether objects still use the type.
                type.Delete();
                dbPower.commit();

                return Ok();
            }
        }
        /// <summary>
        /// Удаляет параметр типа
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpDelete, Route("objects/type/parameter/{id:int}")]
        public object delete_type_parameter(int id) {
           #region Проверки
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"));

            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));

            #endregion


            using (var dbPower = new dbPowerv2((dbPowerv2.ServerTypes)Stg.SType, Stg.Storage)) {

                //Получить пользователя
                var user = dbPower.QueryInTransaction<user_accounts>().First(u => u.id == Session.SessParam.User.id);

                // Removing a single parameter definition needs the same authority flag as type
                // changes.
                if (!(user.authority ?? false)) return Request.CreateErrorResponse(HttpStatusCode.Forbidden, "Требуется роль администратора");
                var param = dbPower.QueryInTransaction<parameters>().FirstOrDefault(t=>t.id_parameter==id);

                

                if (param == null)
                    return Request.CreateResponse(HttpStatusCode.NotFound, ErrorsModel.NewError(id.ToString(), "Не найдн параметр", "Параметр не найден", HttpStatusCode.NotFound));

                // Delete and commit run on this request's own context, so the removal takes effect
                // before the success reply is sent.
                param.Delete();
                dbPower.commit();

                return Ok();
            }
        }

        /// <summary>
        /// Создание типа объекта
        /// </summary>
        /// <returns></returns>
        [HttpPost, Route("objects/type")]
        public object post_type() {

            #region Проверки
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"));
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));
            #endregion
            #region Проверка параметров
            JObject json;
            try {
                json = JObject.Parse(Request.Content.ReadAsStringAsync().Result);
            } catch (Exception e) {
                return Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Неверный формат запроса");
            }

            // Only name is required; parameters may be added later through put_type.
            if ( !(json.ContainsKey("name") && json["name"] is JToken)) return Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Не указано имя");

            #endregion
            using (var dbPower = new dbPowerv2((dbPowerv2.ServerTypes)Stg.SType, Stg.Storage)) {


                //Получить пользователя
                var user = dbPower.QueryInTransaction<user_accounts>().First(u => u.id == Session.SessParam.User.id);

                if (!(user.authority ?? false)) return Request.CreateErrorResponse(HttpStatusCode.Forbidden, "Требуется роль администратора");

                // The new type holds only a name until it is saved, either here or inside
                // InsertType.
                var t = new objects_types(false) {
                  name = json["name"].ToString()
                };

                // With parameters present, InsertType saves the type first and commits after
                // adding the definitions; without them, the type is saved and committed directly.
                if ((json.ContainsKey("parameters") && json["parameters"] is JToken)) {
                  InsertType(json["parameters"], t, dbPower);
                } else {
                   t.Save();
                   dbPower.commit();
                }

                // The reply model is built from the saved type's id through the same context, not
                // from the in-memory object.
                return Ok(new ObjectTypeModel(t.id_type, dbPower, user));
            }
        }

        #endregion

        /// <summary>
        /// Stores a list of parameter values for an object and returns either the object's
        /// refreshed model or an error response for the caller to pass on.
        /// </summary>
        private object InsertParams(JToken p, objects o,dbPowerv2 dbPower, user_accounts user) {

             // A non-array value is reported as 500 rather than 400.
             if (!(p is JArray)) return this.Request.CreateErrorResponse(HttpStatusCode.InternalServerError, "Неверный формат запроса списка параметров");
             // An object that has never been saved is stored first, so the new data_list rows
             // refer to a persisted object.
             if (!o.Exists) o.Save();
             JArray js = (JArray)p;
                 foreach (JToken param in js)
                 {
                     if (!(param is JObject))
                         return this.Request.CreateErrorResponse(HttpStatusCode.InternalServerError, "Неверный формат запроса списка параметров");
    
                     // Items without parameter_id are skipped without any error.
                     if ((((JObject)param).ContainsKey("parameter_id") && (param["parameter_id"] is JToken)))
                     {
                         parameters par;
                         // The id is parsed as a 64-bit integer from its string form; a
                         // non-numeric id stops the loop with a 400 naming the bad value.
                         if (Int64.TryParse(param["parameter_id"].ToString(), out var id)) {
                             par = dbPower.QueryInTransaction<parameters>().FirstOrDefault(l => l.id_parameter == id);
                         }
                         else
                             return Request.CreateErrorResponse(HttpStatusCode.BadRequest, $"Не верный ID параметра {param["parameter_id"]}");
    
                         // A value is written only when the parameter exists, a value is given and
                         // the user may change the object; otherwise the item is skipped silently.
                         if (param is JObject && par != null && ((JObject)param).ContainsKey("value") && (param["value"] is JToken) && o.CanChange(user))
                         {
                            // Each value becomes a new row, so sending the same parameter twice
                            // leaves two rows rather than updating one.
                            var l = new data_list(false) {
                                 data=param["value"].ToString(),
                                 object_id=o,
                                 parameter=par,
                                 chandle_time = Session.SessParam.CurDateTime,
                                 list_date = Session.SessParam.CurDateTime
                             };
                             l.Save();
                             // Moving the session clock forward one second per row gives each
                             // value in a batch its own time. For example, three values sent at
                             // 10:00:00 are stamped 10:00:00, 10:00:01 and 10:00:02.
                             Session.SessParam.CurDateTime = Session.SessParam.CurDateTime.AddSeconds(1);
                         }
                     }
    
                 }
                 // A single commit after the loop stores every row saved above.
                 dbPower.commit();
                 return Ok(new ObjectModel(o,user));
        }
        /// <summary>
        /// Adds parameter definitions to a type. Errors are thrown as HttpResponseException, which
        /// Web API turns into the response it carries, so callers need no return value.
        /// </summary>
        private void InsertType(JToken p, objects_types t, dbPowerv2 dbPower) {

            if (!(p is JArray)) throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, "Неверный формат запроса списка параметров"));
            // A new type is saved first so its parameter rows refer to a stored type.
            if (!t.Exists) t.Save();
                foreach (var j in p) {
                    var jt = (JObject) j;
                    // Items missing name or type are skipped, so a list with no valid item still
                    // succeeds and adds nothing.
                    if (!(jt.ContainsKey("name") && jt["name"] is JToken) ||
                        !(jt.ContainsKey("type") && jt["type"] is JToken)) continue;

                  // The type text is stored as given, with no check against a set of known types.
                  var par = new parameters(false) {
                      object_type = t,
                      name= jt["name"].ToString(),
                      type = jt["type"].ToString()
                  };
                  par.Save();
                }
                // One commit after the loop stores the type, if it was new, together with every
                // definition.
                dbPower.commit();
        }
    }
}
