/*
 * Web API action filter that authenticates a request from a Bearer GUID token and adds an origin
 * header to responses. Before the action it clears the session, looks the token up in
 * DravonexPowerHttpServer.SessionsList, refreshes the match and marks the session as authorised or
 * expired. A malformed header or an unknown token ends the request with 401.
 */
using System;
using System.Web.Http.Filters;
using System.Web.Http.Controllers;
using Unity;
using PowerHttpServer.Models;
using System.Net.Http;
using System.Net;
using PowerHttpServer;
using PowerHttpServer.Controllers;

namespace Unity.SelfHostWebApiOwin
{
    public class SessionFilterAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// Unity fills this through property injection, and it is used as the session only when the
        /// controller does not implement ISession.
        /// </summary>
        [Dependency]
        public ISessionClass Session { get; set; }

        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            // The attribute, and the Session injected into it, serve every request to the action at
            // once: a controller's own session (ISession, one per request) is the one filled.
            ISessionClass Session = actionContext.ControllerContext.Controller is ISession ? ((ISession)actionContext.ControllerContext.Controller).Session : this.Session;

            // The reset comes first, so a request that returns early below never keeps state from
            // an earlier request.
            Session.Authority = false;
            Session.AccessExpired = false;
            Session.SessParam = null;
            // A missing header is not rejected: the action still runs, with Authority false and
            // SessParam null.
            if (actionContext.Request.Headers.Authorization == null)
                return;
            var scheme = actionContext.Request.Headers.Authorization.Scheme;
            var parameter = actionContext.Request.Headers.Authorization.Parameter;
            if (String.IsNullOrEmpty(scheme) || scheme != "Bearer" || !Utils.IsGuid(parameter))
            {
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
                return;// authentication Бearer sheme only
            }
            Guid access;
            string remoteIp = null;
            access = new Guid(parameter);
            // The OWIN host stores its context under this key; without it remoteIp stays null and
            // the lookup ignores the address.
            if (actionContext.Request.Properties.ContainsKey("MS_OwinContext"))
            {
                remoteIp = ((Microsoft.Owin.OwinContext)actionContext.Request.Properties["MS_OwinContext"]).Request.RemoteIpAddress;
            }

            // Takes the first session with a matching access token; when an IP is known, it must
            // also equal the session's stored RemoteIp, so the same token from another address
            // gets 401.
            AuthUser SessParam = DravonexPowerHttpServer.SessionsList.Find(a => a.Tokens.Access_token == access && (String.IsNullOrEmpty(remoteIp) || remoteIp == a.RemoteIp));
            if (SessParam == null)
            {
                actionContext.Response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
                return;
            }
            SessParam.Refresh(); // update referred interval
                if (SessParam.Tokens.expire_access < DateTime.Now)
                {
                    Session.AccessExpired = true;
                    Session.Authority = false;
                    Session.SessParam = SessParam;
                }
                else
                {
                    Session.Authority = true;
                    Session.AccessExpired = false;
                    Session.SessParam = SessParam;
                }
                // Session is here the controller's own, filled above.
                if (actionContext.ControllerContext.Controller is ISession)
                    ((ISession)actionContext.ControllerContext.Controller).Session = (SessionClass)Session;
        }

        public override System.Threading.Tasks.Task OnActionExecutingAsync(HttpActionContext actionContext, System.Threading.CancellationToken cancellationToken)
        {
            return base.OnActionExecutingAsync(actionContext,cancellationToken);
        }

        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            if (actionExecutedContext.Response == null) return;
            var responseHeaders = actionExecutedContext.Response.Headers;
            // An origin header the action already set is kept; otherwise any origin is allowed.
            if (!responseHeaders.Contains("Access-Control-Allow-Origin"))
            {
                responseHeaders.Add("Access-Control-Allow-Origin", "*");
            }
        }
    }
}
