using System.Diagnostics;

namespace Torritix.Client.Framework.Common
{
    public static class EventLogHelper
    {
        /// <summary>Writes an entry to the Application event log.</summary>
        public static void WriteEventLog(string message, EventLogEntryType type)
        {
            EventLog.WriteEntry("UserProcess", message, type);
        }
    }
}
