/*
 * Logging contract: the format overloads take string.Format text with args, and the exception
 * overload takes plain text.
 */
using System;

namespace Torritix.Client.Framework.Common
{
    public interface ILog
    {
        void Trace(string format, params object[] args);

        void Info(string format, params object[] args);

        void Error(string format, params object[] args);

        void Error(Exception exception, string message);
    }
}
