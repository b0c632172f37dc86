using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Unity.SelfHostWebApiOwin
{
    /// <summary>
    /// Gives the controller and action filter attributes as ActionDescriptorFilterProvider does, and
    /// lets the container fill their [Dependency] properties first (SessionFilterAttribute.Session).
    /// </summary>
    public class WebApiUnityActionFilterProvider : ActionDescriptorFilterProvider, IFilterProvider
    {
        private readonly IUnityContainer container;

        public WebApiUnityActionFilterProvider(IUnityContainer container)
        {
            this.container = container;
        }

        public new IEnumerable<FilterInfo> GetFilters(HttpConfiguration configuration, HttpActionDescriptor actionDescriptor)
        {
            var filters = base.GetFilters(configuration, actionDescriptor).ToList();
            foreach (var filter in filters)
                container.BuildUp(filter.Instance.GetType(), filter.Instance);
            return filters;
        }
    }
}
