/*
 * Holds the agent's settings as plain settable properties behind IAgentConfigWindows, whose
 * getters are the read-only view the rest of the code receives. The two enums set which plugin
 * loader is used and whether plugin assemblies need a trusted signature.
 */
using System;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.Common
{
    public enum PluginLoaderType
    {
        Default
    }

    public enum PluginValidationSchema
    {
        None,
        /// <summary>
        /// Signed makes PluginManager check each assembly's signer before loading it.
        /// </summary>
        Signed
    }

    /// <summary>The agent's XML config file.</summary>
    public class AgentConfig : IAgentConfigWindows
    {
        public string CompanyName { get; set; }

        public string ProductName { get; set; }

        public string ProductVersion { get; set; }

        public string ServiceName { get; set; }

        public Guid UserProcessMutexGuid { get; set; }

        public bool AllowUnelevatedExecution { get; set; }

        public string[] PluginWildcards { get; set; }

        public PluginLoaderType UserProcessPluginLoaderType { get; set; }

        public PluginValidationSchema PluginValidationSchema { get; set; }

        public string[] ValidCertificateHashes { get; set; }

        public string[] CertificateStores { get; set; }

        public LogFile.RolloverScheme UserProcessLogFileScheme { get; set; }
    }
}
