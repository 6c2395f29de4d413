using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Factories;
using Torritix.Client.Framework.Common.Interfaces;
using Torritix.Client.Framework.Common.PluginSource;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Plugin.UserProcess;
using Torritix.Client.Framework.UserProcess.Interfaces;
using Microsoft.Win32;

namespace Torritix.Client.Framework.UserProcess
{
    public sealed class UserProcess : IUserProcess, IPluginManagerExposer, IDisposable
    {
        private readonly IPluginLoader pluginLoader;

        private readonly IEventManager eventManager;
        private readonly UserServiceClient userServiceClient;

        private readonly Log log;

        private readonly LogFile logFile;

        private readonly IAgentConfig config;

        private readonly List<UserRequestData> requests;

        private readonly List<UserRequestProcessor> processors;

        private readonly ManualResetEvent syncEvent;

        private bool bAbort;

        private readonly object suspendResumeObject;

        public UserProcess(IAgentConfig config, Log log, LogFile logFile)
        {
            Microsoft.Requires.NotNull(config, nameof(config));
            this.config = config;

            // The caller's log is used when one is given; otherwise a new log is built on logFile,
            // which may itself be null.
            this.log = log ?? new Log("UserProc", logFile);
            this.logFile = logFile;
            this.log.WriteLogHeader();

            IPluginManagerConfig pluginManagerConfig = new PluginManagerConfig(
                CreatePluginCallback, // for creating plugins
                null, // no abort callback
                StartPlugins, // for starting plugins
                StartPluginInternal, // for starting plugin
                StopPlugins, // for stopping plugins
                StopPluginInternal) // for stopping plugin
            {
                AdditionalTrustedCertificateHashes = config.ValidCertificateHashes,
                ValidationSchema = config.PluginValidationSchema,
                CertificateStores = config.CertificateStores
            };

            // create plugin loader and load plugins from wherever we 
            // plan on storing local user process plugins
            pluginLoader = PluginManagerLoaderFactory.Create(config.UserProcessPluginLoaderType, pluginManagerConfig, this.log);
            //Create an event manager object to hold a list of registered events. 
            eventManager = new EventManager();

            syncEvent = new ManualResetEvent(false);

            requests = new List<UserRequestData>();
            processors = new List<UserRequestProcessor>();

            // determine which logfile scheme to use when creating
            // logs for user process plugins
            if (config is IAgentConfigWindows windowsAgentConfig)
            {
                // The rollover scheme is set on the shared logFile before any plugin calls
                // CreateLog, so plugin logs use it too. Non-Windows configs always use a single
                // file.
                if (this.logFile != null)
                {
                    this.logFile.Scheme = windowsAgentConfig.UserProcessLogFileScheme;
                }
            }
            else
            {
                if (this.logFile != null)
                {
                    this.logFile.Scheme = LogFile.RolloverScheme.Single;
                }
            }

            this.registryWrapper = RegistryWrapper.LocalMachine;
            var settings = new JsonFileSettings();
            userServiceClient = new UserServiceClient(
                config,
                settings,
                this.log,
                AgentInfo.GetUserServicePipeName(config.ServiceName),
                OnProcessRequest, // used to received requests from the service
                OnStop); // used to receive a stop event from the service

            suspendResumeObject = new object();

            // Subscribe to power mode changed event to suspend and resume IPC.
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
        }

