using Torritix.RPC.Transport;

namespace Torritix.Client.Framework.Common
{
    public static class TransportSecurityHelper
    {
        /// <summary>The pipe security that trusts a server signed with one of the hashes.</summary>
        public static PipeSecuritySettings GetPipeSecurity(string[] hashes, Log log)
        {
            log?.Trace("pipe security with {0} trusted certificate hashes", hashes?.Length ?? 0);
            return new PipeSecuritySettings(hashes);
        }
    }
}
