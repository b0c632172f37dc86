/*
 * Self-hosts the Web API over OWIN with a Unity container that is built once, lazily. StartServer
 * resolves Startup from the container and passes Configuration to WebApp.Start, which sets up the
 * listener, dependency resolver, exception handler, a Unity-backed filter provider, routes,
 * compression, CORS and Web API, in that order. The container is filled by scanning loaded
 * assemblies whose names start with "PowerHttpServer" for the two lifetime attributes.
 * MyExceptionHandler and LoggingMiddleware report errors through DravonexPowerHttpServer.Feedback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using Microsoft.Owin.Hosting;
using Owin;
using Unity;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Hosting;
using System.Web.Http.Owin;
using Microsoft.Owin.Logging;
using Unity.RegistrationByConvention;
using System.Net;
using System.Threading.Tasks;
using System.Net.Http;
using System.Web.Http.Controllers;
using Microsoft.Owin;
using System.Threading;
using Microsoft.Owin.Cors;
using System.Diagnostics;
using System.Web.Http.Routing;
using System.Web.Http.Dependencies;
using System.Web.Http.Filters;
using SqueezeMe;
using PowerHttpServer.Controllers;
using PowerHttpServer;
using PowerHttpServer.Models;

namespace Unity.SelfHostWebApiOwin
{
    public class Startup
    {
        /// <summary>
        /// Because the field is static, the first use of Startup forces the shared lazy container;
        /// Configuration calls GetConfiguredContainer again and gets this same instance.
        /// </summary>
        static readonly IUnityContainer _container = UnityHelpers.GetConfiguredContainer();

        public static IDisposable StartServer(string baseAddress)
        {
            // Startup is resolved through the container, which registers it in RegisterTypes, and
            // disposing the returned handle stops the server.
            Startup startup = _container.Resolve<Startup>();
            return WebApp.Start(baseAddress, startup.Configuration);
        }

        public void Configuration(IAppBuilder appBuilder)
        {
            HttpConfiguration config = new HttpConfiguration();
            // The HttpListener host publishes its listener under its full type name; if the key is
            // missing or another host is used, this lookup or the cast fails.
            HttpListener listener = (HttpListener)appBuilder.Properties[typeof(HttpListener).FullName];
            // The listener accepts every caller, and authentication happens per action in
            // SessionFilterAttribute from the Authorization header.
            listener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
            config.DependencyResolver = new UnityDependencyResolver(UnityHelpers.GetConfiguredContainer());
            config.Services.Replace(typeof(IExceptionHandler), new MyExceptionHandler());
            RegisterFilterProviders(config);
            // Routes are tried in the order they are added, so attribute routes come before the
            // convention templates below.
            config.MapHttpAttributeRoutes();
            // Accepts only GET and OPTIONS, with an id that is empty or all digits, and the action
            // defaults to get; for example, GET api/devices/12 matches.
            IHttpRoute route = config.Routes.MapHttpRoute(
                "ApiEx",
                "api/{controller}/{id}",
                       new { controller = "PowerHttpServer.Controllers", action = "get", id = RouteParameter.Optional },
                       new { httpMethod = new HttpMethodConstraint(new [] { HttpMethod.Get, HttpMethod.Options }), id = @"\d*" }
            );
            // The method constraint sits under the key id, which this template lacks, but Web API
            // still runs any IHttpRouteConstraint object, so only POST matches.
            route = config.Routes.MapHttpRoute(
                      "DefaultApiPost",
                      "Api/{controller}",
                      defaults:new { controller = "PowerHttpServer.Controllers", action = "Post" },
                      constraints: new { id= new HttpMethodConstraint(new[] { HttpMethod.Post }) }
            );
            // PUT with an all-digit id goes to put; an id such as "abc" makes this route fail, and
            // the next route is tried.
            route = config.Routes.MapHttpRoute(
                     "DefaultApiPut",
                     "api/{controller}/{id}",
                     defaults: new { controller = "PowerHttpServer.Controllers", action = "put" },
                     constraints: new { httpMethod = new HttpMethodConstraint(new[] { HttpMethod.Put }), id = @"\d+" }
            );
            route = config.Routes.MapHttpRoute(
                 "DefaultApiDel",
                 "Api/{controller}/{id}",
                 defaults: new { controller = "PowerHttpServer.Controllers", action = "delete" },
                 constraints: new { method = new HttpMethodConstraint(new[] { HttpMethod.Delete }), id = @"\d+" }
            );
            // Matches any method, but id may contain only hex digits, so api/x/y/1af matches while
            // api/x/y/zz falls through.
            route = config.Routes.MapHttpRoute(
                  name: "DefaultApi",
                  "api/{controller}/{action}/{id}",
                  defaults: new { controller = "PowerHttpServer.Controllers", id = RouteParameter.Optional },
                   constraints : new { id = @"[0-9a-f]*" }
            );
            // With two ids, id2 must be digits, so a four-segment path with a non-numeric last
            // segment moves on to DeviceOnDate.
            route = config.Routes.MapHttpRoute(
                "DefaultApiEx",
                "api/{controller}/{action}/{id}/{id2}",
                defaults: new { controller = "PowerHttpServer.Controllers", action = "get", id = RouteParameter.Optional, id2 = RouteParameter.Optional },
                constraints: new { id2 =  @"\d+" }
            );
            route = config.Routes.MapHttpRoute(
                "DeviceOnDate",
                "api/{controller}/{action}/{id}/{date}",
                defaults: new { controller = "PowerHttpServer.Controllers" }
            );
            // A single bare segment is mapped with no method or id constraints.
            config.Routes.Add("Lora", new HttpRoute("{controller}", new HttpRouteValueDictionary(new { controller = "PowerHttpServer.Controllers" })));
            config.Formatters.JsonFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("multipart/mixed"));
            // Pipeline order is compression, then CORS, then Web API last, so Web API sees
            // requests only after the first two have run.
            appBuilder.UseCompression();
            appBuilder.UseCors(CorsOptions.AllowAll);
            appBuilder.UseWebApi(config);
        }

        /// <summary>
        /// Adds the Unity-backed provider and removes the stock ActionDescriptorFilterProvider;
        /// providers is a snapshot taken before Add, and First throws if no stock provider is
        /// registered.
        /// </summary>
        private static void RegisterFilterProviders(HttpConfiguration config)
        {
            var providers = config.Services.GetFilterProviders().ToList();
            config.Services.Add(typeof(IFilterProvider), new WebApiUnityActionFilterProvider(UnityHelpers.GetConfiguredContainer()));

            var defaultprovider = providers.First(p => p is ActionDescriptorFilterProvider);
            config.Services.Remove(typeof(IFilterProvider), defaultprovider);
        }
    }

    public class OwinExceptionHandlerMiddleware
    {
        private readonly Func<IDictionary<string, object>, Task> _next;

        public OwinExceptionHandlerMiddleware(Func<IDictionary<string, object>, Task> next)
        {
            if (next == null)
            {
                throw new ArgumentNullException("next");
            }
            _next = next;
        }

        /// <summary>
        /// If writing the error response itself fails, that failure is logged and the original
        /// exception is rethrown; otherwise the exception is swallowed and the 500 set by
        /// HandleException stands.
        /// </summary>
        public async Task Invoke(IDictionary<string, object> environment)
        {
            try
            {
                await _next(environment);
            }
            catch (System.Exception ex)
            {
                try
                {
                    var owinContext = new OwinContext(environment);
                    HandleException(ex, owinContext);
                    return;
                }
                catch (System.Exception)
                {
                    System.Console.WriteLine("Exception while generating the error response");
                }
                throw;
            }
        }

        /// <summary>
        /// Only the status code and reason phrase are set; no body is written.
        /// </summary>
        private void HandleException(System.Exception ex, IOwinContext context)
        {
            IOwinRequest request = context.Request;
            context.Response.StatusCode = 500;
            context.Response.ReasonPhrase = "Internal Server Error from OwinExceptionHandlerMiddleware";

        }

    }

    public class MyExceptionHandler : IExceptionHandler
    {
        /// <summary>
        /// Feedback runs on a thread-pool task and only for exceptions caught at the top level;
        /// context.Result is never set here.
        /// </summary>
        public async Task HandleAsync(ExceptionHandlerContext context, CancellationToken cancellationToken)
        {
            await Task.Run(() =>
            {
                if (context.CatchBlock.IsTopLevel)
                    DravonexPowerHttpServer.Feedback(context);
            });
        }
    }

    public class LoggingMiddleware : OwinMiddleware
    {
        private readonly Microsoft.Owin.Logging.ILogger _logger;

        public LoggingMiddleware(
            OwinMiddleware next,
            IAppBuilder app)
            : base(next)
        {

            _logger = app.CreateLogger<LoggingMiddleware>();
        }
        /// <summary>
        /// Cancelled requests are dropped silently; other exceptions go to Feedback and the debug
        /// output and are not rethrown, so the response stays as the inner middleware left it.
        /// </summary>
        public override async Task Invoke(IOwinContext context)
        {

            try
            {
                await Next.Invoke(context);
            }
            catch (System.OperationCanceledException)
            {
            }
            catch (System.Exception e)
            {
                DravonexPowerHttpServer.Feedback(e);
                Debug.WriteLine("Exception: {0}", e.Message);
                if (context != null && context.Request != null)
                    Debug.WriteLine("Context: {0} {1}: {2} {3}",
                        context.Request.Scheme,
                        context.Request.Method,
                        context.Request.Path,
                        context.Request.Body);
                else
                    Debug.WriteLine("zero context");
            }
        }
    }

    public static class UnityHelpers
    {
        public static IUnityContainer GetConfiguredContainer()
        {
            // Lazy builds the container once, on the first call, even when threads race; later
            // calls return the same instance.
            return container.Value;
        }

        public static IEnumerable<Type> GetTypesWithCustomAttribute<T>(Assembly[] assemblies)
        {
            foreach (Assembly assembly in assemblies)
            {
                foreach (Type type in assembly.GetTypes())
                {
                    // Passing true for inherit also matches types whose base class carries the
                    // attribute.
                    if (type.GetCustomAttributes(typeof(T), true).Length > 0)
                    {
                        yield return type;
                    }
                }
            }
        }

        static readonly Lazy<IUnityContainer> container = new Lazy<IUnityContainer>(() =>
        {
            var newContainer = new UnityContainer();
            UnityHelpers.RegisterTypes(newContainer);
            newContainer.RegisterType<IHostBufferPolicySelector, OwinBufferPolicySelector>();
            return newContainer;
        });

        #region Unity Container

        public static void RegisterTypes(IUnityContainer container)
        {
            // Only assemblies already loaded when the container is first built are scanned,
            // matched by name prefix; an assembly loaded later is not seen.
            var typeContainerCtrls = AppDomain.CurrentDomain.GetAssemblies().Where(assembly => assembly.FullName.StartsWith("PowerHttpServer")).ToArray();
            container.RegisterType(typeof(Startup));
            // Each marked type is mapped from its matching interface under the default name, for
            // example SessionClass to ISessionClass. ContainerControlled types share one instance,
            // and TransientLifetime types get a new one per resolve.
            container.RegisterTypes(UnityHelpers.GetTypesWithCustomAttribute<ContainerControlledAttribute>(typeContainerCtrls),
            WithMappings.FromMatchingInterface,
            WithName.Default,
            WithLifetime.ContainerControlled
            ).RegisterTypes(UnityHelpers.GetTypesWithCustomAttribute<TransientLifetimeAttribute>(typeContainerCtrls),
            WithMappings.FromMatchingInterface,
            WithName.Default,
            WithLifetime.Transient);
        }
        #endregion
    }
}
