namespace Torritix.Client.Framework.Common
{
    public static class AgentInfo
    {
        /// <summary>The pipe on which the service listens for the user processes.</summary>
        public static string GetUserServicePipeName(string serviceName)
        {
            return $"{serviceName}.UserProcess";
        }
    }
}
