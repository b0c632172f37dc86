/*
 * Serves the v2 user-account API: account listing, permission types and per-user or all-user
 * permission lists, plus OPTIONS handlers that answer preflight requests with allowed methods and
 * headers. Each GET handler checks the session first, returning 401 with an expired- or
 * invalid-token error, then 403 unless the caller passes its role check. Data handlers open a
 * dbPowerv2 from server settings, query in a transaction and build the JSON before disposing it;
 * get_perm_4_user is shared by both permission-list handlers.
 */
using DevExpress.Xpo;
using Newtonsoft.Json.Linq;
using PowerExt;
using PowerHttpServer.Models;
using SQLDriver2;
using SQLDriver2.DravonexDataModelCode;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Unity.SelfHostWebApiOwin;


namespace PowerHttpServer.Controllers.v2
{
    /// <summary>
    /// Аккаунты пользователей
    /// </summary>
    [SessionFilter]
    [RoutePrefix("apiv2")]
    public class UsersController : ApiController, ISession
    {
        /// <summary>
        /// Set by the constructor from the injected session; every GET handler reads its authority
        /// flags and the caller's user from it.
        /// </summary>
        public SessionClass Session { get; set; }

        public UsersController(SessionClass session)
        {
            this.Session = session;
        }

        [HttpOptions, Route("users")]
        [Route("users/{id}")]
        public object users(int? id = null)
        {
            // Empty 200 response carrying only the allowed methods and headers for the users and
            // users/{id} routes; id is not used.
            var response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions, Route("users/permission/types")]
        public object users_perm_type()
        {
            // Only GET is advertised here because permission types are read-only.
            var response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions]
        [Route("users/permission")]
        [Route("users/{id:int}/permissions")]
        [Route("users/all/permissions")]
        public object users_perm(int? id = null)
        {
            var response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        /// <summary>
        /// Список аккаунтов
        /// </summary>
        [HttpGet, Route("users")]
        public object Get()
        {
            // The token check comes first, so an unauthenticated caller gets 401 and never the 403
            // below; AccessExpired only picks which message is sent.
            if (!Session.Authority)
                return
                    Session.AccessExpired ? Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"))
                    : Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));

            // Listing is limited to callers whose account_type is 3; any other caller,
            // Администратор included, gets 403.
            if(Session.SessParam.User.account_type != 3)
                 return Request.CreateErrorResponse(HttpStatusCode.Forbidden, "Недостаточно прав");

            using (var db = new dbPowerv2((dbPowerv2.ServerTypes)DravonexPowerHttpServer.Stg.SType, DravonexPowerHttpServer.Stg.Storage))
            {
                // ToList runs the query while db is still open, so the result does not depend on
                // db after the using block disposes it. Enum.GetName gives null for an
                // account_type with no UserRole member, so role is then null.
                var users = db.QueryInTransaction<SQLDriver2.user_accounts>().Select(
                    u =>
                        new JObject(new JProperty("id", u.id), new JProperty("login", u.Login),
                            new JProperty("role_id", u.account_type),
                            new JProperty("role", Enum.GetName(typeof(UserRole), u.account_type)))).ToList();

                return users;
            }
        }


