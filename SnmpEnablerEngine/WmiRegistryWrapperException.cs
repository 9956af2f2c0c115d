/*
 * Exception reporting a failure to modify a remote registry. Two constructors use a fixed default
 * message, and two take the caller's message.
 */
using System;
using System.Management;
using RemoteCommandExec;

namespace SnmpEnablerEngine
{
  public class WmiRegistryWrapperException : Exception
  {
    public WmiRegistryWrapperException()
      : base("Can't modify remote registry")
    {
    }
    public WmiRegistryWrapperException(Exception ex)
      : base("Can't modify remote registry", ex)
    {
    }

    public WmiRegistryWrapperException(string message)
      : base(message)
    {
    }

    public WmiRegistryWrapperException(string message, Exception ex)
      : base(message, ex)
    {
    }
  }
}
