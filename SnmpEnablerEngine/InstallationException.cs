/*
 * Exception for installation failures, carrying a message and optionally the exception that caused
 * it.
 */
using System;

namespace SnmpEnablerEngine
{
    public class InstallationException : Exception
    {
        public InstallationException(string message)
            : base(message)
        {
        }

        public InstallationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
