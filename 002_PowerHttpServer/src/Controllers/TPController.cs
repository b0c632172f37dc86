/*
 * Returns the list of transformer substations (ТП) as JSON and answers CORS preflight requests for
 * the same route. The GET handler opens a database context, looks up the level type whose
 * abbreviation is "ТП", and returns every postal address of that level as id/name pairs. It
 * returns 403 when the database is unreachable.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PowerExt;
using PowerHttpServer.Models;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using Unity.SelfHostWebApiOwin;

namespace PowerHttpServer.Controllers
{
    public class TPController : ApiController
    {
        /*
         * Класс предоставляет список ТП

cURL
curl -X GET http://127.0.0.1/tp
         */

        private SessionClass _session;
        public SessionClass Session { get { return _session; } set { _session = value; } }
        /// <summary>
        /// Serialized into the response by its public fields name and id.
        /// </summary>
        public struct TP
        {
            public string name;
            public int id;
        }

        /// <summary>
        /// The session arrives by constructor injection, and the cast throws InvalidCastException
        /// if an implementation other than SessionClass is supplied.
        /// </summary>
        public TPController(ISessionClass session)
        {
            _session = (SessionClass)session;
        }

        /// <summary>
        /// Handles OPTIONS preflight requests and returns an empty response whose headers list the
        /// allowed methods and headers.
        /// </summary>
        [ResponseType(typeof(void))]
        [HttpOptions]
        public object get()
        {
            HttpResponseMessage ret = Request.CreateResponse();
            ret.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            ret.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization, X-Requested-With");

            return ret;
        }

        public object Get()
        {
            using (dbPowerExtDataContext db = dbPowerExtDataContext.PowerExt(DravonexPowerHttpServer.Stg))
            {
                if (!db.IsConnected)
                    return Request.CreateResponse(HttpStatusCode.Forbidden, ErrorsModel.NewError("", "Нет подключения к БД", "Нет подключения к БД", HttpStatusCode.Forbidden));

                // The abbreviation is trimmed and upper-cased so padded or lower-case stored
                // values still match, and only a top-level type (LevelType null) is taken.
                var lvlType = db.qit_acc_LevelType.FirstOrDefault(t => t.Socr.Trim().ToUpper() == "ТП" && t.LevelType == null);
                var ret = db.qit_acc_PostAdress
                    .Where(a => a.LevelType_Id == lvlType)
                    .Select(a => new TP { id = a.Id_PostAdress, name = a.Name })
                    .ToList();

                return Request.CreateResponse(HttpStatusCode.OK, ret);
            }
        }
    }
}
