/*
 * An exception that carries only a message, for a detected path redirection.
 */
using System;

namespace Torritix.Client.Framework.Common.Exceptions
{
    public class RedirectionDetectionException : Exception
    {
        public RedirectionDetectionException(string message)
            : base(message)
        {
        }
    }
}
