/*
 * TestPlugin is the plugin the other tests load and message. Message 1 blocks on the shared
 * Release event, and every request is answered with param1 and the type name of param2. OnStop
 * records the stop in a static flag and marks the plugin removable. Wait.For polls a condition
 * every 50 ms and fails the test after 30 seconds.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.UserProcess.Interfaces;
using Xunit;

namespace Torritix.Client.Framework.UserProcess.Tests
{
    /// <summary>Loaded from the test assembly: Msg 1 blocks until Release is set, others echo their params.</summary>
    [PluginInfo(Name = "Test plugin", Version = "1.0", Id = Id)]
    public sealed class TestPlugin : IUserProcessPlugin, ILifecycleManagement
    {
        /// <summary>
        /// Used both in PluginInfo and by tests to address messages and look the plugin up.
        /// </summary>
        public const string Id = "{1B6C2E0A-5F3D-4C7B-8E9A-0D1F2A3B4C5D}";

        /// <summary>
        /// Static, so its state carries across tests; once Set, message 1 no longer blocks until it
        /// is Reset.
        /// </summary>
        public static readonly ManualResetEvent Release = new(false);

        /// <summary>
        /// Volatile because the test thread reads it after the plugin thread sets it.
        /// </summary>
        public static volatile bool Stopped;

        /// <summary>
        /// The manager is ignored; the loader in PluginTests passes null here.
        /// </summary>
        public TestPlugin(IUserProcess manager)
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public LifecycleManagementState LifecycleManagementState { get; private set; }

        public object OnAgentRequestReceived(int request, object param1, object param2)
        {
            if (request == 1)
            {
                Release.WaitOne();
            }

            // For "hello" and 42 this gives "hello/Int32"; a null param2 gives "hello/".
            return $"{param1}/{param2?.GetType().Name}";
        }

        public void OnStart()
        {
            Stopped = false;
        }

        public void OnStop()
        {
            Stopped = true;
            LifecycleManagementState = LifecycleManagementState.PluginCanBeRemovedFromMemory;
            // Raised after the state is set, so listeners read PluginCanBeRemovedFromMemory.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LifecycleManagementState)));
        }

        public void Dispose()
        {
        }
    }

    internal static class Wait
    {
        public static void For(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Checked only while the condition is false, so a condition met after 30 seconds
                // still passes.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), $"timed out waiting for {what}");
                Thread.Sleep(50);
            }
        }
    }
}
