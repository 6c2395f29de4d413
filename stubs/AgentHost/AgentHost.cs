// Stand-in for the agent's service: serves the user process's pipe with the same protocol code,
// sends it the requests typed on stdin and prints what comes back.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Plugin.UserProcess;
using Torritix.RPC.Management.JsonRPC;

namespace Torritix.Client.Framework.AgentHost
{
    public sealed class AgentHost : IUserServiceHost, IDisposable
    {
        private readonly string pipeName;
        private readonly TextWriter output;
        private JsonRpcManagement management;

        public AgentHost(string serviceName, TextWriter output)
        {
            pipeName = AgentInfo.GetUserServicePipeName(serviceName);
            this.output = output;
        }

        /// <summary>The user process's proxy, once it is connected.</summary>
        public IUserServiceClient Client { get; private set; }

        public static void Main(string[] args)
        {
            using (var host = new AgentHost(args[0], Console.Out))
            {
                host.Start();
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    try
                    {
                        host.Send(line);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"error {e.Message}");
                    }
                }
            }
        }

        /// <summary>Serves the pipe until a user process connects, and again after it drops.</summary>
        public void Start()
        {
            management = new JsonRpcManagement(Guid.NewGuid(), pipeName, WaitForClientAsync, new TraceSource("AgentHost", SourceLevels.Warning));
            management.PublishInterfaceAsync(typeof(IUserServiceHost), this);
            management.RpcConnectedEvent += OnConnected;
            management.RpcDisconnectedEvent += OnDisconnected;
            management.Start();
        }

        /// <summary>
        /// Fields split by '|': sync|plugin|msg[|param1[|param2]], async|..., stop. The plugin is a
        /// Guid or "base", msg a number or a UserRequest name; a param that is an integer goes as
        /// int, @file as that file's text.
        /// </summary>
        public void Send(string line)
        {
            IUserServiceClient client = Client ?? throw new InvalidOperationException("no user process is connected");
            string[] fields = line.Split('|');
            if (fields[0] == "stop")
            {
                client.OnStop();
                return;
            }

            UserProcessRequest request = fields[0] == "sync" ? UserProcessRequest.Synchronous
                : fields[0] == "async" ? UserProcessRequest.Asynchronous
                : throw new FormatException($"unknown command \"{fields[0]}\"");
            client.ProcessRequest(request, new UserProcessRequestData
            {
                UserProcessPluginId = fields[1] == "base" ? UserProcessConstants.BaseUserProcessPluginID : Guid.Parse(fields[1]),
                Msg = int.TryParse(fields[2], out int msg) ? msg : (int)Enum.Parse(typeof(UserRequest), fields[2]),
                Param1 = fields.Length > 3 ? Param(fields[3]) : null,
                Param2 = fields.Length > 4 ? Param(fields[4]) : null
            });
        }

        public void ProcessResponse(UserProcessRequestData requestData, object result)
        {
            output.WriteLine($"response {requestData.Msg} {result}");
        }

        public void Dispose()
        {
            management?.Dispose();
        }

        private static object Param(string text)
        {
            return int.TryParse(text, out int number) ? number : text.StartsWith("@") ? File.ReadAllText(text.Substring(1)) : (object)text;
        }

        private async Task<Stream> WaitForClientAsync(CancellationToken token)
        {
            var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(token);
                return pipe;
            }
            catch
            {
                pipe.Dispose();
                throw;
            }
        }

        private void OnConnected(object sender, EventArgs e)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    while (!await management.IsInterfaceAvailableAsync(typeof(IUserServiceClient)))
                    {
                        await Task.Delay(100);
                    }

                    var client = (IUserServiceClient)await management.GetInterfaceAsync(typeof(IUserServiceClient));
                    int session = await client.GetSessionIdAsync();
                    Client = client;
                    output.WriteLine($"connected session={session}");
                }
                catch (Exception ex)
                {
                    output.WriteLine($"error {ex.Message}");
                }
            });
        }

        private void OnDisconnected(object sender, EventArgs e)
        {
            Client = null;
            output.WriteLine("disconnected");
            management.Dispose();
            Start();
        }
    }
}
