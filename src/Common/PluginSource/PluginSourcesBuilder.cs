using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Torritix.Client.Framework.Common.PluginSource
{
    /// <summary>An assembly that may hold plugins.</summary>
    public interface IPluginSource
    {
        string AssemblyPath { get; }
    }

    /// <summary>
    /// Gathers the assemblies to look for plugins of type T in. A null path, key or wildcard list
    /// adds nothing, and a file is taken once.
    /// </summary>
    public sealed class PluginSourcesBuilder<T>
    {
        private readonly Log log;
        private readonly List<string> paths = new();

        public PluginSourcesBuilder(Log log)
        {
            this.log = log;
        }

        public PluginSourcesBuilder<T> AddAssembly(string path)
        {
            if (!string.IsNullOrEmpty(path) && !paths.Contains(Path.GetFullPath(path), StringComparer.OrdinalIgnoreCase))
            {
                paths.Add(Path.GetFullPath(path));
                log?.Trace($"{typeof(T).Name} source: \"{path}\"");
            }

            return this;
        }

        public PluginSourcesBuilder<T> AddDirectory(string directory, string[] wildcards)
        {
            foreach (string wildcard in wildcards ?? new string[0])
            {
                foreach (string file in Directory.GetFiles(directory, wildcard))
                {
                    AddAssembly(file);
                }
            }

            return this;
        }

        /// <summary>Each string value under the key is an assembly path.</summary>
        public PluginSourcesBuilder<T> AddRegistry(RegistryKey key)
        {
            foreach (string name in key?.GetValueNames() ?? new string[0])
            {
                AddAssembly(key.GetValue(name) as string);
            }

            return this;
        }

        public List<IPluginSource> Build()
        {
            return paths.Select(path => (IPluginSource)new AssemblySource(path)).ToList();
        }

        private sealed class AssemblySource : IPluginSource
        {
            public AssemblySource(string assemblyPath)
            {
                AssemblyPath = assemblyPath;
            }

            public string AssemblyPath { get; }
        }
    }
}
