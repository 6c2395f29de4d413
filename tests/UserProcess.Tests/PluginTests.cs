/*
 * These tests load TestPlugin through a directory source and a registry source, and check that the
 * Signed schema rejects the unsigned test assembly. They also check that UserProcess events reach
 * the remaining handlers after one handler throws, and stop after a handler is unregistered. Load
 * builds a default loader whose factory passes a single null to the plugin constructor, matching
 * TestPlugin's one parameter.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Factories;
using Torritix.Client.Framework.Common.Interfaces;
using Torritix.Client.Framework.Common.PluginSource;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.UserProcess.Interfaces;
using Xunit;

namespace Torritix.Client.Framework.UserProcess.Tests
{
    public class PluginTests
    {
        private static readonly string TestAssembly = typeof(TestPlugin).Assembly.Location;

        [Fact]
        public void DirectoryAndRegistrySourcesLoadAndSignedRefusesAnUnsignedAssembly()
        {
            // The directory source picks files by name wildcard, here only the test assembly.
            List<IPluginSource> fromDirectory = new PluginSourcesBuilder<IUserProcessPlugin>(null)
                .AddDirectory(System.IO.Path.GetDirectoryName(TestAssembly), new[] { "UserProcess.Tests.dll" })
                .Build();
            Assert.NotNull(Load(fromDirectory, PluginValidationSchema.None).FindPluginById(TestPlugin.Id));

            // A fresh subkey under HKCU per run; it is deleted after the key is closed.
            string keyName = $@"SOFTWARE\UserProcessTests\{Guid.NewGuid():N}";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName))
            {
                // The registry source reads the assembly path from the value data.
                key.SetValue("TestPlugin", TestAssembly);
                List<IPluginSource> fromRegistry = new PluginSourcesBuilder<IUserProcessPlugin>(null).AddRegistry(key).Build();
                Assert.NotNull(Load(fromRegistry, PluginValidationSchema.None).FindPluginById(TestPlugin.Id));
            }

            Registry.CurrentUser.DeleteSubKeyTree(keyName);
            // Same directory source, but the Signed schema refuses the unsigned test assembly, so
            // no plugin is found.
            Assert.Null(Load(fromDirectory, PluginValidationSchema.Signed).FindPluginById(TestPlugin.Id));
        }

        [Fact]
        public void EventsReachTheirHandlersPastOneThatThrowsAndNotAfterUnregistering()
        {
            var process = new UserProcess(new AgentConfig(), null, null);
            int received = 0;
            EventManagerHandler counting = (sender, e) => received += (int)e.Data;
            // Registered first and always throws; the count still reaching 2 shows RaiseEvent goes
            // on to later handlers.
            process.RegisterForEvent("test", (sender, e) => throw new InvalidOperationException());
            process.RegisterForEvent("test", counting);

            process.RaiseEvent("test", this, new EventManagerArgs { Data = 2 });
            process.UnregisterForEvent("test", counting);
            process.RaiseEvent("test", this, new EventManagerArgs { Data = 2 });

            // 2 from the first raise plus nothing from the second, after counting was
            // unregistered.
            Assert.Equal(2, received);
        }

        private static IPluginLoader Load(List<IPluginSource> sources, PluginValidationSchema schema)
        {
            // The plugins => plugins function passes the loaded list through unchanged.
            var config = new PluginManagerConfig(type => (IFrameworkPlugin)Activator.CreateInstance(type, new object[] { null }), null, plugins => plugins, null, null, null)
            {
                ValidationSchema = schema
            };
            IPluginLoader loader = PluginManagerLoaderFactory.Create(PluginLoaderType.Default, config, null);
            loader.SetupPluginsFromSources<IUserProcessPlugin>(sources);
            return loader;
        }
    }
}
