// Stand-in for Microsoft.Owin.IOwinRequest / OwinRequest (Microsoft.Owin): the request keys of an OWIN environment.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Microsoft.Owin
{
    public interface IOwinRequest
    {
        string Method { get; }
        string Scheme { get; }
        string Host { get; }
        /// <summary>Path below PathBase, as it stands in the URL (escaped).</summary>
        string Path { get; }
        string PathBase { get; }
        /// <summary>Query string without the leading '?'.</summary>
        string QueryString { get; }
        Uri Uri { get; }
        IDictionary<string, string[]> Headers { get; }
        Stream Body { get; }
        string RemoteIpAddress { get; }
        CancellationToken CallCancelled { get; }
    }

    public class OwinRequest : IOwinRequest
    {
        readonly IDictionary<string, object> env;

        public OwinRequest(IDictionary<string, object> environment)
        {
            env = environment;
        }

        T Get<T>(string key)
        {
            object value;
            return env.TryGetValue(key, out value) && value is T ? (T)value : default(T);
        }

        public string Method { get { return Get<string>("owin.RequestMethod"); } }
        public string Scheme { get { return Get<string>("owin.RequestScheme"); } }
        /// <summary>
        /// Host, PathBase, Path and QueryString are plain strings in this stub, whereas
        /// Microsoft.Owin gives HostString, PathString and QueryString values.
        /// </summary>
        public string PathBase { get { return Get<string>("owin.RequestPathBase") ?? ""; } }
        public string Path { get { return Get<string>("owin.RequestPath") ?? ""; } }
        public string QueryString { get { return Get<string>("owin.RequestQueryString") ?? ""; } }
        public IDictionary<string, string[]> Headers { get { return Get<IDictionary<string, string[]>>("owin.RequestHeaders"); } }
        public Stream Body { get { return Get<Stream>("owin.RequestBody"); } }
        public string RemoteIpAddress { get { return Get<string>("server.RemoteIpAddress"); } }
        public CancellationToken CallCancelled { get { return Get<CancellationToken>("owin.CallCancelled"); } }

        public string Host
        {
            get
            {
                string[] host;
                if (Headers != null && Headers.TryGetValue("Host", out host) && host.Length > 0)
                    return host[0];
                return Get<string>("server.LocalIpAddress") + ":" + Get<string>("server.LocalPort");
            }
        }

        public Uri Uri
        {
            get { return new Uri(Scheme + "://" + Host + PathBase + Path + (QueryString.Length > 0 ? "?" + QueryString : "")); }
        }
    }
}
