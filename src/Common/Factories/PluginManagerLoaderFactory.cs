/*
 * Maps the configured loader type to a loader: Default yields a PluginManager with the given
 * config and log, and any other value throws ArgumentOutOfRangeException.
 */
using System;
using Torritix.Client.Framework.Common.Interfaces;

namespace Torritix.Client.Framework.Common.Factories
{
    public static class PluginManagerLoaderFactory
    {
        public static IPluginLoader Create(PluginLoaderType type, IPluginManagerConfig config, ILog log)
        {
            switch (type)
            {
                case PluginLoaderType.Default:
                    return new PluginManager(config, log);
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, "unknown plugin loader type");
            }
        }
    }
}
