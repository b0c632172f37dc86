/*
 * Serves administrative Web API endpoints: CORS preflight answers, a status query, restarts of the
 * scheduler and of the HTTP server, and launch of an external updater. Each non-OPTIONS action
 * first runs the same three-step session check and stops there on failure. They read and drive
 * process-wide state through DravonexPowerHttpServer (This, scheduleIsWork) and hold no state of
 * their own besides the session passed in through the constructor.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using MqttLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PowerExt;
using PowerHttpServer.Models;
using Unity.SelfHostWebApiOwin;
using System.Windows.Forms;

namespace PowerHttpServer.Controllers
{
    /// <summary>
    /// The actions read Session.Authority, AccessExpired and SessParam.User, so these must be
    /// populated for the current request before an action body runs.
    /// </summary>
    [SessionFilter()]
    public class AdminController : ApiController, ISession
    {
        public SessionClass Session { get; set; }
        public AdminController(ISessionClass session)
        {
            // The hard cast requires the injected ISessionClass to be a SessionClass; any other
            // implementation throws InvalidCastException when the controller is built.
            Session = (SessionClass)session;
        }

        #region OPTIONS

        /// <summary>
        /// Preflight handler: answers with an empty 200 response whose headers list the methods and
        /// request headers the route accepts; no session check is made here.
        /// </summary>
        [Route("api/admin/state")]
        [HttpOptions]
        public object state()
        {
            var response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [Route("api/admin/profiles")]
        [HttpOptions]
        public object profiles()
        {
            var response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        /// <summary>
        /// Advertises POST and PUT for this route, unlike the GET-only routes above.
        /// </summary>
        [HttpOptions]
        [Route("api/admin/loradevice")]
        public object regdevice()
        {
            var response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "POST, PUT, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions]
        [Route("api/admin/loranode")]
        public object regnode()
        {
            var response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "POST, PUT, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }


        /// <summary>
        /// The two restart routes advertise POST only, matching the HttpPost actions below.
        /// </summary>
        [HttpOptions]
        [Route("api/admin/scheduler_restart")]
        public object scheduler_restart()
        {
            var response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        [HttpOptions]
        [Route("api/admin/server_restart")]
        public object server_restart()
        {
            var response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");
            return response;
        }

        #endregion

        #region HTTP GET

        [Route("api/admin/state")]
        [HttpGet]
        public object State()
        {
            // Order matters: an expired token also has Authority false, so the expired test runs
            // first to give its own message. The role test comes last because it dereferences
            // SessParam.User, which is read only once Authority is true. A wrong role also gets
            // 401, not 403.
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", "")); // Просроченный токен
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", "")); // Невалидный токен
            if (Session.SessParam.User.User_Type != UserRole.Администратор)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Недоступно для пользователя", "")); // Недоступно для роли

            // Both flags come from static server state, so the reply describes the whole process,
            // not this session.
            var mqttIsWork = DravonexPowerHttpServer.scheduleIsWork;
            var serverIsWork = DravonexPowerHttpServer.This.IsWorking;

            return Request.CreateResponse(
                HttpStatusCode.OK,
                new
                {
                    server = serverIsWork,
                    mqtt = mqttIsWork
                });
        }

        #endregion

        #region HTTP POST

        [HttpPost]
        [Route("api/admin/scheduler_restart")]
        public object Scheduler_Restart()
        {
            // Same three-step check as in State, in the same order and for the same reason.
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", "")); // Просроченный токен
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", "")); // Невалидный токен
            if (Session.SessParam.User.User_Type != UserRole.Администратор)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Недоступно для пользователя", "")); // Недоступно для роли

            // RunScheduler is called without first looking at whether the scheduler already runs.
            DravonexPowerHttpServer.This.RunScheduler();

            // The request thread is blocked for 1.5 s before scheduleIsWork is read, so the
            // reported flag is its value after that pause rather than right after RunScheduler
            // returns.
            System.Threading.Thread.Sleep(1500);

            var mqttIsWork = DravonexPowerHttpServer.scheduleIsWork;

            return Request.CreateResponse(HttpStatusCode.OK, new { mqtt = mqttIsWork});
        }

        [HttpPost]
        [Route("api/admin/server_restart")]
        public object Server_Restart()
        {
            // Same session and role check as the other actions.
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", "")); // Просроченный токен
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", "")); // Невалидный токен
            if (Session.SessParam.User.User_Type != UserRole.Администратор)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Недоступно для пользователя", "")); // Недоступно для роли

            // The running server is stopped and started again after this answer has gone out, since
            // stopping closes the listener that carries this request.
            System.Threading.Tasks.Task.Delay(500).ContinueWith(t => { DravonexPowerHttpServer.This.Stoping(); DravonexPowerHttpServer.This.Start(); });

            // These flags are read before the delayed Stoping/Start runs, so they describe the
            // server as it was when the request arrived. A later call to api/admin/state shows the
            // state after the restart.
            var mqttIsWork = DravonexPowerHttpServer.scheduleIsWork;
            var serverIsWork = DravonexPowerHttpServer.This.IsWorking;

            return Request.CreateResponse(HttpStatusCode.OK, new { server = serverIsWork, mqtt = mqttIsWork });
        }

        [HttpPatch]
        [Route("api/admin/upgrade")]
        public object Upgrade()
        {
            // Same session and role check as the other actions.
            if (!Session.Authority && Session.AccessExpired)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Просроченный токен", "")); // Просроченный токен
            if (!Session.Authority)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Невалидный токен", "")); // Невалидный токен
            if (Session.SessParam.User.User_Type != UserRole.Администратор)
                return Request.CreateResponse(HttpStatusCode.Unauthorized, ServerErrorsModel.NewAuthError("Недоступно для пользователя", "")); // Недоступно для роли

            DateTime version_date;
            string version, url;
            // GetUpdateVersion fills the date, version and url, and only url is passed on. When it
            // reports no update the action answers 404 and nothing is started.
            if (AboutBox.GetUpdateVersion(out version_date, out version, out url))
            {
                // Updater.exe is looked up in the application's startup folder and gets the update
                // url and this process's id. Process.Start does not wait, so Ok is returned while
                // the updater runs on its own.
                System.Diagnostics.Process.Start(
                    System.IO.Path.Combine(
                        System.Windows.Forms.Application.StartupPath, "Updater.exe"),
                    "-url:" + url +" -pid:" + System.Diagnostics.Process.GetCurrentProcess().Id.ToString()
                     );
            }
            else
                return this.NotFound();

            return Ok();
        }

        #endregion
    }
}
