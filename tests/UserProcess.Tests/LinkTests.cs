/*
 * These tests run UserProcess.Run on a background thread against an in-process AgentHost that acts
 * as the service. They drive it with text commands sent through the host and check what the host
 * writes to a captured writer. Each test instance gets its own service name and mutex guid, so
 * each test talks over its own pipe. StartRun and WaitForOutput poll that output through Wait.For.
 * The last test drives a UserServiceClient directly, with settings that can be made to throw.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Xunit;

namespace Torritix.Client.Framework.UserProcess.Tests
{
    /// <summary>UserProcess.Run on a thread, with the AgentHost stand-in as the service.</summary>
    public class LinkTests
    {
        /// <summary>
        /// Raw buffer behind hostOutput; read it only through Output, which takes the writer's
        /// lock.
        /// </summary>
        private readonly StringWriter output = new();
        private readonly TextWriter hostOutput;
        private readonly AgentHost.AgentHost host;
        private readonly AgentConfig config;

        public LinkTests()
        {
            // The host writes from its own threads while the test thread reads, so every write
            // goes through this synchronized wrapper.
            hostOutput = TextWriter.Synchronized(output);
            // xUnit builds a new instance for each test, so the random ServiceName and
            // UserProcessMutexGuid differ per test; the wildcard limits plugin loading to this
            // assembly, where TestPlugin lives.
            config = new AgentConfig
            {
                ServiceName = "Test" + Guid.NewGuid().ToString("N"),
                UserProcessMutexGuid = Guid.NewGuid(),
                PluginWildcards = new[] { "UserProcess.Tests.dll" }
            };
            // Started in the constructor, so every test begins with a listening host.
            host = new AgentHost.AgentHost(config.ServiceName, hostOutput);
            host.Start();
        }

        [Fact]
        public void SyncRequestIsAnsweredAndStopEndsRun()
        {
            Thread run = StartRun();

            // Fields are kind|plugin id|message|param1|param2; the expected reply "hello/Int32"
            // shows that 42 reaches the plugin as an Int32.
            host.Send($"sync|{TestPlugin.Id}|5|hello|42");
            WaitForOutput("response 5 hello/Int32");
            var logFile = new LogFile(Path.GetTempFileName());
            // A second Run with the same config must return within 10 seconds while the first
            // still holds the link.
            Assert.True(Task.Run(() => UserProcess.Run(new Log("Second", logFile), logFile, config)).Wait(TimeSpan.FromSeconds(10)));

            // "stop" must end the first Run and reach TestPlugin.OnStop.
            host.Send("stop");
            Assert.True(run.Join(TimeSpan.FromSeconds(30)));
            Assert.True(TestPlugin.Stopped);
        }

        [Fact]
        public void WhileASyncRequestBlocksADuplicateIsDroppedAndAsyncRuns()
        {
            Thread run = StartRun();
            // Release is static and may be left set by another test; resetting it makes message 1
            // block.
            TestPlugin.Release.Reset();

            // Message 1 waits on Release, so the sync path stays busy.
            host.Send($"sync|{TestPlugin.Id}|1");
            // Two identical sync requests arrive while message 1 blocks; the check at the end
            // expects exactly one reply to message 2.
            host.Send($"sync|{TestPlugin.Id}|2|queued");
            host.Send($"sync|{TestPlugin.Id}|2|queued");
            // The async reply arrives while message 2 is still unanswered, so async requests do
            // not queue behind the blocked sync one.
            host.Send($"async|{TestPlugin.Id}|3|async");
            WaitForOutput("response 3 async/");
            Assert.DoesNotContain("response 2", Output);

            TestPlugin.Release.Set();
            host.Send($"sync|{TestPlugin.Id}|4|last");
            WaitForOutput("response 4 last/");
            host.Send("stop");
            Assert.True(run.Join(TimeSpan.FromSeconds(30)));
            // The trailing space keeps a reply such as "response 20" from matching.
            Assert.Single(Regex.Matches(Output, "response 2 "));
        }

        [Fact]
        public void AFailedSetupIsRetriedAndDisposeStillStopsTheClient()
        {
            var settings = new BrokenSettings();
            var logFile = new LogFile(Path.GetTempFileName());
            // The two empty delegates ignore the client's callbacks; the pipe name is derived from
            // the same service name the host uses.
            var client = new UserServiceClient(config, settings, new Log("Client", logFile), AgentInfo.GetUserServicePipeName(config.ServiceName), delegate { }, delegate { }) { TimeBetweenPings = 100 };
            // Polls client.State, failing after Wait.For's 30 second limit.
            void WaitForState(UserServiceClient.ConnectionState state, string what) => Wait.For(() => client.State == state, what);
            client.StartThread();
            WaitForState(UserServiceClient.ConnectionState.Connected, "the link");

            // the link drops and the new setup fails: the client is rebuilt once settings are read again
            settings.Broken = true;
            host.Dispose();
            WaitForState(UserServiceClient.ConnectionState.Faulted, "the failed setup");
            settings.Broken = false;
            // With readable settings and a running host, the client leaves Faulted and reconnects
            // on its own.
            host.Start();
            WaitForState(UserServiceClient.ConnectionState.Connected, "the reconnect");

            settings.Broken = true;
            host.Dispose();
            WaitForState(UserServiceClient.ConnectionState.Faulted, "the failed setup");
            // Disposing from the Faulted state must still leave the client Disconnected.
            client.Dispose();
            Assert.Equal(UserServiceClient.ConnectionState.Disconnected, client.State);
        }

        /// <summary>The synchronized writer locks itself while it writes.</summary>
        private string Output
        {
            get
            {
                // Taking the same lock stops ToString from running during a write into the
                // StringWriter.
                lock (hostOutput)
                {
                    return output.ToString();
                }
            }
        }

        private Thread StartRun()
        {
            var logFile = new LogFile(Path.GetTempFileName());
            // Background thread, so a Run that never ends does not keep the test process alive.
            var run = new Thread(() => UserProcess.Run(new Log("UserProc", logFile), logFile, config)) { IsBackground = true };
            run.Start();
            // Returns only after the host reports the session, so callers can send commands at
            // once.
            WaitForOutput("connected session=");
            return run;
        }

        private void WaitForOutput(string text)
        {
            Wait.For(() => Output.Contains(text), text);
        }

        /// <summary>Settings that cannot be read while Broken, as a damaged settings.json.</summary>
        private sealed class BrokenSettings : IApplicationSettings
        {
            /// <summary>
            /// Volatile because the test thread writes it while the client thread reads it.
            /// </summary>
            public volatile bool Broken;

            public T GetSettings<T>()
                where T : class
            {
                if (Broken)
                {
                    throw new InvalidDataException("settings.json cannot be read");
                }

                // Returns null for every T; the client still reaches Connected with that.
                return null;
            }
        }
    }
}
