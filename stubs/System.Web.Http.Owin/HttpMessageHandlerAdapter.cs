// Stand-in for System.Web.Http.Owin.HttpMessageHandlerAdapter and Owin.WebApiAppBuilderExtensions.UseWebApi (Microsoft.AspNet.WebApi.Owin): hands OWIN requests to the Web API HttpServer.
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Hosting;
using System.Web.Http.Owin;
using Microsoft.Owin;

namespace System.Web.Http.Owin
{
    public class HttpMessageHandlerAdapter : OwinMiddleware
    {
        readonly HttpMessageInvoker invoker;
        readonly IHostBufferPolicySelector bufferPolicy;

        public HttpMessageHandlerAdapter(OwinMiddleware next, HttpMessageHandler handler, IHostBufferPolicySelector bufferPolicy) : base(next)
        {
            invoker = new HttpMessageInvoker(handler, false);
            this.bufferPolicy = bufferPolicy;
        }

        public override async Task Invoke(IOwinContext context)
        {
            IOwinRequest owinRequest = context.Request;
            Stream body = owinRequest.Body ?? Stream.Null;
            if (bufferPolicy.UseBufferedInputStream(context))
            {
                var copy = new MemoryStream();
                await body.CopyToAsync(copy);
                copy.Position = 0;
                body = copy;
            }
            using (var request = new HttpRequestMessage(new HttpMethod(owinRequest.Method), owinRequest.Uri))
            {
                request.Content = new StreamContent(body);
                foreach (var header in owinRequest.Headers)
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                request.Properties["MS_OwinContext"] = context as OwinContext ?? new OwinContext(context.Environment);

                // A 404 that no route matched is written out here like any other answer, so the
                // next middleware never runs. The library's adapter instead hands a request that
                // no route matched on to the next OWIN component.
                using (HttpResponseMessage response = await invoker.SendAsync(request, owinRequest.CallCancelled))
                {
                    IOwinResponse owinResponse = context.Response;
                    owinResponse.StatusCode = (int)response.StatusCode;
                    owinResponse.ReasonPhrase = response.ReasonPhrase;
                    HttpContent content = response.Content;
                    if (content != null && bufferPolicy.UseBufferedOutputStream(response))
                        await content.LoadIntoBufferAsync();
                    foreach (var header in response.Headers)
                        owinResponse.Headers[header.Key] = header.Value.ToArray();
                    if (content == null)
                        return;
                    foreach (var header in content.Headers)
                        owinResponse.Headers[header.Key] = header.Value.ToArray();
                    await content.CopyToAsync(owinResponse.Body);
                }
            }
        }
    }
}

namespace Owin
{
    public static class WebApiAppBuilderExtensions
    {
        /// <summary>
        /// Serves <paramref name="configuration"/> through a Web API HttpServer; the buffer policy
        /// comes from its services (the dependency resolver first), else OwinBufferPolicySelector.
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            IHostBufferPolicySelector bufferPolicy = configuration.Services.GetHostBufferPolicySelector() ?? new OwinBufferPolicySelector();
            return builder.Use(typeof(HttpMessageHandlerAdapter), new HttpServer(configuration), bufferPolicy);
        }
    }
}
