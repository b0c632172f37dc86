// Stand-in for Microsoft.Owin.Cors (CorsOptions, CorsMiddleware) and Owin.CorsExtensions.UseCors: CORS for the whole pipeline.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Cors;

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        /// <summary>Any origin, method and header, with credentials.</summary>
        public static readonly CorsOptions AllowAll = new CorsOptions
        {
            AllowAnyOrigin = true,
            AllowAnyMethod = true,
            AllowAnyHeader = true,
            SupportsCredentials = true
        };

        /// <summary>
        /// These four flags replace the library's CorsPolicy and PolicyProvider, so the stub has no
        /// lists of allowed origins, methods or headers.
        /// </summary>
        public bool AllowAnyOrigin { get; set; }
        public bool AllowAnyMethod { get; set; }
        public bool AllowAnyHeader { get; set; }
        public bool SupportsCredentials { get; set; }
    }

    /// <summary>
    /// Answers a preflight (OPTIONS with Origin and Access-Control-Request-Method) itself; on any other
    /// request with an Origin it adds the allow headers and passes the request on.
    /// </summary>
    public class CorsMiddleware : OwinMiddleware
    {
        readonly CorsOptions options;

        public CorsMiddleware(OwinMiddleware next, CorsOptions options) : base(next)
        {
            this.options = options;
        }

        static string Header(IDictionary<string, string[]> headers, string name)
        {
            string[] values;
            return headers != null && headers.TryGetValue(name, out values) ? string.Join(",", values) : null;
        }

        public override Task Invoke(IOwinContext context)
        {
            IDictionary<string, string[]> request = context.Request.Headers;
            string origin = Header(request, "Origin");
            // With AllowAnyOrigin false, every request goes on without CORS headers, whereas the
            // library checks the origin against the policy's list.
            if (origin == null || !options.AllowAnyOrigin)
                return Next.Invoke(context);

            IDictionary<string, string[]> response = context.Response.Headers;
            response["Access-Control-Allow-Origin"] = new[] { options.SupportsCredentials ? origin : "*" };
            if (options.SupportsCredentials)
                response["Access-Control-Allow-Credentials"] = new[] { "true" };

            string method = Header(request, "Access-Control-Request-Method");
            if (!string.Equals(context.Request.Method, "OPTIONS", StringComparison.OrdinalIgnoreCase) || method == null)
                return Next.Invoke(context);

            if (options.AllowAnyMethod)
                response["Access-Control-Allow-Methods"] = new[] { method };
            string headers = Header(request, "Access-Control-Request-Headers");
            if (options.AllowAnyHeader && !string.IsNullOrEmpty(headers))
                response["Access-Control-Allow-Headers"] = new[] { headers };
            context.Response.StatusCode = 200;
            return Task.FromResult(0);
        }
    }
}

namespace Owin
{
    public static class CorsExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            return app.Use(typeof(CorsMiddleware), options);
        }
    }
}
