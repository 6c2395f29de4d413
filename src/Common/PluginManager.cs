/*
 * Loads plugin types from assembly sources and keeps every plugin it creates in one list.
 * SetupPluginsFromSources checks each assembly's signature when required and creates matching
 * types through config.CreatePlugin. It passes only the plugins created in that call to
 * config.StartPlugins. The Find methods search the list in load order, StopPlugins defers to the
 * config, and Dispose releases disposable plugins and empties the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Torritix.Client.Framework.Common.Interfaces;
using Torritix.Client.Framework.Common.PluginSource;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// Loads the plugins found in the sources, creates and starts them through the config's
    /// callbacks, and finds them for their users.
    /// </summary>
    public sealed class PluginManager : IPluginLoader
    {
        private readonly IPluginManagerConfig config;
        private readonly ILog log;
        private readonly List<IFrameworkPlugin> plugins = new();

        public PluginManager(IPluginManagerConfig config, ILog log)
        {
            this.config = config;
            this.log = log;
        }

        /// <summary>
        /// Takes the public concrete types assignable to T that carry [PluginInfo], once per Id. An
        /// assembly or plugin that fails is logged and skipped.
        /// </summary>
        public void SetupPluginsFromSources<T>(List<IPluginSource> sources)
        {
            // Holds only this call's plugins, so a second call starts the new ones and not those
            // already running.
            var created = new List<IFrameworkPlugin>();
            foreach (IPluginSource source in sources)
            {
                // Breaking out still reaches StartPlugins, so plugins from sources already read
                // are started.
                if (config.Abort?.Invoke() == true)
                {
                    log?.Info("plugin loading aborted");
                    break;
                }

                try
                {
                    // With schema None no signature is checked; an untrusted assembly is skipped
                    // before it is loaded.
                    if (config.ValidationSchema == PluginValidationSchema.Signed && !IsTrusted(source.AssemblyPath))
                    {
                        log?.Error($"\"{source.AssemblyPath}\" is not signed by a trusted certificate - not loaded");
                        continue;
                    }

                    // GetExportedTypes gives public types only. A load or type error lands in the
                    // outer catch, which skips the rest of this source but keeps the plugins it
                    // already created.
                    foreach (Type type in Assembly.LoadFrom(source.AssemblyPath).GetExportedTypes())
                    {
                        PluginInfo info = type.GetCustomAttribute<PluginInfo>();
                        if (info == null || !type.IsClass || type.IsAbstract || !typeof(T).IsAssignableFrom(type))
                        {
                            continue;
                        }

                        // Ids match case-insensitively against every plugin loaded so far,
                        // including earlier types in this same assembly, and the first one wins:
                        // with Id "abc" loaded, a later type with Id "ABC" is skipped.
                        if (FindPluginById(info.Id) != null)
                        {
                            log?.Info($"plugin \"{info.Name}\" Id={info.Id} is already loaded - \"{source.AssemblyPath}\" skipped");
                            continue;
                        }

                        try
                        {
                            // A failure here is logged and skips only this type, so the rest of
                            // the assembly still loads.
                            IFrameworkPlugin plugin = config.CreatePlugin(type);
                            plugins.Add(plugin);
                            created.Add(plugin);
                            log?.Info($"loaded plugin \"{info.Name}\" {info.Version} Id={info.Id} from \"{source.AssemblyPath}\"");
                        }
                        catch (Exception ex)
                        {
                            log?.Error(ex, $"plugin \"{info.Name}\" Id={info.Id} could not be created");
                        }
                    }
                }
                catch (Exception ex)
                {
                    log?.Error(ex, $"\"{source.AssemblyPath}\" could not be loaded");
                }
            }

            config.StartPlugins(created);
        }

        public IFrameworkPlugin FindPluginByGuid(Guid guid)
        {
            // Ids that do not parse as a GUID never match, so plugins with text Ids are found only
            // through FindPluginById.
            return plugins.FirstOrDefault(p => Guid.TryParse(GetPluginInfo(p).Id, out Guid id) && id == guid);
        }

        public IFrameworkPlugin FindPluginById(string id)
        {
            return plugins.FirstOrDefault(p => string.Equals(GetPluginInfo(p).Id, id, StringComparison.OrdinalIgnoreCase));
        }

        public IFrameworkPlugin FindPluginByType(Type interfaceType)
        {
            return plugins.FirstOrDefault(interfaceType.IsInstanceOfType);
        }

        public List<IFrameworkPlugin> FindPluginsByType(Type interfaceType)
        {
            return plugins.Where(interfaceType.IsInstanceOfType).ToList();
        }

        public PluginInfo GetPluginInfo(IFrameworkPlugin plugin)
        {
            return plugin.GetType().GetCustomAttribute<PluginInfo>();
        }

        public List<IFrameworkPlugin> StopPlugins(List<IFrameworkPlugin> pluginsToStop)
        {
            return config.StopPlugins(pluginsToStop);
        }

        public void Dispose()
        {
            // Only plugins that implement IDisposable are disposed; afterwards every Find returns
            // null or an empty list.
            foreach (IDisposable plugin in plugins.OfType<IDisposable>())
            {
                plugin.Dispose();
            }

            plugins.Clear();
        }

        /// <summary>
        /// Trusted when the Authenticode signer's certificate hash is one of the additional hashes,
        /// or that certificate is in one of the LocalMachine stores named.
        /// </summary>
        private bool IsTrusted(string path)
        {
            string hash;
            try
            {
                // Reads the certificate that signed the file and takes its thumbprint; an unsigned
                // or unreadable file throws and counts as untrusted.
                hash = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)).Thumbprint;
            }
            catch (Exception ex)
            {
                log?.Trace($"\"{path}\" has no signature: {ex.Message}");
                return false;
            }

            // Hashes are compared with the thumbprint case-insensitively, so lower-case hex in
            // config works; a null list is skipped.
            if (config.AdditionalTrustedCertificateHashes?.Contains(hash, StringComparer.OrdinalIgnoreCase) == true)
            {
                return true;
            }

            foreach (string storeName in config.CertificateStores ?? new string[0])
            {
                using (var store = new X509Store(storeName, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadOnly);
                    // validOnly is false, so a stored certificate matches by thumbprint whatever
                    // its validity period.
                    if (store.Certificates.Find(X509FindType.FindByThumbprint, hash, false).Count > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
