/*
 * Declares a Web API controller that has no actions, only an empty constructor.
 */
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using DevExpress.Xpo;
using PowerExt;

namespace PowerHttpServer.Controllers
{
    public class LightnessController : ApiController
    {
        public LightnessController()
        {
           
        }
    }
}
