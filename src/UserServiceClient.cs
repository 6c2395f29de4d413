/*
 * Keeps a background thread attached to a host over a JSON-RPC pipe connection and passes the
 * host's calls to delegates supplied by the owner. The thread loop in OnThreadStart builds the
 * connection through SetupClient whenever none exists, then waits on wakeUpEvent for up to
 * TimeBetweenPings milliseconds. OnThreadStop sets that event so the loop sees ThreadAborting at
 * once. When the RPC layer reports a connection, OnRpcConnected publishes this object as
 * IUserServiceClient and fetches the IUserServiceHost proxy, while a disconnect tears the client
 * down and rebuilds it straight away. Every state change passes through SetConnectionState, which
 * traces transitions.
 */
using System;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Plugin.UserProcess;
using System.Diagnostics;
using Torritix.Client.Framework.Interfaces;
using System.Threading.Tasks;
using Torritix.RPC.Management.JsonRPC.Client;
using Torritix.RPC.Transport;


namespace Torritix.Client.Framework.UserProcess
{
   
    /// <summary>
    /// The connection objects below are replaced on each SetupClient call, so other code should not
    /// keep references to them.
    /// </summary>
    public sealed class UserServiceClient : FrameworkThread, IDisposable, IUserServiceClient
    {
        /* Private Variables
        ********************************************************* */
        private readonly AutoResetEvent wakeUpEvent; //Event to make the thread wakeup while waiting for connection

        /// <summary> Private Variables </summary>
        private readonly IAgentConfig _config;

        private readonly IApplicationSettings _settingsHelper;
        /// <summary>
        /// Backing value for State; it is assigned only inside SetConnectionState, so transitions
        /// get traced.
        /// </summary>
        private ConnectionState connectionState;
        /// <summary>
        /// Null means no usable client: the thread loop calls SetupClient when it sees null, and
        /// Close, a faulted pass or a failed setup set it back to null.
        /// </summary>
        private JsonRpcClientManagement clientManagement;
        /// <summary>
        /// Transport under clientManagement; a new one is created on every SetupClient call and
        /// disposed when the RPC layer reports a disconnect.
        /// </summary>
        private  PipeClient pipeClient;

        /// <summary>
        /// Set only when the host offers IUserServiceHost; nothing shown clears it on disconnect or
        /// fault, so State tells whether it is current.
        /// </summary>
        public IUserServiceHost Proxy { get; private set; }


           /* Constructors/Destructors
        ***************************************************** */

        public UserServiceClient(IAgentConfig config, IApplicationSettings settings, Common.Log log, string uri, MsgProc proc, StopProc stopProc)
            : base("AgentUserProcessWcfClient")
        {

            _config = config ?? throw new ArgumentNullException(nameof(config));
            _settingsHelper = settings ?? throw new ArgumentNullException(nameof(settings));

            // Log may be null, which is why the logging calls below use the null-conditional
            // operator.
            Log = log;

            // Created unsignalled, so the loop's WaitOne waits out the full ping interval unless
            // OnThreadStop sets it.
            wakeUpEvent = new AutoResetEvent(false);

            EndpointUri = uri;
            TimeDelayAfterFault = 10 * 1000; // 10 second delay between fault and connection attempt
            TimeBetweenPings = 30 * 1000; // 30 second delay between connection checks

            // The connectionState field already defaults to Disconnected, the first enum member,
            // so this assignment writes no trace.
            State = ConnectionState.Disconnected;

            // Captured once here; GetSessionIdAsync returns this cached value rather than looking
            // it up again.
            SessionId = (int)Platform.Instance.GetCurrentUserSessionId();

            OnMsgReceived = proc;
            OnStopReceived = stopProc;
        }

        /* Public Methods
        ************************************************************ */
        

        public void Dispose()
        {
            // Close also stops the thread when no client is set up, e.g. after a failed setup.
            Close();

            if (wakeUpEvent != null)
                wakeUpEvent.Close();
        }
        /// <summary>
		/// Publishes the body of the message that is being received.
		/// </summary>
		/// <param name="request">request?</param>
		/// <param name="requestData">data?</param>	
        public void ProcessRequest(UserProcessRequest request, UserProcessRequestData requestData)
        {
            // Send message
            OnMsgReceived?.Invoke(request, requestData);

            // Stamped after the handler returns, so a handler that throws leaves LastUpdate
            // unchanged.
            LastUpdate = DateTime.Now;


        }
        public ValueTask<int> GetSessionIdAsync()
        {
            // Completes synchronously with the cached id, so no Task is allocated.
            return new ValueTask<int>(SessionId);
        }


