// Stand-in for Microsoft.Owin.Hosting.WebApp with the Microsoft.Owin.Host.HttpListener server: serves an OWIN pipeline over System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin.Builder;
using Owin;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>
        /// Runs <paramref name="startup"/> with the listener in Properties["System.Net.HttpListener"],
        /// then listens on <paramref name="url"/> (e.g. "http://+:8080"). Dispose stops the server.
        /// </summary>
        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            if (url == null)
                throw new ArgumentNullException("url");
            var listener = new HttpListener();
            var builder = new AppBuilder();
            builder.Properties[typeof(HttpListener).FullName] = listener;
            startup(builder);
            AppFunc app = builder.Build();
            listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            listener.Start();
            var server = new Server(listener, app);
            server.Accept();
            return server;
        }

        sealed class Server : IDisposable
        {
            readonly HttpListener listener;
            readonly AppFunc app;
            readonly CancellationTokenSource stopping = new CancellationTokenSource();

            public Server(HttpListener listener, AppFunc app)
            {
                this.listener = listener;
                this.app = app;
            }

            public async void Accept()
            {
                while (!stopping.IsCancellationRequested)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception) when (stopping.IsCancellationRequested)
                    {
                        return; // the listener was closed by Dispose
                    }
                    catch (HttpListenerException e)
                    {
                        Trace.TraceError("OWIN HttpListener: " + e.Message);
                        continue;
                    }
                    Task.Run(() => Serve(context));
                }
            }

            async Task Serve(HttpListenerContext context)
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                var requestHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                foreach (string name in request.Headers.AllKeys)
                    requestHeaders[name] = request.Headers.GetValues(name);
                var responseHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                // The whole answer is held in memory and sent only after the pipeline ends, with
                // Content-Length taken from it, unlike the library's HttpListener host, which
                // streams the body as it is written.
                var body = new MemoryStream();
                // owin.CallCancelled is the server's stop token here, shared by all requests, so
                // it does not fire when one client disconnects, as the library's per-request token
                // does.
                var env = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "owin.Version", "1.0" },
                    { "owin.CallCancelled", stopping.Token },
                    { "owin.RequestMethod", request.HttpMethod },
                    { "owin.RequestScheme", request.Url.Scheme },
                    { "owin.RequestPathBase", "" },
                    { "owin.RequestPath", request.Url.AbsolutePath },
                    { "owin.RequestQueryString", request.Url.Query.TrimStart('?') },
                    { "owin.RequestProtocol", "HTTP/" + request.ProtocolVersion },
                    { "owin.RequestHeaders", requestHeaders },
                    { "owin.RequestBody", request.InputStream },
                    { "owin.ResponseHeaders", responseHeaders },
                    { "owin.ResponseBody", body },
                    { "server.RemoteIpAddress", request.RemoteEndPoint.Address.ToString() },
                    { "server.RemotePort", request.RemoteEndPoint.Port.ToString() },
                    { "server.LocalIpAddress", request.LocalEndPoint.Address.ToString() },
                    { "server.LocalPort", request.LocalEndPoint.Port.ToString() },
                    { "server.IsLocal", IPAddress.IsLoopback(request.RemoteEndPoint.Address) },
                    { typeof(HttpListenerContext).FullName, context },
                };
                try
                {
                    try
                    {
                        await app(env);
                    }
                    catch (Exception e)
                    {
                        // The response is buffered, so a failed call can still be answered with a 500.
                        Trace.TraceError("OWIN request " + request.HttpMethod + " " + request.Url + " failed: " + e);
                        env["owin.ResponseStatusCode"] = 500;
                        env.Remove("owin.ResponseReasonPhrase");
                        responseHeaders.Clear();
                        body.SetLength(0);
                    }
                    object status, reason;
                    response.StatusCode = env.TryGetValue("owin.ResponseStatusCode", out status) ? (int)status : 200;
                    if (env.TryGetValue("owin.ResponseReasonPhrase", out reason) && reason != null)
                        response.StatusDescription = (string)reason;
                    foreach (var header in responseHeaders)
                        AddHeader(response, header.Key, header.Value);
                    response.ContentLength64 = body.Length;
                    body.Position = 0;
                    await body.CopyToAsync(response.OutputStream);
                    response.Close();
                }
                catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException)
                {
                    // The client went away (or the server stopped) while the answer was written.
                    Trace.TraceWarning("OWIN response to " + request.RemoteEndPoint + " not sent: " + e.Message);
                    response.Abort();
                }
            }

            static void AddHeader(HttpListenerResponse response, string name, string[] values)
            {
                switch (name.ToLowerInvariant())
                {
                    // A Transfer-Encoding the app sets is dropped, so a chunked answer from the
                    // app still goes out with a fixed length.
                    case "content-length":
                    case "transfer-encoding":
                    case "keep-alive":
                        return; // the length is set from the buffered body
                    case "content-type":
                        response.ContentType = string.Join(", ", values);
                        return;
                    case "connection":
                        if (Array.Exists(values, v => v.Equals("close", StringComparison.OrdinalIgnoreCase)))
                            response.KeepAlive = false;
                        return;
                }
                foreach (string value in values)
                    response.Headers.Add(name, value);
            }

            public void Dispose()
            {
                stopping.Cancel();
                listener.Close();
            }
        }
    }
}