        /// <summary>
        /// Other power modes such as StatusChange are ignored. SystemEvents raises these on its own
        /// thread, so the IPC calls below run alongside the queue loop.
        /// </summary>
        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    ResumeIPC();
                    break;
                case PowerModes.Suspend:
                    SuspendIPC();
                    break;
            }
        }


        private void SuspendIPC()
        {
            try
            {
                // Only the client call is under the lock; logging stays outside so a slow logger
                // does not hold up a concurrent resume.
                lock (suspendResumeObject)
                {
                    this.userServiceClient?.Close();
                }

                this.log?.Trace(
                    "Suspending IPC userProcess ... it could be as a result of power suspend");
            }
            catch (Exception e)
            {
                this.log?.Error("exception in suspending IPC userProcess - " + e.Message);
                this.log?.Trace(e.ToString());
            }
        }

        private void ResumeIPC()
        {
            try
            {
                lock (suspendResumeObject)
                {
                    this.userServiceClient?.StartThread();
                }

                this.log?.Trace(
                    "Resuming IPC userProcess ... it could be as a result of power resume");
            }
            catch (Exception e)
            {
                this.log?.Error("exception in resuming IPC userProcess - " + e.Message);
                this.log?.Trace(e.ToString());
            }
        }


        public void Dispose()
        {
            // The client is disposed before syncEvent so nothing signals an event that is already
            // disposed, and a later power event no longer reaches this object.
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            if (this.userServiceClient != null)
            {
                this.userServiceClient.Dispose();
            }

            if (this.syncEvent != null)
            {
                this.syncEvent.Dispose();
            }

            if (this.pluginLoader != null)
            {
                this.pluginLoader.Dispose();
            }
        }

        #region IUserProcess Members

        public string CompanyName => config.CompanyName;

        public string ProductName => config.ProductName;

        public string ProductVersion => config.ProductVersion;

        public string ServiceName => config.ServiceName;

        public string ProductRegKey => $"SOFTWARE\\{CompanyName}\\{ProductName}";

        public ILog CreateLog(string id)
        {
            // A null or empty id returns the process log itself rather than a new one.
            if (!string.IsNullOrEmpty(id))
            {
                return new Log(id, logFile, $"SOFTWARE\\{CompanyName}\\{ProductName}");
            }

            return log;
        }

        public IFrameworkPlugin FindPluginByGuid(Guid guid)
        {
            return PluginManager.FindPluginByGuid(guid);
        }

        public IFrameworkPlugin FindPluginById(string id)
        {
            return PluginManager.FindPluginById(id);
        }

        public IFrameworkPlugin FindPluginByType(Type interfaceType)
        {
            return PluginManager.FindPluginByType(interfaceType);
        }

        public T FindPluginByType<T>()
        {
            return (T)PluginManager.FindPluginByType(typeof(T));
        }

        public List<IFrameworkPlugin> FindPluginsByType(Type interfaceType)
        {
            return PluginManager.FindPluginsByType(interfaceType);
        }

        public void RaiseEvent(string eventName, object sender, EventManagerArgs e)
        {
            this.eventManager.RaiseEvent(eventName, sender, e, log);
        }

        public void RegisterForEvent(string eventName, EventManagerHandler handler)
        {
            eventManager.RegisterForEvent(eventName, handler);
        }

        public void UnregisterForEvent(string eventName, EventManagerHandler handler)
        {
            this.eventManager.UnregisterForEvent(eventName, handler);
        }

        #endregion

        public IPluginManager PluginManager => pluginLoader;

        [Obsolete("This property is DEPRECATED in favor of <see cref=\"GetRunningMutexName(IAgentConfig)\"/> or <see cref=\"GetRunningMutexName(Guid)\"")]
        public string RunningMutexName => MutexHelper.GetRunningMutexName(config.UserProcessMutexGuid);

        /// <summary>
        /// Runs with the XML config file given on the command line, logging to UserProcess.log
        /// beside the program.
        /// </summary>
        public static bool Run(string configFile)
        {
            var config = (AgentConfig)XmlHelper.DeserializeObject(typeof(AgentConfig), File.ReadAllText(configFile));
            var logFile = new LogFile(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "UserProcess.log"));
            return Run(new Log("UserProc", logFile), logFile, config);
        }

        // for running in Win32 (a.k.a non-Console app)
        public static bool Run(Log log, LogFile logFile, IAgentConfig config)
        {
            const string MethodName = nameof(Run);

            if (config == null)
            {
                // config is checked first because the Mutex name below is derived from it.
                throw new ArgumentNullException(nameof(config));
            }

            if (logFile == null)
            {
                throw new ArgumentNullException(nameof(logFile));
            }

            if (log == null)
            {
                throw new ArgumentNullException(nameof(log));
            }

            log?.Trace($"{MethodName} - Enter");

            // MUTEX SECURITY
            // as of right now (2018) we should be running elevated
            // if the unelevated process does try to open/create this mutex it will cause an ACCESS denied error
            string strProcMutex = MutexHelper.GetRunningMutexName(config);
            // The named mutex keeps a second copy from running with the same config, since only
            // the creator of the mutex runs the process. The using block releases the handle once
            // the queue loop returns.
            using (new Mutex(false, strProcMutex, out bool bCreatedMutex))
            {
                if (bCreatedMutex)
                {
                    UserProcess proc = new UserProcess(config, log, logFile);
                    proc.Start();
                    // Blocks until bAbort is set; Stop afterwards only sets the flag and signals
                    // again.
                    proc.ProcessQueuedRequests();
                    proc.Stop();
                }
                else
                {
                    log.Info($"user process is already running - mutex is {strProcMutex}");
                }
            }

            log?.Trace($"{MethodName} - Exit");

            return true;
        }

        public void Start()
        {
            bool bcurrentRunningElevated = ProcessSecurityHelperWrapper.IsCurrentProcessRunningElevated();

            log.Info("starting user process");
            Assembly entryAsm = Assembly.GetEntryAssembly();
            if (entryAsm != null)
            {
                log.Info("entryassem:        \"{0}\"", entryAsm.Location);
            }
            log.Info("userName:          \"{0}\"", Environment.UserName);
            log.Info("process sessionId: {0}", Platform.Instance.GetCurrentUserSessionId());
            log.Info("active sessionId:  {0}", Platform.Instance.GetActiveUserSessionId());
            log.Info("serviceName:       \"{0}\"", ServiceName);
            log.Info("productName:       \"{0}\" version {1}", ProductName, ProductVersion);
            log.Info("running elevated?  {0}", bcurrentRunningElevated ? "YES" : "NO");

            // Elevation is required unless the config allows unelevated execution; the elevation
            // result also picks the registry hive below.
            if (!bcurrentRunningElevated &&
                !config.AllowUnelevatedExecution)
            {
                throw new InvalidOperationException("UserProcess is required to run with elevated privileges");
            }

            string regKey = $@"SOFTWARE\{CompanyName}\{ProductName}\AgentPlugins";
            // Plugin registry entries come from HKLM when elevated and from HKCU otherwise.
            // OpenSubKey returns null when the key is absent; that null is passed to AddRegistry
            // unchanged.
            RegistryKey plugBaseKey = bcurrentRunningElevated ? Registry.LocalMachine.OpenSubKey(regKey) : Registry.CurrentUser.OpenSubKey(regKey);

            // create plugin sources for loading plugins via config options
            Assembly asm = Assembly.GetExecutingAssembly();
            List<IPluginSource> pluginSources = new PluginSourcesBuilder<IUserProcessPlugin>(log)
                .AddAssembly(asm.Location)
                .AddAssembly(entryAsm?.Location)
                .AddDirectory(Path.GetDirectoryName(asm.Location), config.PluginWildcards)
                .AddRegistry(plugBaseKey)
                .Build();
            plugBaseKey?.Close();

            pluginLoader.SetupPluginsFromSources<IUserProcessPlugin>(pluginSources);

            // Lock shared with SuspendIPC and ResumeIPC so a power event cannot close or restart
            // the client while it is being started.
            lock (suspendResumeObject)
            {
                // start worker thread to begin listening for incoming requests over IPC			
                userServiceClient.StartThread();
            }
        }

        public void Stop()
        {
            const string MethodName = nameof(Stop);

            log?.Trace($"{MethodName} - Enter");

            bAbort = true;
            syncEvent.Set();

            log?.Trace($"{MethodName} - Exit");
        }

        private IFrameworkPlugin CreatePluginCallback(Type t)
        {
            // Plugin types must have a public constructor that takes this UserProcess as its only
            // argument, or Activator throws.
            return (IFrameworkPlugin)Activator.CreateInstance(t, this);
        }

        private void OnProcessRequest(UserProcessRequest request, UserProcessRequestData requestData)
        {
            if (log != null)
            {
                IFrameworkPlugin plugin = PluginManager.FindPluginByGuid(requestData.UserProcessPluginId);
                string pluginName = plugin == null ? requestData.UserProcessPluginId.ToString() : PluginManager.GetPluginInfo(plugin).Name;
                // Only messages for the base plugin are cast to UserRequest for logging; if that
                // Msg is of another type, the cast throws before the request is queued or run.
                string szMsg = requestData.UserProcessPluginId == UserProcessConstants.BaseUserProcessPluginID ? ((UserRequest)requestData.Msg).ToString() : requestData.Msg.ToString();
                log.Trace("received request={0} Msg={1} Plugin=\"{2}\"", request, szMsg, pluginName);
            }

            // The proxy is captured now, so a later suspend or resume does not change the host
            // this request replies to.
            IUserServiceHost serviceProxy = userServiceClient.Proxy;
            UserRequestData data =
                new(request, requestData, serviceProxy);

            // Synchronous requests are serialized through the queue loop, and anything else runs
            // at once on its own processor.
            if (request == UserProcessRequest.Synchronous)
            {
                QueueSynchronousRequest(data);
            }
            else
            {
                RunAsynchronousRequest(data);
            }
        }

        private List<IFrameworkPlugin> StartPlugins(List<IFrameworkPlugin> plugins)
        {
            const string MethodName = nameof(StartPlugins);
            log?.Info($"{MethodName} - Enter");
            List<IFrameworkPlugin> plugs = new();

            // set userprocess state to starting up since plugins
            // are receiving a notification that they should start
            SetUserProcessState(UserProcessState.Starting);

            if (plugins != null && plugins.Any())
            {
                foreach (IFrameworkPlugin p in plugins)
                {
                    try
                    {
                        // Only plugins that implement ILifecycleManagement are started and
                        // returned. Any other plugin is skipped without an error, and one that
                        // throws is logged and left out.
                        if (StartPluginInternal(p))
                            plugs.Add(p);
                    }
                    catch (Exception ex)
                    {
                        PluginInfo info = PluginManager.GetPluginInfo(p);
                        log?.Error($@"{MethodName} - Plugin ""{info.Name}"" {info.Version} Id={info.Id} threw an exception - {ex.Message}");
                        log?.Trace($"{ex}");
                    }
                }
            }
            else
            {
                log?.Trace($"{MethodName} - Found 0 plugins to notify");
            }

            log?.Info($"{MethodName} - Exit");
            return plugs;
        }

        private List<IFrameworkPlugin> StopPlugins(List<IFrameworkPlugin> plugins)
        {
            const string MethodName = nameof(StopPlugins);
            log?.Info($"{MethodName} - Enter");
            List<IFrameworkPlugin> plugs = new();

            // set userprocess state to stopping since plugins
            // are receiving a notification that they should stop
            SetUserProcessState(UserProcessState.Stopping);

            if (plugins != null && plugins.Any())
            {
                foreach (IFrameworkPlugin p in plugins)
                {
                    try
                    {
                        if (StopPluginInternal(p))
                            plugs.Add(p);
                    }
                    catch (Exception ex)
                    {
                        PluginInfo info = PluginManager.GetPluginInfo(p);
                        log?.Error($@"{MethodName} - Plugin ""{info.Name}"" {info.Version} Id={info.Id} threw an exception - {ex.Message}");
                        log?.Trace($"{ex}");
                    }
                }
            }
            else
            {
                log?.Trace($"{MethodName} - Found 0 plugins to notify");
            }

            log?.Info($"{MethodName} - Exit");
            return plugs;
        }

        private bool StartPluginInternal(IFrameworkPlugin plugin)
        {
            // check if this plugin implements the common ILifecycleManagement interface
            if (plugin is ILifecycleManagement ilm)
            {
                // since some plugins may not implement INotifyPropertyChange we explicitly
                // check if plugin implements the ILifecycleManagement
                // and then treat with it differently in this case we will register 
                // the handler and send the notification since we know the plugin implements it
                // because it implements ILifecycleManagement
                ilm.PropertyChanged += UserProcess_PropertyChanged;

                // send this plugin a notification to start for whatever action it needs to taker 
                ilm.OnStart();
                return true;
            }

            return false;
        }

        private bool StopPluginInternal(IFrameworkPlugin plugin)
        {
            // check if this plugin implements the common ILifecycleManagement interface
            if (plugin is ILifecycleManagement ilm)
            {
                // send this plugin a notification to stop for whatever action it needs to taker 
                ilm.OnStop();
                return true;
            }
            return false;
        }

        private void OnStop()
        {
            log?.Info("Received OnStop via RPC - Enter");

            // set userprocess state to stopping since plugins
            // are receiving a notification that they should stop
            SetUserProcessState(UserProcessState.Stopping);
            // OnStop sets Stopping itself before StopPlugins, which sets it again. Only lifecycle
            // plugins are stopped here.
            List<IFrameworkPlugin> plugins = pluginLoader.FindPluginsByType(typeof(ILifecycleManagement));
            PluginManager.StopPlugins(plugins);

            // Like Stop, this only flags and wakes the loop; the flag is a plain bool written from
            // the IPC thread without a lock.
            bAbort = true;
            syncEvent.Set();

            log?.Info("OnStop - Exit");
        }

        private void UserProcess_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string szName = string.Empty;
            try
            {
                if (sender is IFrameworkPlugin fp)
                {
                    PluginInfo info = PluginManager.GetPluginInfo(fp);
                    szName = $@"""{info.Name}"" {info.Version} Id={info.Id}";
                }
            }
            catch (Exception ex)
            {
                log?.Error("UserProcess_PropertyChanged - Error getting plugin info " + ex.Message);
                log?.Trace(ex.ToString());
            }

            log?.Trace("UserProcess_PropertyChanged - Received change notification from plugin " +
                 szName + " waking up the thread");
            // Any property change wakes the queue loop, which then rechecks whether shutdown is
            // allowed; the property name is not inspected.
            syncEvent.Set();
        }

        private void SetUserProcessState(UserProcessState state)
        {
            if (state != userProcessState)
            {
                log?.Info($"{nameof(SetUserProcessState)} - Switched state from {userProcessState} to {state}");
                userProcessState = state;
            }
        }

        private void OnProcessComplete(object sender, EventArgs e)
        {
            // since this call is async, protect the list and 
            // make sure were the only ones accessing it
            lock (processors)
            {
                // A sender that is not a UserRequestProcessor is ignored.
                if (sender is UserRequestProcessor processor)
                {
                    // remove it right away so this won't get called again
                    processors.Remove(processor);
                }
            }
        }

        private void ProcessQueuedRequests()
        {
            // set userprocess state to running since all plugins 
            // are finished with their starting 
            SetUserProcessState(UserProcessState.Running);

            // Loop ends only once bAbort is set, by Stop or by OnStop from the service. Each pass
            // blocks until syncEvent is signalled by a queued request, a plugin property change or
            // a stop.
            while (bAbort == false)
            {
                syncEvent.WaitOne();
                // reset the event before the queue is read, so a request queued while it is
                // drained signals the next pass
                syncEvent.Reset();

                // bAbort is checked again after the wait because Stop and OnStop set the flag
                // before signalling, so a wake caused by a stop must not drain the queue.
                if (bAbort == false)
                {
                    // check if we're allowed to stop
                    // this might cause exception but we want to fail
                    // and understand what happen
                    if (AllowedToShutdown())
                    {
                        // set abort flag and initiate process stop
                        Stop();
                    }

                    UserRequestData data;
                    do
                    {
                        lock (requests)
                        {
                            // always look at first item.
                            data = requests.Count == 0 ? null : requests[0];
                        }
                        if (data != null)
                        {
                            // since these are queued and processed in order
                            // don't worry about them starting on top of each other

                            UserRequestProcessor thread = new UserRequestProcessor(this, data, log, false);

                            // start thread
                            thread.StartThread();
                        }

                        // lock and remove data from the list
                        lock (requests)
                        {
                            // Removing null from an empty list is a no-op, so this is harmless on
                            // the pass that finds nothing. Removal is by equality, which takes out
                            // the first matching item.
                            requests.Remove(data);
                        }
                    }
                    while (bAbort == false && data != null);
                }
            }

            // stop the thread that connects to the service
            userServiceClient.StopThread();
        }

        private void QueueSynchronousRequest(UserRequestData data)
        {
            // lock the list as we add this to the list.
            lock (requests)
            {
                bool bDuplicate = false;

                // Scanning stops at the first match; a request already queued keeps its place and
                // the new one is dropped, although the event is still set below.
                for (int index = 0; bDuplicate == false && index < requests.Count; index++)
                {
                    bDuplicate = requests[index].IsDuplicate(data);
                }

                if (bDuplicate == false)
                {
                    requests.Add(data);
                }
            }
            // set the event to wake up process queued requets.
            syncEvent.Set();
        }

        private void RunAsynchronousRequest(UserRequestData data)
        {
            // these requests will run as soon as they are received.
            UserRequestProcessor thread = new UserRequestProcessor(this, data, log, true);

            // create delegate for handling processing complete
            thread.ProcessComplete += OnProcessComplete;

            // lock the list as we add this to the list.
            lock (processors)
            {
                processors.Add(thread);
            }

            thread.StartThread();
        }

        private bool AllowedToShutdown()
        {
            log?.Trace($"{nameof(AllowedToShutdown)} - Enter");

            // only allowed to shutdown if in stopping state.
            bool bAllowed = false;

            // States are only ever set to Starting, Running and Stopping in this class; any state
            // other than Stopping refuses shutdown without asking plugins.
            if (userProcessState == UserProcessState.Stopping)
            {
                // Starts as allowed, so with no lifecycle plugins loaded the process may shut down
                // as soon as it is stopping.
                bAllowed = true;

                // every plugin managing its lifecycle must allow the shutdown
                List<IFrameworkPlugin> plugins = this.pluginLoader.FindPluginsByType(typeof(ILifecycleManagement));
                if (plugins != null && plugins.Any())
                {
                    foreach (IFrameworkPlugin p in plugins)
                    {
                        try
                        {
                            // The cast cannot fail for items found by ILifecycleManagement type,
                            // but any exception from the state getter counts as a refusal.
                            ILifecycleManagement lifeCycleMgmtPlugin = (ILifecycleManagement)p;

                            if (lifeCycleMgmtPlugin.LifecycleManagementState != LifecycleManagementState.PluginCanBeRemovedFromMemory)
                            {
                                PluginInfo info = PluginManager.GetPluginInfo(p);
                                log?.Info($@"{nameof(AllowedToShutdown)} - Plugin ""{info.Name}"" {info.Version} Id={info.Id} left in {lifeCycleMgmtPlugin.LifecycleManagementState} unable to shutdown yet");
                                // The loop keeps going after a refusal so every blocking plugin is
                                // logged in one pass.
                                bAllowed = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            // GetPluginInfo is called inside the catch handler; an exception from
                            // it here is not caught and leaves this method.
                            PluginInfo info = PluginManager.GetPluginInfo(p);
                            log?.Error($@"{nameof(AllowedToShutdown)} - Plugin ""{info.Name}"" {info.Version} Id={info.Id} threw an exception - {ex.Message}");
                            log?.Trace($"{ex}");
                            bAllowed = false;
                        }
                    }
                }
                else
                {
                    log?.Trace($"{nameof(AllowedToShutdown)} - Found 0 plugins to notify");
                }
            }

            log?.Trace($"{nameof(AllowedToShutdown)} - Exit retval {bAllowed}");
            return bAllowed;
        }

        // private members
        private UserProcessState userProcessState;
        private IRegistryWrapper registryWrapper;
    }
}
