// Stand-in for Microsoft.Owin.Builder.AppBuilder (Microsoft.Owin): collects the middleware and chains it into one AppFunc.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Owin;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Microsoft.Owin.Builder
{
    public class AppBuilder : IAppBuilder
    {
        readonly List<Func<AppFunc, AppFunc>> parts = new List<Func<AppFunc, AppFunc>>();

        public AppBuilder()
        {
            // Properties starts empty in this stub, whereas Microsoft.Owin's AppBuilder puts
            // builder keys such as builder.DefaultApp and builder.AddSignatureConversion into it.
            Properties = new Dictionary<string, object>(StringComparer.Ordinal);
        }

        public IDictionary<string, object> Properties { get; private set; }

        public IAppBuilder Use(object middleware, params object[] args)
        {
            if (middleware == null)
                throw new ArgumentNullException("middleware");
            var func = middleware as Func<AppFunc, AppFunc>;
            var type = middleware as Type;
            // This stub takes only a Func<AppFunc, AppFunc> or a Type and throws
            // NotSupportedException for any other object, whereas Microsoft.Owin also takes other
            // delegate shapes and middleware instances.
            if (func != null)
                parts.Add(func);
            else if (type != null && typeof(OwinMiddleware).IsAssignableFrom(type))
                parts.Add(next =>
                {
                    var part = (OwinMiddleware)Activator.CreateInstance(type, new object[] { new AppFuncMiddleware(next) }.Concat(args).ToArray());
                    return env => part.Invoke(new OwinContext(env));
                });
            else if (type != null)
                parts.Add(next =>
                {
                    // A class built with the next AppFunc that has Invoke(IDictionary<string, object>).
                    object part = Activator.CreateInstance(type, new object[] { next }.Concat(args).ToArray());
                    MethodInfo invoke = type.GetMethod("Invoke", new[] { typeof(IDictionary<string, object>) });
                    if (invoke == null)
                        throw new ArgumentException(type.FullName + " has no Invoke(IDictionary<string, object>)", "middleware");
                    return env => (Task)invoke.Invoke(part, new object[] { env });
                });
            else
                throw new NotSupportedException("Middleware of type " + middleware.GetType().FullName + " is not supported");
            return this;
        }

        /// <summary>Chains the parts in the order added; past the last one the answer is 404.</summary>
        public AppFunc Build()
        {
            AppFunc app = env =>
            {
                env["owin.ResponseStatusCode"] = 404;
                return Task.FromResult(0);
            };
            for (int i = parts.Count - 1; i >= 0; i--)
                app = parts[i](app);
            return app;
        }

        /// <summary>Lets an OwinMiddleware call on into the AppFunc that follows it.</summary>
        sealed class AppFuncMiddleware : OwinMiddleware
        {
            readonly AppFunc next;

            public AppFuncMiddleware(AppFunc next) : base(null)
            {
                this.next = next;
            }

            public override Task Invoke(IOwinContext context)
            {
                return next(context.Environment);
            }
        }
    }
}
