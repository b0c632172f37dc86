/*
 * Holds one request's authentication state: SessionFilterAttribute clears Authority, AccessExpired
 * and SessParam and then sets them from the bearer token. The TransientLifetime mark makes the
 * container register the class so that each resolve builds a new instance.
 */
using System.Web.Http;
using System.Net.Http;
using System.Web.Http.Filters;
using Unity;
using System.Net.Http.Headers;
using Microsoft.Owin.Hosting;
using Owin;
using PowerHttpServer.Models;
using System.Web.Http.Controllers;
using PowerHttpServer;
using PowerHttpServer.Controllers;

namespace Unity.SelfHostWebApiOwin
{
    [TransientLifetime]
    public class SessionClass : ISessionClass
    {
        public bool Authority { get; set; }
        public bool AccessExpired { get; set; }
        public AuthUser SessParam { get; set; }

        /// <summary>
        /// Dispose only records that it has run, so a second call does nothing.
        /// </summary>
        bool _disposed = false;

        public SessionClass()
        {
            Authority = AccessExpired = false;
            SessParam = null;
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }

        public FullTokenResp CreateToken(LoginViewModel login)
        {
                FullTokenResp result = new FullTokenResp();
                return result;
            }
        }
}
