using System;
using PowerHttpServer.Models;

namespace Unity.SelfHostWebApiOwin
{
    /// <summary>
    /// The request's session as the container hands it out; WithMappings.FromMatchingInterface maps
    /// it to SessionClass by its name.
    /// </summary>
    public interface ISessionClass : IDisposable
    {
        bool Authority { get; set; }
        bool AccessExpired { get; set; }
        AuthUser SessParam { get; set; }
    }
}