        public void OnStop()
        {

            // The owner's callback runs before Dispose stops the thread and disposes the RPC
            // client.
            OnStopReceived?.Invoke();


            Dispose();
        }

        public string EndpointUri { get; private set; }
        public DateTime LastUpdate { get; private set; }

        #region Performance
        /// <summary>
        /// Gets the Buffer size.
        /// </summary>
        public int BufferSize { get; set; }

        /// <summary>
        /// Gets the buffer pool size.
        /// </summary>
        public int BufferPoolSize { get; set; }

        /// <summary>
        /// Gets the received message size.
        /// </summary>
        public int ReceivedMessageSize { get; set; }

        #endregion

        public MsgProc OnMsgReceived { get; set; }
        public StopProc OnStopReceived { get; set; }

        public int SessionId { get; set; }

        /// <summary>
        /// Readable by anyone but set only from inside this class, always through
        /// SetConnectionState.
        /// </summary>
        public ConnectionState State
        {
            get
            {
                return connectionState;
            }

            private set
            {
                SetConnectionState(value);
            }
        }

        public int TimeBetweenPings { get; set; }
        public int TimeDelayAfterFault { get; set; }

        #region Delegates
        public delegate void MsgProc(UserProcessRequest request, UserProcessRequestData requestData);
        public delegate void StopProc();
        #endregion
        #region Enums
        public enum ConnectionState
        {
            Disconnected,
            Connecting,
            Connected,
            Faulted
        }
        #endregion


        public void Close()
        {
            // stop our thread
            StopThread();



            if (clientManagement != null)
            {
                // Both handlers are unhooked before Dispose, so a disconnect raised during
                // disposal does not reach OnRpcDisconnected and start SetupClient again.
                clientManagement.RpcConnectedEvent -= OnRpcConnected;
                clientManagement.RpcDisconnectedEvent -= OnRpcDisconnected;
                clientManagement.Dispose();
                clientManagement = null;
            }
        }

        protected override void OnThreadStart()
        {
            State = ConnectionState.Connecting;

            // iterate until stopped
            // and we're either connected or haven't yet tried to connect
            while (!ThreadAborting)
            {
                // Marks a failed pass; only a failed pass faults the state, waits out the delay
                // and drops the client.
                bool reset = false;

                try
                {
                    if (clientManagement == null)
                    {
                        // this should return after it has at least connected
                        // it will handle re-connects
                        SetupClient();
                    }

                    // Returns after TimeBetweenPings milliseconds (30000 by default) or as soon as
                    // OnThreadStop signals; the wait does not probe the connection itself.
                    wakeUpEvent.WaitOne(TimeBetweenPings);

                    if (ThreadAborting)
                        State = ConnectionState.Disconnected;
                }
                catch (ThreadAbortException)
                {
                    ThreadAborting = true;
                }
                catch (TimeoutException)
                {
                    // A timeout is treated like any other failure but is not logged.
                    reset = true;
                }
                catch (Exception e)
                {
                    reset = true;
                    Log?.Error("general exception in client - {0}", e.Message);
                }
                finally
                {
                    // With reset set, the pass marks Faulted and sleeps TimeDelayAfterFault, 10000
                    // ms by default, before looping; the client is dropped only while the thread
                    // is not stopping, which leaves it for Close to unhook and dispose.
                    if (reset)
                    {
                        State = ConnectionState.Faulted;
                        Sleep(TimeDelayAfterFault);
                    }

                    // reset
                    if (!ThreadAborting
                        && reset)
                    {
                        clientManagement?.Dispose();
                        clientManagement = null;
                    }
                }
            }
        }

        protected override void OnThreadStop()
        {
            // wake main thread
            wakeUpEvent.Set();
        }


