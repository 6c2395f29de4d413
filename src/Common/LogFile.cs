using System;
using System.IO;

namespace Torritix.Client.Framework.Common
{
    /// <summary>Appends lines to one file, shared by every Log that writes to it.</summary>
    public sealed class LogFile
    {
        private readonly string path;
        private readonly object sync = new();

        public LogFile(string path)
        {
            this.path = path;
        }

        public enum RolloverScheme
        {
            Single,
            Daily
        }

        public RolloverScheme Scheme { get; set; }

        /// <summary>Daily puts -yyyyMMdd before the extension.</summary>
        public void WriteLine(string line)
        {
            string file = Scheme == RolloverScheme.Daily
                ? Path.Combine(Path.GetDirectoryName(path), $"{Path.GetFileNameWithoutExtension(path)}-{DateTime.Now:yyyyMMdd}{Path.GetExtension(path)}")
                : path;
            lock (sync)
            {
                File.AppendAllText(file, line + Environment.NewLine);
            }
        }
    }
}
