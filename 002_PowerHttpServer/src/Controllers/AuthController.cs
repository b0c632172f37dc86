/*
 * Issues and renews bearer tokens from a JSON body whose data holds an attributes map. A POST to
 * token reads username and password, asks AuthUser.CreateSession to check them, and keeps the
 * session in the process-wide DravonexPowerHttpServer.SessionsList, reusing an entry with the same
 * login and remote address. A POST to refresh-token looks a session up in that same list by its
 * refresh GUID and renews its tokens. Two OPTIONS actions answer the browser's CORS preflight for
 * these routes. Both POST actions reply with access_token, refresh_token, token_type Bearer and
 * expires_in.
 */
using Microsoft.Owin;
using Newtonsoft.Json;
using PowerExt;
using PowerHttpServer.Models;
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Web.Http;
using System.Web.Http.Description;
using Unity.SelfHostWebApiOwin;

namespace PowerHttpServer.Controllers
{
    [SessionFilter()] // инициирует новую сессию
    public class AuthController : ApiController, ISession
    {
        private SessionClass _session;

        public SessionClass Session { get { return _session; } set { _session = value; } }
            
        /// <summary>
        /// The injected session is cast to SessionClass, so an ISessionClass of any other type
        /// makes the explicit cast throw InvalidCastException.
        /// </summary>
        public AuthController(ISessionClass session)
        {
            _session = (SessionClass)session;
        }
        /// <summary>
        /// Answers the CORS preflight for token by naming the methods and request headers a browser
        /// script may use.
        /// </summary>
        [HttpOptions, ResponseType(typeof(void))]
        public dynamic token()
        {
            var responseMessage = Request.CreateResponse();
            responseMessage.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
            responseMessage.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");// разрешаем доступ к API из js 
            return responseMessage;
        }
       
