using System;
using System.Collections.Generic;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.UserProcess.Interfaces
{
    /// <summary>What the user process gives its plugins.</summary>
    public interface IUserProcess
    {
        string CompanyName { get; }

        string ProductName { get; }

        string ProductVersion { get; }

        string ServiceName { get; }

        string ProductRegKey { get; }

        ILog CreateLog(string id);

        IFrameworkPlugin FindPluginByGuid(Guid guid);

        IFrameworkPlugin FindPluginById(string id);

        IFrameworkPlugin FindPluginByType(Type interfaceType);

        T FindPluginByType<T>();

        List<IFrameworkPlugin> FindPluginsByType(Type interfaceType);

        void RaiseEvent(string eventName, object sender, EventManagerArgs e);

        void RegisterForEvent(string eventName, EventManagerHandler handler);

        void UnregisterForEvent(string eventName, EventManagerHandler handler);
    }

    public interface IUserProcessPlugin : IFrameworkPlugin, IDisposable
    {
        object OnAgentRequestReceived(int request, object param1, object param2);
    }

    public interface IPluginManagerExposer
    {
        IPluginManager PluginManager { get; }
    }
}
