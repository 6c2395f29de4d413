/*
 * Contracts the common code is wired through: the named event bus, the callbacks a plugin loader
 * runs, and IPluginLoader, which adds loading from sources and disposal to plugin lookup.
 */
using System;
using System.Collections.Generic;
using Torritix.Client.Framework.Common.PluginSource;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.Common.Interfaces
{
    public interface IRegistryWrapper
    {
    }

    public interface IEventManager
    {
        void RegisterForEvent(string eventName, EventManagerHandler handler);

        void UnregisterForEvent(string eventName, EventManagerHandler handler);

        void RaiseEvent(string eventName, object sender, EventManagerArgs e, ILog log);
    }

    public interface IPluginManagerConfig
    {
        Func<Type, IFrameworkPlugin> CreatePlugin { get; }

        /// <summary>
        /// PluginManager polls this before each source; true stops loading, and the plugins made so
        /// far are still started.
        /// </summary>
        Func<bool> Abort { get; }

        Func<List<IFrameworkPlugin>, List<IFrameworkPlugin>> StartPlugins { get; }

        Func<List<IFrameworkPlugin>, List<IFrameworkPlugin>> StopPlugins { get; }

        string[] AdditionalTrustedCertificateHashes { get; }

        PluginValidationSchema ValidationSchema { get; }

        string[] CertificateStores { get; }
    }

    public interface IPluginLoader : IPluginManager, IDisposable
    {
        void SetupPluginsFromSources<T>(List<IPluginSource> sources);
    }
}
