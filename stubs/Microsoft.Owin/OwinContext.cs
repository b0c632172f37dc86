// Stand-in for Microsoft.Owin.IOwinContext / OwinContext (Microsoft.Owin): typed access to an OWIN environment.
using System.Collections.Generic;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IDictionary<string, object> Environment { get; }
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
    }

    public class OwinContext : IOwinContext
    {
        public OwinContext(IDictionary<string, object> environment)
        {
            // This stub accepts a null environment, whereas Microsoft.Owin's OwinContext throws
            // ArgumentNullException.
            Environment = environment;
            Request = new OwinRequest(environment);
            Response = new OwinResponse(environment);
        }

        public IDictionary<string, object> Environment { get; private set; }
        public IOwinRequest Request { get; private set; }
        public IOwinResponse Response { get; private set; }
    }
}