        [HttpGet, Route("users/permission/types")]
        public object PermissionsTypes()
        {
            if (!Session.Authority)
                return
                    Session.AccessExpired ? Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"))
                    : Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));

            // Here either account_type 3 or User_Type Администратор is enough.
            if (Session.SessParam.User.account_type != 3 && Session.SessParam.User.User_Type != UserRole.Администратор)
                return Request.CreateErrorResponse(HttpStatusCode.Forbidden, "Недостаточно прав");


            // One entry per Type_Permission member, pairing its name with its integer value; no
            // database access is needed.
            var types = Enum.GetValues(typeof(SQLDriver2.Type_Permission));
            var perms = new JArray();
            foreach (SQLDriver2.Type_Permission type in types)
            {
                perms.Add(new JObject(
                    new JProperty("name", type.ToString()),
                    new JProperty("permission_type", (int)type))
                );
            }
            return perms;
        }

        [HttpGet, Route("users/{id:int}/permissions")]
        public object Permissions(int id)
        {

            if (!Session.Authority)
                return
                    Session.AccessExpired ? Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"))
                    : Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));
            // Account_type 3 may read any id, an Администратор only its own, everyone else gets
            // 403. For example, an Администратор with id 5 asking for id 7 is refused.
            if (Session.SessParam.User.account_type != 3 && !(id == Session.SessParam.User.id && Session.SessParam.User.User_Type == UserRole.Администратор))
                return Request.CreateErrorResponse(HttpStatusCode.Forbidden, "Недостаточно прав");



            using (var db = new dbPowerv2((dbPowerv2.ServerTypes)DravonexPowerHttpServer.Stg.SType, DravonexPowerHttpServer.Stg.Storage))
            {
                // The access check runs before this lookup, so only callers allowed to read the id
                // can learn that it does not exist.
                var user = db.QueryInTransaction<SQLDriver2.user_accounts>().FirstOrDefault(u => u.id == id);
                if (user == null)
                    return Request.CreateErrorResponse(HttpStatusCode.NotFound, "Не найден аккаунт по id");

                var json_list_perm = get_perm_4_user(user);
                return json_list_perm;
            }


        }

        /// <summary>
        /// Loads the user's permissions through the user's own session, groups them by
        /// type_permission and emits one object per group with the type name, its number and that
        /// group's PermissionModel list. Two permissions of type A and one of type B give two
        /// entries; a user with none gets an empty array.
        /// </summary>
        private JArray get_perm_4_user(SQLDriver2.user_accounts user)
        {
            var perms_q = user.Session.QueryInTransaction<SQLDriver2.permissions>().Where(p => p.User == user);
            var perms = perms_q.GroupBy(p => p.type_permission).ToList();
            var json_list_perm = new JArray();
            foreach (var perm in perms)
            {
                // If perm.Key matches no Type_Permission member, ToString yields the number itself
                // as the name.
                json_list_perm.Add(new JObject(new JProperty("name_permission_type", ((SQLDriver2.Type_Permission)perm.Key).ToString()),
                    new JProperty("permission_type", perm.Key),
                    new JProperty("permissions", perm.Select(p => JObject.FromObject(new PowerHttpServer.Models.PermissionModel(p))).ToArray())));
            }
            return json_list_perm;

        }

        [HttpGet, Route("users/all/permissions")]
        public object AllPermissions()
        {

            if (!Session.Authority)
                return
                    Session.AccessExpired ? Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"))
                    : Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));
            // Unlike the single-user route, an Администратор cannot use this one; only
            // account_type 3 passes.
            if (Session.SessParam.User.account_type != 3)
                return Request.CreateErrorResponse(HttpStatusCode.Forbidden, "Недостаточно прав");


            using (var db = new dbPowerv2((dbPowerv2.ServerTypes)DravonexPowerHttpServer.Stg.SType, DravonexPowerHttpServer.Stg.Storage))
            {
                var json = new JArray();
                var users_q = db.QueryInTransaction<SQLDriver2.user_accounts>();
                // Each user triggers its own permission query in get_perm_4_user, so the work
                // grows with the number of accounts.
                foreach (var user in users_q)
                {
                    var json_user_perms = new JObject(
                        new JProperty("login", user.Login),
                        new JProperty("id", user.id),
                        new JProperty("user_permissions", get_perm_4_user(user)));
                    json.Add(json_user_perms);
                }

                // The array is fully built before the using block ends, so nothing reads db after
                // disposal.
                return json;
            }

        }

        [HttpGet, Route("users/permissions")]
        public object Permissions()
        {
            if (!Session.Authority)
                return
                    Session.AccessExpired ? Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен"))
                    : Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен"));

            if (Session.SessParam.User.account_type != 3 && Session.SessParam.User.User_Type != UserRole.Администратор)
                return Request.CreateErrorResponse(HttpStatusCode.Forbidden, "Недостаточно прав");

            // Delegates with the caller's own id, which re-runs the token and role checks and
            // gives 404 if the account is gone.
            return Permissions(Session.SessParam.User.id);
        }
    }
}
