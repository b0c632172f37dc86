// Stand-in for Microsoft.Owin.Logging (ILogger, the TraceSource logger) and Owin.AppBuilderLoggerExtensions.CreateLogger (Microsoft.Owin).
using System;
using System.Diagnostics;
using Microsoft.Owin.Logging;

namespace Microsoft.Owin.Logging
{
    public interface ILogger
    {
        /// <summary>Writes one entry; false when the level is switched off.</summary>
        bool WriteCore(TraceEventType eventType, int eventId, object state, Exception exception, Func<object, Exception, string> formatter);
    }

    /// <summary>Writes to a TraceSource named after the component (configurable in app.config).</summary>
    public class DiagnosticsLogger : ILogger
    {
        readonly TraceSource source;

        public DiagnosticsLogger(string name)
        {
            source = new TraceSource(name, SourceLevels.Warning);
        }

        public bool WriteCore(TraceEventType eventType, int eventId, object state, Exception exception, Func<object, Exception, string> formatter)
        {
            if (!source.Switch.ShouldTrace(eventType))
                return false;
            string message = formatter != null ? formatter(state, exception) : Convert.ToString(state) + (exception != null ? " " + exception : "");
            source.TraceEvent(eventType, eventId, message);
            return true;
        }
    }
}

namespace Owin
{
    public static class AppBuilderLoggerExtensions
    {
        public static ILogger CreateLogger<T>(this IAppBuilder app)
        {
            return new DiagnosticsLogger(typeof(T).FullName);
        }
    }
}