        /// <summary>
        /// Also called from OnRpcDisconnected, outside the thread loop, so it can run while the
        /// loop is waiting.
        /// </summary>
        private void SetupClient()
        {
            try
            {
                TraceSource traceSource;

                // Missing LogSettings counts as tracing off; when tracing is on the source passes
                // every level, otherwise warnings and above only.
                bool enableTracing = _settingsHelper.GetSettings<LogSettings>()?.EnableRPCLogs ?? false;
                Log?.Info($"EnableRPCLogs is set to : {enableTracing}");

                if (enableTracing)
                {
                    traceSource = new TraceSource("USvcClnt", SourceLevels.All);
                }
                else
                {
                    traceSource = new TraceSource("USvcClnt", SourceLevels.Warning);
                }

                // Swaps the default listener for one that writes into the agent log.
                traceSource.Listeners.Remove("Default");
                traceSource.Listeners.Add(new CustomTraceListener(Log));

                // Pipe security is derived from the configured certificate hashes.
                var securitySettings = TransportSecurityHelper.GetPipeSecurity(_config.ValidCertificateHashes, Log);
                pipeClient = new PipeClient(EndpointUri, securitySettings, traceSource);

                // Each setup gives the client a fresh Guid.
                clientManagement = new JsonRpcClientManagement(Guid.NewGuid(), EndpointUri, pipeClient, traceSource);

                //Register for Return Trip event.
                clientManagement.RpcConnectedEvent += OnRpcConnected;
                clientManagement.RpcDisconnectedEvent += OnRpcDisconnected;
                // Handlers are attached before Start, so a connect event raised right away still
                // reaches OnRpcConnected.
                clientManagement.Start();
            }
            catch (Exception ex)
            {
                // A setup failure is logged and the client, half built or the one that dropped,
                // is let go, so the thread loop tries SetupClient again on its next pass.
                Log?.Error(ex, "RPC setup failed");
                clientManagement?.Dispose();
                clientManagement = null;
                State = ConnectionState.Faulted;
                LastUpdate = DateTime.Now;
            }
        }



        /// <summary>
        /// Reconnects immediately with no TimeDelayAfterFault pause; if SetupClient fails it leaves
        /// clientManagement null, and the thread loop retries after its next wake-up.
        /// </summary>
        private void OnRpcDisconnected(object sender, EventArgs e)
        {
            SetConnectionState(ConnectionState.Disconnected);
            pipeClient?.Dispose();
            if (clientManagement != null)
            {
                clientManagement.Dispose();
                clientManagement.RpcConnectedEvent -= OnRpcConnected;
                clientManagement.RpcDisconnectedEvent -= OnRpcDisconnected;
            }
            //try to reconnect.
            SetupClient();
        }

        /// <summary>
        /// The RPC calls run on a thread-pool task so the event handler returns without waiting.
        /// State becomes Connected only when the host offers IUserServiceHost; otherwise it keeps
        /// its previous value.
        /// </summary>
        private void OnRpcConnected(object sender, EventArgs e)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // Publishing first makes this object callable by the host before the proxy is
                    // requested.
                    await clientManagement.PublishInterfaceAsync(typeof(IUserServiceClient), this);
                    if (await clientManagement.IsInterfaceAvailableAsync(typeof(IUserServiceHost)))
                    {
                        var localProxy = await clientManagement.GetInterfaceAsync(typeof(IUserServiceHost));
                        Proxy = (IUserServiceHost)localProxy;
                        State = ConnectionState.Connected;
                        LastUpdate = DateTime.Now;
                    }
                }
                catch (Exception exc)
                {
                    Log?.Error(exc, "RPC setup failed");
                    State = ConnectionState.Faulted;
                    LastUpdate = DateTime.Now;
                }
            });
        }



        /// <summary>
        /// Traces only real changes, so setting the same value again writes nothing. The fault
        /// message shows the delay in seconds: 10000 ms gives 10.
        /// </summary>
        private void SetConnectionState(ConnectionState value)
        {


            if (connectionState != value)
            {
                if (value == ConnectionState.Connected)
                    Log?.Trace("connected to host");
                else if (value == ConnectionState.Connecting)
                    Log?.Trace("attempting to connect to host");
                else if (value == ConnectionState.Disconnected)
                    Log?.Trace("disconnected from host");
                else if (value == ConnectionState.Faulted)
                    Log?.Trace("host is not responding - will attempt to reconnect every {0} seconds", TimeDelayAfterFault / 1000);
                else
                    Log?.Trace("setting state to {0}", value);
            }

            // Assigned even when unchanged, so the stored value always matches the last request.
            connectionState = value;
        }
    }
}
