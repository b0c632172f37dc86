using System;
using System.Collections.Generic;
using System.Web.Http.Dependencies;

namespace Unity.SelfHostWebApiOwin
{
    /// <summary>
    /// Lets Web API build controllers (and their constructor arguments) from the container. Web API
    /// asks for many of its own services too: an interface or abstract type nobody registered gets
    /// null, so Web API falls back to its default. Each request works in a child container.
    /// </summary>
    public class UnityDependencyResolver : IDependencyResolver
    {
        protected readonly IUnityContainer container;

        public UnityDependencyResolver(IUnityContainer container)
        {
            if (container == null)
                throw new ArgumentNullException("container");
            this.container = container;
        }

        public object GetService(Type serviceType)
        {
            if ((serviceType.IsInterface || serviceType.IsAbstract) && !container.IsRegistered(serviceType))
                return null;
            return container.Resolve(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            return container.ResolveAll(serviceType);
        }

        public IDependencyScope BeginScope()
        {
            return new UnityDependencyResolver(container.CreateChildContainer());
        }

        public void Dispose()
        {
            container.Dispose();
        }
    }
}
