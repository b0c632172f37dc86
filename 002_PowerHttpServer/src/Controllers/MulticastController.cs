/*
 * Answers CORS preflight (HTTP OPTIONS) requests for multicast routes. Each handler returns an
 * empty response that lists one allowed method together with OPTIONS, plus the headers
 * Content-Type, Authorization and X-Requested-With. New and adddevice allow POST, rename allows
 * PUT and delete allows DELETE. No handler reads a body or touches the session.
 */
#region using

using Dravonex;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Results;
using Unity.SelfHostWebApiOwin;
#endregion using

namespace PowerHttpServer.Controllers
{
    [SessionFilter]
    public class MulticastController : ApiController, ISession
    {
        /// <summary>
        /// The injected ISessionClass is cast to SessionClass, so any other implementation makes
        /// construction throw InvalidCastException.
        /// </summary>
        public MulticastController(ISessionClass session)
        {
            Session = (SessionClass)session;
        }
        public SessionClass Session { get; set; }
        [HttpOptions]
        [ResponseType(typeof(void))]
        public object New()
        {
            // CreateResponse with no arguments gives 200 OK, which a browser needs to see before
            // it sends the real request.
            var response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers",
                "Content-Type, Authorization, X-Requested-With");
            return response;
        }
        [HttpOptions]
        [ResponseType(typeof(void))]
        public object adddevice(string id)
        {
            var response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers",
                "Content-Type, Authorization, X-Requested-With");
            return response;
        }
        [HttpOptions]
        [ResponseType(typeof(void))]
        public object rename()
        {
            var response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "PUT, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers",
                "Content-Type, Authorization, X-Requested-With");
            return response;
        }
        [HttpOptions]
        [ResponseType(typeof(void))]
        public object delete()
        {
            var response = Request.CreateResponse();
            response.Headers.Add("Access-Control-Allow-Methods", "DELETE, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers",
                "Content-Type, Authorization, X-Requested-With");
            return response;
        }
    }
}
