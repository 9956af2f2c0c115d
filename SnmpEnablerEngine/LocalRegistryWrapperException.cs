/*
 * Exception reporting a failure to modify the local registry. Two constructors supply a fixed
 * default message, and two take the caller's message, optionally with an inner exception.
 */
using System;
using RemoteCommandExec;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace SnmpEnablerEngine
{
    public class LocalRegistryWrapperException : Exception
    {
        public LocalRegistryWrapperException()
            : base("Can't modify local registry")
        {
        }
        public LocalRegistryWrapperException(Exception ex)
            : base("Can't modify local registry", ex)
        {
        }

        public LocalRegistryWrapperException(string message)
            : base(message)
        {
        }

        public LocalRegistryWrapperException(string message, Exception ex)
            : base(message, ex)
        {
        }
    }
}
