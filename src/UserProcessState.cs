using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.UXLib;
using System.Threading;
using Torritix.Client.Framework.Plugin.UserProcess;
using System.Timers;
using Timer = System.Timers.Timer;


namespace Torritix.Client.Framework.UserProcess
{
    /// <summary>
    /// Lifecycle states of the user process, from startup through to shutdown.
    /// </summary>
    public enum UserProcessState
    {
        Unknown,
        Starting,
        Running,
        Stopping
    }

}
