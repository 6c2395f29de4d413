/*
 * Sends trace output to a Log at trace level, so it is written only when that Log's level allows
 * traces; with no Log, everything is dropped.
 */
using System.Diagnostics;

namespace Torritix.Client.Framework.Common
{
    /// <summary>Writes RPC traces to the agent log.</summary>
    public sealed class CustomTraceListener : TraceListener
    {
        private readonly Log log;

        public CustomTraceListener(Log log)
        {
            this.log = log;
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            log?.Trace($"{source} {eventType}: {message}");
        }

        /// <summary>
        /// When args is null the format text is passed on unformatted; otherwise it is formatted
        /// and handed to the single-message overload, which adds source and event type.
        /// </summary>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            TraceEvent(eventCache, source, eventType, id, args == null ? format : string.Format(format, args));
        }

        public override void Write(string message)
        {
            log?.Trace(message);
        }

        public override void WriteLine(string message)
        {
            log?.Trace(message);
        }
    }
}
