using System;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.UXLib.Dialogs;

namespace Torritix.Client.Framework.Plugin.UserProcess
{
    public enum UserProcessRequest
    {
        Synchronous,
        Asynchronous
    }

    public class UserProcessRequestData
    {
        public Guid UserProcessPluginId { get; set; }

        public int Msg { get; set; }

        public object Param1 { get; set; }

        public object Param2 { get; set; }
    }

    /// <summary>What the user process publishes to the service.</summary>
    public interface IUserServiceClient
    {
        void ProcessRequest(UserProcessRequest request, UserProcessRequestData requestData);

        ValueTask<int> GetSessionIdAsync();

        void OnStop();
    }

    /// <summary>What the service publishes to the user process.</summary>
    public interface IUserServiceHost
    {
        /// <summary>Returns a processed request's plugin answer.</summary>
        void ProcessResponse(UserProcessRequestData requestData, object result);
    }

    /// <summary>The requests of the CommonUI plugin.</summary>
    public enum UserRequest
    {
        Reboot = 1,
        Shutdown,
        CloseMessageBox,
        CancelReboot,
        DisplayMessageBox,
        DisplayToasterMessage,
        LockSystem
    }

    public static class UserProcessConstants
    {
        public static readonly Guid BaseUserProcessPluginID = new Guid(Framework.UserProcess.BaseUserProcessPlugin.PluginId);
    }

    public static class MutexHelper
    {
        /// <summary>Machine wide: a reboot is.</summary>
        public static string RebootRequiredMutexId => "Global\\{0F6A3B5E-2C1D-4E8F-9A7B-6D5C4B3A2918}";

        public static string GetRunningMutexName(IAgentConfig config)
        {
            return GetRunningMutexName(config.UserProcessMutexGuid);
        }

        /// <summary>The session id is added so each user session runs its own user process.</summary>
        public static string GetRunningMutexName(Guid mutexGuid)
        {
            return $"Global\\{mutexGuid:B}-{Platform.Instance.GetCurrentUserSessionId()}";
        }
    }

    public class RebootSettings
    {
        /// <summary>Seconds until the restart or shutdown.</summary>
        public int Timeout { get; set; }
    }

    public class ToasterMsgRequest
    {
        public string Title { get; set; }

        public string Message { get; set; }

        public string Tag { get; set; }
    }

    public class ToasterMsgResponse
    {
        public ToasterResult Result { get; set; }

        public string Tag { get; set; }
    }
}
