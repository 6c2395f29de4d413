/*
 * Session queries and the workstation lock, reached through one shared instance. The two session
 * ids differ when this process runs in a session other than the console's, such as a service in
 * session 0.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Torritix.Client.Framework.Common
{
    public sealed class Platform
    {
        public static Platform Instance { get; } = new Platform();

        /// <summary>The session this process runs in.</summary>
        public uint GetCurrentUserSessionId()
        {
            // Process.SessionId is an int, and the cast gives the same uint type the console query
            // returns, so the two can be compared.
            return (uint)Process.GetCurrentProcess().SessionId;
        }

        /// <summary>The session attached to the console, where the user sits.</summary>
        public uint GetActiveUserSessionId()
        {
            return WTSGetActiveConsoleSessionId();
        }

        public void SystemLock()
        {
            LockWorkStation();
        }

        [DllImport("kernel32")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("user32")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool LockWorkStation();
    }
}