        /// <summary>
        /// Gives the same preflight answer under the refresh-token action name.
        /// </summary>
        [HttpOptions, ActionName("refresh-token"), ResponseType(typeof(void))]
        public dynamic Refresh_token()
        {
            var responseMessage = Request.CreateResponse();
            responseMessage.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
            responseMessage.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");// разрешаем доступ к API из js 
            return responseMessage;
        }
        /// <summary>
        /// Авторизация. Принимает "username" и "password"
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [ActionName("token")]
        public dynamic Token()
        {
            // Blocks until the body is read, and an empty body is rejected before any JSON
            // parsing.
            var content = Request.Content.ReadAsStringAsync().Result;
            if (String.IsNullOrEmpty(content))
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, ServerErrorsModel.NewError("Пустой контент"));
            }
            RequestModel model;
            try
            {
                // Any parse failure becomes a 400. A body of the JSON literal null yields a null
                // model, which the next check catches.
                model = (RequestModel)JsonConvert.DeserializeObject(content, typeof(RequestModel));
            }
            catch (Exception exc)
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, ServerErrorsModel.NewError("Контент неправильного вида"));
            }
            var login = new LoginViewModel();
            if (model?.Data == null || !model.Data.ContainsKey("attributes"))
                return Request.CreateResponse(HttpStatusCode.BadRequest, ServerErrorsModel.NewError("Нет атрибутов"));

            if (!model.Data["attributes"].ContainsKey("username") || !model.Data["attributes"].ContainsKey("password"))
                return Request.CreateResponse(HttpStatusCode.BadRequest, ServerErrorsModel.NewError("Нет атрибутов"));
            // Both values are taken as given, and only the later session match compares the
            // username in lower case.
            login.Username = model.Data["attributes"]["username"];
            login.Password = model.Data["attributes"]["password"];

            // A null session covers both an unknown user and a wrong password, so the 403 does not
            // say which.
            var session = AuthUser.CreateSession(login);
            if (session == null)
                return Request.CreateResponse(HttpStatusCode.Forbidden, ErrorsModel.NewError("user", "Ошибка аккаунта",
                    "Пользователь не существует или неправильный пароль.", HttpStatusCode.Forbidden)); //403 error

            if (Request.Properties.ContainsKey("MS_OwinContext"))
            {
                // Under OWIN hosting the client's address is stored on the session. Otherwise
                // RemoteIp keeps whatever CreateSession set, and the match below compares that
                // value.
                session.RemoteIp = ((OwinContext)Request.Properties["MS_OwinContext"]).Request.RemoteIpAddress;
            }

            // Looks for a session with the same login, compared in lower case, from the same
            // address. For example, a login as ADMIN finds an earlier admin session from the same
            // address.
            var oldSess = DravonexPowerHttpServer.SessionsList.Find(s => s.User.Login.ToLower() == login.Username.ToLower() && s.RemoteIp == session.RemoteIp);
            // A match bound to a different database (Stg.DBInfo.id) is dropped, so the new login
            // starts a fresh session instead of reusing it.
            if (oldSess!=null && oldSess.Stg.DBInfo.id != session.Stg.DBInfo.id)
            {
                DravonexPowerHttpServer.SessionsList.Remove(oldSess);
                oldSess = null;
            }
            // When a match remains, that object stays in the list and only takes the new tokens,
            // so the reply below reads the new pair from it.
            if (oldSess == null)
            {
                DravonexPowerHttpServer.SessionsList.Add(session);
                oldSess = session;
                var date=DateTime.Now;
                // Purges every stored session whose refresh expiry has passed, for any user. This
                // purge runs only when a new session is added.
                DravonexPowerHttpServer.SessionsList.RemoveAll(u => u.Tokens.expire_refresh < date);
                // Records the connection, with login and address, through a context opened on the
                // server's own storage settings.
                using (var context = dbPowerExtDataContext.PowerExt(DravonexPowerHttpServer.Stg))
                {
                    var apil = new api_logging(context) { date_send = DateTime.Now, data=String.Format("Подключен пользователь {0} ip:{1}",oldSess.User.Login,oldSess.RemoteIp)};
                    context.CommitChanges();
                }
            }
            else
                oldSess.Tokens = session.Tokens;

            // expires_in is the constant 7200 (60 * 120) and is not read from the session's
            // tokens.
            ResponseModel r = new ResponseModel {
                { "access_token", oldSess.Tokens.Access_token.ToString()}, { "expires_in", (60 * 120).ToString() }, { "token_type", "Bearer" }, 
                { "refresh_token", oldSess.Tokens.Refresh_token.ToString() }
            };
            return Ok(r);
        }
        /// <summary>
        /// по refresh id выдает новые токены
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [ActionName("refresh-token")]
        public dynamic refresh_token()
        {
            var content = Request.Content.ReadAsStringAsync().Result;
            if (String.IsNullOrEmpty(content))
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, ServerErrorsModel.NewError("Пустой контент"));
            }
            RequestModel model;
            try
            {
                model = (RequestModel)JsonConvert.DeserializeObject(content, typeof(RequestModel));
            }
            catch (Exception exc)
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, ServerErrorsModel.NewError("Контент неправильного вида"));
            }
            var login = new LoginViewModel();
            if (model?.Data == null || !model.Data.ContainsKey("attributes"))
                return Request.CreateResponse(HttpStatusCode.BadRequest, ServerErrorsModel.NewError("Нет атрибутов"));

            // Only refresh_token is required here, and no username or password is read.
            if (!model.Data["attributes"].ContainsKey("refresh_token"))
                return Request.CreateResponse(HttpStatusCode.BadRequest, ServerErrorsModel.NewError("Нет атрибутов"));
            // A value that is not a GUID is a token that cannot be found.
            Guid refr;
            if (!Guid.TryParse(model.Data["attributes"]["refresh_token"], out refr))
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Не найден токен")); //Unauthorized 401
            // Searches all stored sessions for this refresh GUID, so a session already purged at
            // some login is not found.
            var a = DravonexPowerHttpServer.SessionsList.Find(s => s.Tokens.Refresh_token == refr);
            if (a == null)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Не найден токен")); //Unauthorized 401
            // An expired session is refused here but stays in the list until the purge in Token
            // removes it.
            if (a.Tokens.expire_refresh < DateTime.Now)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен")); //Unauthorized 401
            // RefreshTokens renews the tokens on the stored session itself, so the reply reads the
            // new values from it.
            a.RefreshTokens();

            ResponseModel r = new ResponseModel();
            r.Add("access_token", a.Tokens.Access_token.ToString());
            r.Add("expires_in", (60 * 120).ToString());
            r.Add("token_type", "Bearer");
            r.Add("refresh_token", a.Tokens.Refresh_token.ToString());
            return Ok(r);
        }
    }
}
