/*
 * Reports elevation as membership of the Administrators role; under UAC, an administrator's
 * unelevated token is filtered and does not count.
 */
using System.Security.Principal;

namespace Torritix.Client.Framework.Common
{
    public static class ProcessSecurityHelperWrapper
    {
        public static bool IsCurrentProcessRunningElevated()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
