/*
 * Carries the plugin lifecycle callbacks given at construction and the signature-check settings,
 * which are set afterwards. If those settings are never set, ValidationSchema stays None, so no
 * signature check runs, and the hash and store lists stay null, which IsTrusted treats as empty.
 */
using System;
using System.Collections.Generic;
using Torritix.Client.Framework.Common.Interfaces;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.Common
{
    /// <summary>The callbacks through which a plugin loader creates, starts and stops plugins.</summary>
    public sealed class PluginManagerConfig : IPluginManagerConfig
    {
        public PluginManagerConfig(
            Func<Type, IFrameworkPlugin> createPlugin,
            Func<bool> abort,
            Func<List<IFrameworkPlugin>, List<IFrameworkPlugin>> startPlugins,
            Func<IFrameworkPlugin, bool> startPlugin,
            Func<List<IFrameworkPlugin>, List<IFrameworkPlugin>> stopPlugins,
            Func<IFrameworkPlugin, bool> stopPlugin)
        {
            CreatePlugin = createPlugin;
            Abort = abort;
            StartPlugins = startPlugins;
            // StartPlugin and StopPlugin are not part of IPluginManagerConfig, so a loader holding
            // only that interface reaches just the list forms.
            StartPlugin = startPlugin;
            StopPlugins = stopPlugins;
            StopPlugin = stopPlugin;
        }

        public Func<Type, IFrameworkPlugin> CreatePlugin { get; }

        public Func<bool> Abort { get; }

        public Func<List<IFrameworkPlugin>, List<IFrameworkPlugin>> StartPlugins { get; }

        public Func<IFrameworkPlugin, bool> StartPlugin { get; }

        public Func<List<IFrameworkPlugin>, List<IFrameworkPlugin>> StopPlugins { get; }

        public Func<IFrameworkPlugin, bool> StopPlugin { get; }

        public string[] AdditionalTrustedCertificateHashes { get; set; }

        public PluginValidationSchema ValidationSchema { get; set; }

        public string[] CertificateStores { get; set; }
    }
}
