/*
 * Exception carrying a message together with the exception that caused it.
 */
using System;

namespace SnmpEnablerEngine
{
    public class PsExecRegistryWrapperException : Exception
    {
        public PsExecRegistryWrapperException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
