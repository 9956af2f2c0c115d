/*
 * Exception raised when the SNMP service feature cannot be found. The parameterless constructor
 * and the constructor taking only an inner exception supply a fixed default message, while the
 * other two take the caller's message.
 */
using System;
using System.ServiceProcess;
using Microsoft.Win32;
using RemoteCommandExec;
using SnmpEnablerEngine.Helpers;

namespace SnmpEnablerEngine
{
    public class FeatureNotFoundExeption : Exception
    {
      public FeatureNotFoundExeption(Exception ex)
        : base("SNMP service feature not found", ex)
      {
      }
      public FeatureNotFoundExeption()
        : base("SNMP service feature not found")
      {
      }

      public FeatureNotFoundExeption(string message)
        : base(message)
      {
      }

      public FeatureNotFoundExeption(string message, Exception ex)
        : base(message, ex)
      {
      }
    }
}
