/*
 * Contracts between the framework and the agent: the read-only config the user process runs with,
 * settings lookup by type, the marker every plugin implements, plugin lookup, and the lifecycle a
 * plugin may follow.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Torritix.Client.Framework.Common;

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>The config the user process runs with.</summary>
    public interface IAgentConfig
    {
        string CompanyName { get; }

        string ProductName { get; }

        string ProductVersion { get; }

        string ServiceName { get; }

        /// <summary>
        /// MutexHelper adds the current session id to this GUID to name the running mutex.
        /// </summary>
        Guid UserProcessMutexGuid { get; }

        bool AllowUnelevatedExecution { get; }

        string[] PluginWildcards { get; }

        PluginLoaderType UserProcessPluginLoaderType { get; }

        PluginValidationSchema PluginValidationSchema { get; }

        string[] ValidCertificateHashes { get; }

        string[] CertificateStores { get; }
    }

    public interface IAgentConfigWindows : IAgentConfig
    {
        LogFile.RolloverScheme UserProcessLogFileScheme { get; }
    }

    public interface IApplicationSettings
    {
        /// <summary>
        /// JsonFileSettings returns null when the file, or the object named after T, is absent.
        /// </summary>
        T GetSettings<T>() where T : class;
    }

    /// <summary>A plugin the framework loads: a class that carries [PluginInfo].</summary>
    public interface IFrameworkPlugin
    {
    }

    public interface IPluginManager
    {
        IFrameworkPlugin FindPluginByGuid(Guid guid);

        IFrameworkPlugin FindPluginById(string id);

        IFrameworkPlugin FindPluginByType(Type interfaceType);

        List<IFrameworkPlugin> FindPluginsByType(Type interfaceType);

        PluginInfo GetPluginInfo(IFrameworkPlugin plugin);

        /// <summary>
        /// PluginManager hands this to the config's stop callback and keeps the plugins in its own
        /// list afterwards.
        /// </summary>
        List<IFrameworkPlugin> StopPlugins(List<IFrameworkPlugin> plugins);
    }

    public enum LifecycleManagementState
    {
        Running,
        PluginCanBeRemovedFromMemory
    }

    /// <summary>A plugin that is told when to start and stop, and says when it may be unloaded.</summary>
    public interface ILifecycleManagement : INotifyPropertyChanged
    {
        /// <summary>
        /// The PropertyChanged event lets a listener see this state change.
        /// </summary>
        LifecycleManagementState LifecycleManagementState { get; }

        void OnStart();

        void OnStop();
    }
}
