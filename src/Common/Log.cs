using System;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// Writes "time level [id] text" lines to a LogFile, or to the console when there is none.
    /// </summary>
    public class Log : ILog
    {
        private const int ErrorLevel = 0;
        private const int InfoLevel = 1;
        private const int TraceLevel = 2;

        private readonly string id;
        private readonly LogFile logFile;
        private readonly int logLevel;

        public Log(string id, LogFile logFile)
            : this(id, logFile, null)
        {
        }

        /// <summary>
        /// The DWORD LogLevel under HKLM\regKey, read once, limits what is written: 0 errors, 1 and
        /// info, 2 or absent and trace.
        /// </summary>
        public Log(string id, LogFile logFile, string regKey)
        {
            this.id = id;
            this.logFile = logFile;
            using (RegistryKey key = regKey == null ? null : Registry.LocalMachine.OpenSubKey(regKey))
            {
                logLevel = key?.GetValue("LogLevel") as int? ?? TraceLevel;
            }
        }

        public void WriteLogHeader()
        {
            Write("INFO", $"===== {Assembly.GetEntryAssembly()?.GetName()} process {Process.GetCurrentProcess().Id} =====", null);
        }

        public void Trace(string format, params object[] args)
        {
            if (logLevel >= TraceLevel)
            {
                Write("TRACE", format, args);
            }
        }

        public void Info(string format, params object[] args)
        {
            if (logLevel >= InfoLevel)
            {
                Write("INFO", format, args);
            }
        }

        public void Error(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        public void Error(Exception exception, string message)
        {
            Write("ERROR", $"{message} - {exception}", null);
        }

        /// <summary>Formats only when args are given: callers pass text that holds braces.</summary>
        private void Write(string level, string format, object[] args)
        {
            string text = args == null || args.Length == 0 ? format : string.Format(format, args);
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level,-5} [{id}] {text}";
            if (logFile == null)
            {
                Console.WriteLine(line);
            }
            else
            {
                logFile.WriteLine(line);
            }
        }
    }
}
