using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.Common
{
    /// <summary>Reads settings.json beside the program: each settings class is the object named after it.</summary>
    public sealed class JsonFileSettings : IApplicationSettings
    {
        public T GetSettings<T>() where T : class
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
            return File.Exists(file) ? JObject.Parse(File.ReadAllText(file))[typeof(T).Name]?.ToObject<T>() : null;
        }
    }

    public sealed class LogSettings
    {
        public bool EnableRPCLogs { get; set; }
    }
}
