// Stand-in for SqueezeMe (OWIN response compression): UseCompression gzips or deflates answers by the caller's Accept-Encoding.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;
using Owin;

namespace SqueezeMe
{
    public static class CompressionExtensions
    {
        public static IAppBuilder UseCompression(this IAppBuilder app)
        {
            return app.Use(typeof(CompressionMiddleware));
        }
    }

    public class CompressionMiddleware : OwinMiddleware
    {
        public CompressionMiddleware(OwinMiddleware next) : base(next)
        {
        }

        /// <summary>"gzip" or "deflate" (gzip first) when the caller accepts it, else null.</summary>
        static string ChooseEncoding(IDictionary<string, string[]> headers)
        {
            string[] values;
            if (headers == null || !headers.TryGetValue("Accept-Encoding", out values))
                return null;
            var accepted = new List<string>();
            foreach (string[] part in values.SelectMany(v => v.Split(',')).Select(v => v.Split(';')))
            {
                double q = 1;
                foreach (string[] param in part.Skip(1).Select(p => p.Split('=')))
                    if (param.Length == 2 && param[0].Trim() == "q")
                        double.TryParse(param[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out q);
                if (q > 0)
                    accepted.Add(part[0].Trim().ToLowerInvariant());
            }
            return accepted.Contains("gzip") || accepted.Contains("*") ? "gzip" : accepted.Contains("deflate") ? "deflate" : null;
        }

        public override async Task Invoke(IOwinContext context)
        {
            string encoding = ChooseEncoding(context.Request.Headers);
            if (encoding == null)
            {
                await Next.Invoke(context);
                return;
            }
            Stream original = context.Response.Body;
            var plain = new MemoryStream();
            context.Response.Body = plain;
            try
            {
                await Next.Invoke(context);
            }
            finally
            {
                context.Response.Body = original;
            }
            IDictionary<string, string[]> headers = context.Response.Headers;
            plain.Position = 0;
            if (plain.Length == 0 || headers.ContainsKey("Content-Encoding"))
            {
                await plain.CopyToAsync(original);
                return;
            }
            headers["Content-Encoding"] = new[] { encoding };
            headers.Remove("Content-Length");
            using (Stream packer = encoding == "gzip"
                ? (Stream)new GZipStream(original, CompressionMode.Compress, true)
                : new DeflateStream(original, CompressionMode.Compress, true))
                await plain.CopyToAsync(packer);
        }
    }
}
