/*
 * Answers the browser's CORS preflight for the real-time routes and holds the injected session. It
 * declares OPTIONS actions only. api/rt with an optional id advertises GET and POST, while
 * api/rt/load advertises POST alone. Each reply names Content-Type, Authorization and
 * X-Requested-With as allowed request headers.
 */
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using Newtonsoft.Json;
using PowerExt;
using PowerHttpServer.Models;
using System;
using System.Data.SqlClient;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Web.Http;
using System.Web.Http.Description;
using System.Xml.Linq;
using Unity.SelfHostWebApiOwin;

namespace PowerHttpServer.Controllers
{
    [SessionFilter()] // инициирует новую сессию
    public class RTController : ApiController,ISession
    {
        public SessionClass Session { get; set; }

        /// <summary>
        /// Unlike the other controllers, this one takes the session as SessionClass directly, with
        /// no cast.
        /// </summary>
        public RTController(SessionClass session)
        {
            Session = session;
        }


        [Route("api/rt/{id?}")]
        [HttpOptions]
        public dynamic post()
        {
            var responseMessage = Request.CreateResponse();
            responseMessage.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            responseMessage.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");// разрешаем доступ к API из js 
            return responseMessage;
        }
        [Route("api/rt/load")]
        [HttpOptions]
        public dynamic load()
        {
            var responseMessage = Request.CreateResponse();
            responseMessage.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
            responseMessage.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");// разрешаем доступ к API из js 
            return responseMessage;
        }

    }
}
