// Stand-in for Owin.IAppBuilder (the Owin package): the start-up's view of the pipeline being built.
using System.Collections.Generic;

namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>Server and host values shared with the start-up (e.g. "System.Net.HttpListener").</summary>
        IDictionary<string, object> Properties { get; }

        /// <summary>
        /// Adds a middleware: a Func&lt;AppFunc, AppFunc&gt;, or a Type built with the next part first
        /// and then <paramref name="args"/>.
        /// </summary>
        IAppBuilder Use(object middleware, params object[] args);
    }
}
