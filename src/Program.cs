using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Exceptions;
using Torritix.Client.Framework.Security;
using System.Reflection;
using System.IO;
using System.Diagnostics;

namespace Torritix.Client.Framework.UserProcess
{
    /// <summary>
    /// Main package for User Process. 
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class Program
    {
        /// <summary>
        /// User Process Main constructor to check its own integrity by checking path redirection of its entry assembly. 
        /// </summary>        
        private Program()
        {
            // Confirming integrity of user process by checking Redirection of it's entry path.
            Assembly assembly = Assembly.GetEntryAssembly();
            // A null entry assembly or a location that is not a file on disk skips the check, and
            // startup continues.
            if (assembly != null && File.Exists(assembly.Location))
            {
                PathRedirectionReturn result = PathHelper.CheckPathRedirection(assembly.Location);
                // Any result other than Success, not only a detected redirection, aborts startup
                // with an exception.
                if (result != PathRedirectionReturn.Success)
                {
                    // Thrown from the constructor before Run registers the unhandled-exception
                    // handler, so this failure is not written to the event log by that handler.
                    throw new RedirectionDetectionException(
                        $"Redirection detected along the path {assembly.Location}. " +
                        $"Received the following return code: {result}");
                }
            }
        }

        /// <summary>
        /// Main process for User Process. 
        /// </summary>
        /// <param name="args"></param>
        [STAThread]
        public static void Main(string[] args)
        {
            var userProcessMain = new Program();
            userProcessMain.Run(args);
        }

        /// <summary>
        /// Calls appropriate methods to run user process and start listening user request. 
        /// </summary>
        /// <param name="args"></param>
        private void Run(string[] args)
        {
            // The handler only logs; it does not stop the process from terminating.
            AppDomain.CurrentDomain.UnhandledException += UnhandledException;

            // start the UserProcess
            ProcessRunUserProcess(args);
        }

        /// <summary>
        /// Runs user process with the single given argument. 
        /// </summary>
        /// <param name="args"></param>
        /// <exception cref="ArgumentException">invalid number of arguments</exception>
        private static void ProcessRunUserProcess(IReadOnlyList<string> args)
        {
            // Exactly one argument is required; zero or several arguments throw before UserProcess
            // starts.
            if (args.Count != 1)
            {
                throw new ArgumentException("invalid number of arguments");
            }

            UserProcess.Run(args[0]);
        }
        /// <summary>
        /// Callback for domain unhandled exceptions
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        private void UnhandledException(object sender, UnhandledExceptionEventArgs eventArgs)
        {
            var ex = eventArgs.ExceptionObject as Exception;

            // ExceptionObject need not be an Exception, so the null case logs a message without
            // details.
            EventLogHelper.WriteEventLog((ex == null)
                ? $"User Process Main Domain {nameof(UnhandledException)} was thrown"
                : $"User Process Main Domain {nameof(UnhandledException)} was thrown: " +
                  $"{ex.GetType()} - {nameof(Exception)} - {ex.Message} - {ex.StackTrace}", EventLogEntryType.Error);
        }
    }
}
