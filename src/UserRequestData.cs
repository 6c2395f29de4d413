using Torritix.Client.Framework.Plugin.UserProcess;

namespace Torritix.Client.Framework.UserProcess
{
    /// <summary>A request from the service, with the host proxy its answer goes back to.</summary>
    public sealed class UserRequestData
    {
        public UserRequestData(UserProcessRequest request, UserProcessRequestData requestData, IUserServiceHost serviceProxy)
        {
            Request = request;
            RequestData = requestData;
            ServiceProxy = serviceProxy;
        }

        public UserProcessRequest Request { get; }

        public UserProcessRequestData RequestData { get; }

        public IUserServiceHost ServiceProxy { get; }

        /// <summary>The same kind of request to the same plugin, with the same Msg and equal params.</summary>
        public bool IsDuplicate(UserRequestData other)
        {
            return other != null
                && Request == other.Request
                && RequestData.UserProcessPluginId == other.RequestData.UserProcessPluginId
                && RequestData.Msg == other.RequestData.Msg
                && Equals(RequestData.Param1, other.RequestData.Param1)
                && Equals(RequestData.Param2, other.RequestData.Param2);
        }
    }
}
