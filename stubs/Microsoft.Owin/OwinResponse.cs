// Stand-in for Microsoft.Owin.IOwinResponse / OwinResponse (Microsoft.Owin): the response keys of an OWIN environment.
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Owin
{
    public interface IOwinResponse
    {
        int StatusCode { get; set; }
        string ReasonPhrase { get; set; }
        IDictionary<string, string[]> Headers { get; }
        Stream Body { get; set; }
    }

    public class OwinResponse : IOwinResponse
    {
        readonly IDictionary<string, object> env;

        public OwinResponse(IDictionary<string, object> environment)
        {
            env = environment;
        }

        public int StatusCode
        {
            get { object v; return env.TryGetValue("owin.ResponseStatusCode", out v) && v is int ? (int)v : 200; }
            set { env["owin.ResponseStatusCode"] = value; }
        }

        public string ReasonPhrase
        {
            get { object v; return env.TryGetValue("owin.ResponseReasonPhrase", out v) ? v as string : null; }
            set { env["owin.ResponseReasonPhrase"] = value; }
        }

        /// <summary>
        /// Headers is a plain dictionary in this stub, whereas Microsoft.Owin gives an
        /// IHeaderDictionary.
        /// </summary>
        public IDictionary<string, string[]> Headers
        {
            get { object v; return env.TryGetValue("owin.ResponseHeaders", out v) ? v as IDictionary<string, string[]> : null; }
        }

        public Stream Body
        {
            get { object v; return env.TryGetValue("owin.ResponseBody", out v) ? v as Stream : null; }
            set { env["owin.ResponseBody"] = value; }
        }
    }
}
