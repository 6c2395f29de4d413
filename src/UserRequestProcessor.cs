using System;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.UserProcess.Interfaces;

namespace Torritix.Client.Framework.UserProcess
{
    /// <summary>
    /// Runs one request through the plugin it names on an STA thread and sends the plugin's answer
    /// back to the service.
    /// </summary>
    public sealed class UserRequestProcessor
    {
        private readonly IUserProcess userProcess;
        private readonly UserRequestData data;
        private readonly ILog log;
        private readonly bool isAsync;

        public UserRequestProcessor(IUserProcess userProcess, UserRequestData data, ILog log, bool isAsync)
        {
            this.userProcess = userProcess;
            this.data = data;
            this.log = log;
            this.isAsync = isAsync;
        }

        public event EventHandler ProcessComplete;

        /// <summary>When not async, returns only once the request is answered: the queue runs requests in order.</summary>
        public void StartThread()
        {
            var thread = new Thread(Process) { Name = "UserRequestProcessor", IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!isAsync)
            {
                thread.Join();
            }
        }

        private void Process()
        {
            object result = null;
            try
            {
                if (userProcess.FindPluginByGuid(data.RequestData.UserProcessPluginId) is IUserProcessPlugin plugin)
                {
                    result = plugin.OnAgentRequestReceived(data.RequestData.Msg, data.RequestData.Param1, data.RequestData.Param2);
                }
                else
                {
                    log?.Error($"no plugin {data.RequestData.UserProcessPluginId} for request Msg={data.RequestData.Msg}");
                }
            }
            catch (Exception ex)
            {
                log?.Error(ex, $"plugin {data.RequestData.UserProcessPluginId} failed on request Msg={data.RequestData.Msg}");
            }

            try
            {
                data.ServiceProxy?.ProcessResponse(data.RequestData, result);
            }
            catch (Exception ex)
            {
                log?.Error(ex, "the response could not be sent");
            }

            ProcessComplete?.Invoke(this, EventArgs.Empty);
        }
    }
}
