// Stand-in for the maker's JSON-RPC management library: one JSON-RPC link over a stream, handing
// on to StreamJsonRpc (header-delimited JSON). Both the user process and the AgentHost stand-in use it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;
using Torritix.RPC.Transport;

namespace Torritix.RPC.Management.JsonRPC
{
    /// <summary>
    /// Connects in the background, retrying until connected or disposed, then serves the published
    /// interfaces (methods named Interface.Method) and answers IsInterfaceAvailable for them.
    /// </summary>
    public class JsonRpcManagement : IDisposable
    {
        private readonly Guid id;
        private readonly string uri;
        private readonly Func<CancellationToken, Task<Stream>> connect;
        private readonly TraceSource traceSource;
        private readonly CancellationTokenSource cancel = new();
        private readonly List<KeyValuePair<Type, object>> published = new();
        private readonly OrderedContext dispatch = new();
        private JsonRpc rpc;

        public JsonRpcManagement(Guid id, string uri, Func<CancellationToken, Task<Stream>> connect, TraceSource traceSource)
        {
            this.id = id;
            this.uri = uri;
            this.connect = connect;
            this.traceSource = traceSource;
        }

        public event EventHandler RpcConnectedEvent;

        public event EventHandler RpcDisconnectedEvent;

        public void Start()
        {
            _ = Task.Run(RunAsync);
        }

        /// <summary>An interface published before the link is up is served from its first message.</summary>
        public Task PublishInterfaceAsync(Type type, object obj)
        {
            lock (published)
            {
                published.Add(new KeyValuePair<Type, object>(type, obj));
                rpc?.AddLocalRpcTarget(type, obj, new JsonRpcTargetOptions { MethodNameTransform = MethodNames(type) });
            }

            return Task.CompletedTask;
        }

        public Task<bool> IsInterfaceAvailableAsync(Type type)
        {
            return rpc.InvokeAsync<bool>("IsInterfaceAvailable", type.FullName);
        }

        public Task<object> GetInterfaceAsync(Type type)
        {
            return Task.FromResult(rpc.Attach(type, new JsonRpcProxyOptions { MethodNameTransform = MethodNames(type) }));
        }

        /// <summary>
        /// The link is closed on another thread: a published method may dispose its own link, and
        /// disposing a JsonRpc inside its own dispatch aborts the thread under Mono.
        /// </summary>
        public void Dispose()
        {
            cancel.Cancel();
            JsonRpc link;
            lock (published)
            {
                // The link is made under this lock after a last look at the cancellation, so it is
                // either not made or seen here.
                link = rpc;
            }

            _ = Task.Run(() =>
            {
                link?.Dispose();
                dispatch.Dispose();
            });
        }

        private async Task RunAsync()
        {
            Stream stream = null;
            while (stream == null && !cancel.IsCancellationRequested)
            {
                try
                {
                    stream = await connect(cancel.Token);
                }
                catch (Exception e) when (!cancel.IsCancellationRequested)
                {
                    traceSource.TraceEvent(TraceEventType.Verbose, 0, "{0} {1}: not connected - {2}", id, uri, e.Message);
                    await Task.Delay(500);
                }
                catch
                {
                    return;
                }
            }

            var formatter = new JsonMessageFormatter();
            formatter.JsonSerializer.Converters.Add(new Int32ObjectConverter());
            lock (published)
            {
                if (cancel.IsCancellationRequested)
                {
                    stream?.Dispose();
                    return;
                }

                rpc = new JsonRpc(new HeaderDelimitedMessageHandler(stream, stream, formatter))
                {
                    TraceSource = traceSource,
                    AllowModificationWhileListening = true,
                    SynchronizationContext = dispatch
                };
                rpc.AddLocalRpcMethod("IsInterfaceAvailable", new Func<string, bool>(IsPublished));
                foreach (KeyValuePair<Type, object> item in published)
                {
                    rpc.AddLocalRpcTarget(item.Key, item.Value, new JsonRpcTargetOptions { MethodNameTransform = MethodNames(item.Key) });
                }

                rpc.StartListening();
            }

            traceSource.TraceEvent(TraceEventType.Information, 0, "{0} {1}: connected", id, uri);
            RpcConnectedEvent?.Invoke(this, EventArgs.Empty);
            try
            {
                await rpc.Completion;
            }
            catch (Exception e)
            {
                traceSource.TraceEvent(TraceEventType.Warning, 0, "{0} {1}: {2}", id, uri, e.Message);
            }

            if (!cancel.IsCancellationRequested)
            {
                RpcDisconnectedEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Each published interface's methods are named Interface.Method on both sides.</summary>
        private static Func<string, string> MethodNames(Type type)
        {
            return name => $"{type.Name}.{name}";
        }

        private bool IsPublished(string fullName)
        {
            lock (published)
            {
                return published.Exists(item => item.Key.FullName == fullName);
            }
        }

        /// <summary>
        /// Runs the incoming calls in order on one background thread, as StreamJsonRpc's own context
        /// does, except that a call still running when the process exits is ended quietly: under Mono
        /// the abort at exit made StreamJsonRpc's context fail the whole process.
        /// </summary>
        private sealed class OrderedContext : SynchronizationContext, IDisposable
        {
            private readonly BlockingCollection<KeyValuePair<SendOrPostCallback, object>> calls = new();

            public OrderedContext()
            {
                new Thread(Run) { Name = "JsonRpc dispatch", IsBackground = true }.Start();
            }

            /// <summary>What is posted once the link has closed runs on the thread pool.</summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                try
                {
                    calls.Add(new KeyValuePair<SendOrPostCallback, object>(d, state));
                }
                catch (InvalidOperationException)
                {
                    ThreadPool.QueueUserWorkItem(_ => d(state));
                }
            }

            public void Dispose()
            {
                calls.CompleteAdding();
            }

            private void Run()
            {
                SetSynchronizationContext(this);
                foreach (KeyValuePair<SendOrPostCallback, object> call in calls.GetConsumingEnumerable())
                {
                    call.Key(call.Value);
                }
            }
        }

        /// <summary>
        /// Newtonsoft reads an integer held in an object-typed member as Int64; this gives it back as
        /// Int32 when it fits, as it was sent.
        /// </summary>
        private sealed class Int32ObjectConverter : JsonConverter
        {
            public override bool CanWrite => false;

            public override bool CanConvert(Type objectType) => objectType == typeof(object);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                JToken token = JToken.ReadFrom(reader);
                if (token.Type == JTokenType.Integer && token.Value<long>() is long value && value >= int.MinValue && value <= int.MaxValue)
                {
                    return (int)value;
                }

                return token is JValue plain ? plain.Value : token;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}

namespace Torritix.RPC.Management.JsonRPC.Client
{
    /// <summary>The client end of a link: connects through a PipeClient.</summary>
    public class JsonRpcClientManagement : JsonRpcManagement
    {
        public JsonRpcClientManagement(Guid id, string uri, PipeClient pipeClient, TraceSource traceSource)
            : base(id, uri, pipeClient.ConnectAsync, traceSource)
        {
        }
    }
}
