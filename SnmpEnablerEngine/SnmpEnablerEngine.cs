/*
 * Defines the data types an SNMP-enabling engine passes around: log entries for each processed
 * host, SNMP service settings, exceptions, and enums for status, OS edition, service pack and
 * executor kind. ProcessLogEntry and SNMPConfigurationSettings each render themselves as text, one
 * for display and export and one as a multi-line summary. LocalRegistryWrapper runs registry
 * operations against the local machine. It turns a RegistryHive into one of the static root keys,
 * opens the requested subkey for each call and disposes it before returning. Every failure it
 * meets is rethrown as LocalRegistryWrapperException, keeping the original message and the
 * original exception as its inner exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Management;
using System.Security;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;
using ValteMex.Common.Net;

namespace SnmpEnablerEngine
{
    /// <summary>
    /// One line of a processing log, optionally tied to a host IP. Status says how that step ended
    /// and TraceLevel rates its severity.
    /// </summary>
    public class ProcessLogEntry
    {
        public string IP { get; set; }
        public ProcessLogStatus Status { get; set; }
        public string Message { get; set; }
        public string Description { get; set; }
        public System.Diagnostics.TraceLevel TraceLevel { get; set; }

        /// <summary>
        /// Every other constructor chains into this one, so it is the only place the five
        /// properties are assigned.
        /// </summary>
        public ProcessLogEntry(string ip, ProcessLogStatus status, string message, string description, System.Diagnostics.TraceLevel level)
        {
            IP = ip;
            Status = status;
            Message = message;
            Description = description;
            TraceLevel = level;
        }

        /// <summary>
        /// Entries built this way get a null Description and TraceLevel.Off, so ToExportString
        /// leaves out the bracketed part.
        /// </summary>
        public ProcessLogEntry(string ip, ProcessLogStatus status, string message) : this(ip, status, message, null, System.Diagnostics.TraceLevel.Off) { }
        /// <summary>
        /// An empty IP is treated the same as a missing one by ToString and ToExportString, so
        /// these entries print without a host prefix.
        /// </summary>
        public ProcessLogEntry(ProcessLogStatus status, string message, string description, System.Diagnostics.TraceLevel level) : this("", status, message, description, level) { }
        public ProcessLogEntry(ProcessLogStatus status, string message) : this("", status, message) { }

        public override string ToString()
        {
            string s = string.IsNullOrEmpty(IP)
            			? Message
            			: string.Format("{0} -- {1}", IP, Message);
            return s;
        }

        public string ToExportString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(IP))
            {
                sb.Append(IP);
            }

            if (!string.IsNullOrEmpty(Message))
            {
                // The space is written even when no IP came before it, so an IP-less entry exports
                // as " #OK".
                sb.Append(" #" + Message);
            }

            if (!string.IsNullOrEmpty(Description))
            {
                sb.AppendFormat("[{0}]", Description);
            }

            return sb.ToString();
        }
    }

    public class SNMPConfigurationException : Exception
    {
        /// <summary>
        /// The parameterless and inner-exception constructors supply a fixed default message. The
        /// other two take the caller's text.
        /// </summary>
        public SNMPConfigurationException() : base("SNMP service configuration failed") { }
        public SNMPConfigurationException(Exception ex) : base("SNMP service configuration failed", ex) { }
        public SNMPConfigurationException(string message) : base(message) { }
        public SNMPConfigurationException(string message, Exception ex) : base(message, ex) { }
    }

    /// <summary>
    /// Holds the community string and host access rules for the SNMP service. Clone gives a copy
    /// whose host list can be changed without touching the original.
    /// </summary>
    public class SNMPConfigurationSettings : ICloneable
    {
        private List<string> _permittedHosts;

        public string CommunityString { get; set; }
        public bool AcceptAnyHosts { get; set; }
        /// <summary>
        /// The list is created on first read and has no setter, so callers add or remove hosts in
        /// place. Reading it never returns null.
        /// </summary>
        public List<string> PermittedHosts
        {
            get
            {
                if (_permittedHosts == null)
                {
                    _permittedHosts = new List<string>();
                }
                return _permittedHosts;
            }
        }

        #region ICloneable Members

        /// <summary>
        /// Returns a new object carrying the same two scalar values and its own list of hosts.
        /// </summary>
        public object Clone()
        {
            var cloned = new SNMPConfigurationSettings
            	            {
            	                CommunityString = CommunityString,
            	                AcceptAnyHosts = AcceptAnyHosts
            	            };
            // The clone receives a separate List instance, so later edits to either host list do
            // not show in the other.
            cloned.PermittedHosts.AddRange(PermittedHosts.ToList());
            return cloned;
        }

        #endregion

        /// <summary>
        /// Community "public", AcceptAnyHosts false and hosts "a" and "b" produce three lines:
        /// "Community string:public", "Accept any host:False" and "Permitted hosts:a,b", each
        /// ending with Environment.NewLine.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendFormat("Community string:{0}{1}", CommunityString, Environment.NewLine);
            sb.AppendFormat("Accept any host:{0}{1}", AcceptAnyHosts.ToString(), Environment.NewLine);
            sb.AppendFormat("Permitted hosts:{0}{1}", string.Join(",", PermittedHosts.ToArray()), Environment.NewLine);
            return sb.ToString();
        }
    }
}

namespace SnmpEnablerEngine.Helpers.RegistryHelpers
{
    /// <summary>
    /// Runs each registry operation directly against the local machine's registry through
    /// Microsoft.Win32.
    /// </summary>
    internal class LocalRegistryWrapper : RegistryWrapper
    {
        public LocalRegistryWrapper()
        {
            
        }

        #region RegistryHelperMethods

        /// <summary>
        /// Checks if a key exists in the registry
        /// </summary>
        /// <param name="RootKey">Registry hive</param>
        /// <param name="key">Registry key subkey that will be searched</param>
        /// <returns>TRUE if exists, FALSE otherwise</returns>
        public override bool KeyExist(RegistryHive RootKey, string key)
        {
            // The subkey is opened read-only and disposed when the method returns. A null result
            // from OpenSubKey means the key does not exist.
            try
            {
                RegistryKey rKey = GetRegistryKey(RootKey);
                using RegistryKey rSubKey = rKey.OpenSubKey(key);
                return rSubKey != null;
            }
            catch (Exception ex)
            {
                // Every method in this class wraps failures this way, for example access-denied or
                // security errors, so callers catch a single exception type.
                throw new LocalRegistryWrapperException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Checks if a value exists in the given key
        /// </summary>
        /// <param name="RootKey">Registry hive</param>
        /// <param name="key">Registry key</param>
        /// <param name="valueName">Registry value to check</param>
        /// <returns>TRUE if exists, FALSE otherwise</returns>
        public override bool ValueExist(RegistryHive RootKey, string key, string valueName)
        {
            try
            {
                RegistryKey rKey = GetRegistryKey(RootKey);
                using RegistryKey rSubKey = rKey.OpenSubKey(key);
                if (rSubKey != null)
                {
                    // Passing null as the default makes a missing value come back as null. Any
                    // stored value, even an empty string, counts as existing.
                    object v = rSubKey.GetValue(valueName, null);
                    return (v != null);
                }
                else
                {
                    return false;    
                }
            }
            catch (Exception ex)
            {
                throw new LocalRegistryWrapperException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates a subkey under the specified key
        /// </summary>
        /// <param name="RootKey">Registry hive</param>
        /// <param name="key">Registry key, under which the subkey will be created</param>
        public override void CreateKey(RegistryHive RootKey, string key)
        {
            try
            {
                RegistryKey rKey = GetRegistryKey(RootKey);
                // CreateSubKey opens the key if it already exists, so calling this on an existing
                // key succeeds and changes nothing. The returned handle is closed at once because
                // only the key's existence matters.
                rKey.CreateSubKey(key)?.Close();
            }
            catch (Exception ex)
            {
                throw new LocalRegistryWrapperException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Deletes a subkey
        /// </summary>
        /// <param name="RootKey">Registry hive</param>
        /// <param name="key">Registry key, under which the subkey is</param>
        public override void DeleteKey(RegistryHive RootKey, string key)
        {
            try
            {
                RegistryKey rKey = GetRegistryKey(RootKey);
                // With throwOnMissingSubKey set to false, deleting an absent key is a no-op. A key
                // that still has subkeys cannot be removed this way and ends up wrapped as
                // LocalRegistryWrapperException.
                rKey.DeleteSubKey(key, false);
            }
            catch (Exception ex)
            {
                throw new LocalRegistryWrapperException(ex.Message, ex);
            }
        }

        /// <summary>
        ///  Enumerates subkeys under the current Key
        /// </summary>
        /// <param name="RootKey">Registry hive</param>
        /// <param name="key">Registry key, under which we want to get all subkeys</param>
        /// <param name="subKeys">Defines if we want to get both names and values</param>
        /// <returns></returns>
        public override ArrayList EnumerateKeys(RegistryHive RootKey, string key, bool subKeys)
        {
            try
            {
                RegistryKey rKey = GetRegistryKey(RootKey);
                using RegistryKey rSubKey = rKey.OpenSubKey(key);
                if (rSubKey != null)
                {
                    // Returns only the names of the immediate child keys. A missing key and a key
                    // with no children both give an empty list rather than null.
                    if (rSubKey.GetSubKeyNames().Length > 0)
                    {
                        return new ArrayList(rSubKey.GetSubKeyNames());
                    }
                    else
                    {
                        return new ArrayList();
                    }
                }
                else
                {
                    return new ArrayList();
                }
            }
            catch (Exception ex)
            {
                throw new LocalRegistryWrapperException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Enumerates values under the current Key
        /// </summary>
        /// <returns>ArrayList of strings, containing all values</returns>
        public override ArrayList EnumerateValues(RegistryHive RootKey, string key)
        {
            try
            {
                RegistryKey rKey = GetRegistryKey(RootKey);
                using RegistryKey rSubKey = rKey.OpenSubKey(key);
                if (rSubKey != null)
                {
                    // Lists value names only, not their data. The unnamed default value, if set,
                    // shows up as an empty string. A missing key gives an empty list.
                    if (rSubKey.GetValueNames().Length > 0)
                    {
                        return new ArrayList(rSubKey.GetValueNames());
                    }
                    else
                    {
                        return new ArrayList();
                    }
                }
                else
                {
                    return new ArrayList();
                }
            }
            catch (Exception ex)
            {
                throw new LocalRegistryWrapperException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Gets the value of the specified registry key
        /// </summary>
        /// <param name="RootKey">Registry hive</param>
        /// <param name="key">Registry key</param>
        /// <param name="valueName">Registry value name</param>
        /// <param name="ValueType">Registry value type</param>
        /// <returns></returns>
        public override string GetValue(RegistryHive RootKey, string key, string valueName, RegistryValueKind ValueType)
        {
            try
            {
                RegistryKey rKey = GetRegistryKey(RootKey);
                using RegistryKey rSubKey = rKey.OpenSubKey(key);
                if (rSubKey != null)
                {
                    // The stored data is read as whatever type the registry holds and is then
                    // converted to a string with the invariant culture. A DWORD of 161, for
                    // example, becomes "161".
                    object o = rSubKey.GetValue(valueName, null);
                    if (o!=null)
                    {
                        return Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // An absent value and an absent key both return an empty string, so
                        // callers cannot tell them apart from a value that is stored as empty.
                        return "";
                    }
                }
                else
                {
                    return "";
                }
            }
            catch (Exception ex)
            {
                throw new LocalRegistryWrapperException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Sets the value for the specified key
        /// </summary>
        /// <param name="RootKey">Registry hive</param>
        /// <param name="key">Registry key</param>
        /// <param name="valueName">Registry value name</param>
        /// <param name="value">Registry value</param>
        /// <param name="ValueType">Registry value type</param>
        public override void SetValue(RegistryHive RootKey, string key, string valueName, string value, RegistryValueKind ValueType)
        {
            try
            {
                // CreateSubKey opens the key for writing and creates any missing part of the path,
                // so setting a value under a new key creates that key first.
                RegistryKey rKey = GetRegistryKey(RootKey);
                using RegistryKey rSubKey = rKey.CreateSubKey(key);
                if (rSubKey != null)
                {
                    // The string is stored with the requested kind. The registry API converts it
                    // for the chosen kind, and a string it cannot convert makes it throw, which
                    // lands in the wrapper exception.
                    rSubKey.SetValue(valueName, value, ValueType);
                }
            }
            catch (Exception ex)
            {
                throw new LocalRegistryWrapperException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates the specified value in the specified key.
        /// If the key doesn't exist, it will also be created.
        /// </summary>
        /// <param name="RootKey">Registry hive</param>
        /// <param name="key">Registry key</param>
        /// <param name="valueName">Registry value name</param>
        /// <param name="ValueType">Registry value type</param>
        /// <param name="value">Registry value</param>
        public override void CreateValue(RegistryHive RootKey, string key, string valueName, RegistryValueKind ValueType, string value)
        {
            try
            {
                // Does the same work as SetValue but names the default permission check
                // explicitly. An existing value of that name is overwritten.
                RegistryKey rKey = GetRegistryKey(RootKey);
                using RegistryKey rSubKey = rKey.CreateSubKey(key, RegistryKeyPermissionCheck.Default);
                if (rSubKey != null)
                {
                    rSubKey.SetValue(valueName, value, ValueType);
                }
            }
            catch (Exception ex)
            {
                throw new LocalRegistryWrapperException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Deletes the selected value from the specified subkey
        /// </summary>
        /// <param name="RootKey">Registry hive</param>
        /// <param name="key">Registry key</param>
        /// <param name="valueName">Registry value name</param>
        public override void DeleteValue(RegistryHive RootKey, string key, string valueName)
        {
            try
            {
                using RegistryKey rKey = GetRegistryKey(RootKey).OpenSubKey(key, true);
                // The key is opened writable because deleting requires write access. A missing key
                // is silently skipped.
                if (rKey != null)
                {
                    // Passing false means a value that is already gone does not raise an error.
                    rKey.DeleteValue(valueName, false);
                }
            }
            catch (Exception ex)
            {
                throw new LocalRegistryWrapperException(ex.Message, ex);
            }
        }

        #endregion

        /// <summary>
        /// Maps the hive enum to the matching static root key. The root keys are shared by the
        /// process, which is why callers dispose only the subkeys they open, never this result.
        /// </summary>
        private RegistryKey GetRegistryKey(RegistryHive registryHive)
        {
            // Starting from LocalMachine means any hive value not listed in the switch falls back
            // to HKEY_LOCAL_MACHINE rather than failing.
            RegistryKey rKey = Registry.LocalMachine;
            switch (registryHive)
            {
                case RegistryHive.ClassesRoot:
                    rKey = Registry.ClassesRoot;
                    break;

                case RegistryHive.CurrentConfig:
                    rKey = Registry.CurrentConfig;
                    break;

                case RegistryHive.CurrentUser:
                    rKey = Registry.CurrentUser;
                    break;

                case RegistryHive.DynData:
                    rKey = Registry.DynData;
                    break;

                case RegistryHive.LocalMachine:
                    rKey = Registry.LocalMachine;
                    break;

                case RegistryHive.PerformanceData:
                    rKey = Registry.PerformanceData;
                    break;

                case RegistryHive.Users:
                    rKey = Registry.Users;
                    break;
            }
            return rKey;
        }

    }
}

namespace ValteMex.Common.Net
{
    /// <summary>
    /// Result of classification of an IP address
    /// </summary>
    public enum AddressClassEnum
    {
        ClassA,
        ClassB,
        ClassC,
        ClassD,
        ClassE,

        /// <summary>
        /// Unknown class
        /// </summary>
        ClassUnknown

    }
}

namespace SnmpEnablerEngine
{
    // Engine related enums
    #region EngineEnums

    public enum ProcessLogStatus
    {
        /// <summary>
        /// Each member is a distinct power of two, so several statuses can be OR-ed into one mask
        /// without colliding. None is 1, which leaves 0 unnamed.
        /// </summary>
        None = 1,
        OK = 2,
        Failed = 4,
        Canceled = 8,
        NotResponding = 16,
        LoginFailed = 32,
        ConfiguringFailed = 64,
        StartingFailed = 128,
        ProcessFinished = 256,
        Note = 512
    }

    #endregion

    // Windows Versions...
    #region WindowsVersionsEnums

    public enum WindowsVersion
    {
        /// <summary>
        /// Undefined is the zero value, so an uninitialized WindowsVersion field reads as
        /// Undefined.
        /// </summary>
        Undefined,
        WinXPHome,
        WinXPProf,
        WinXPProfx64,
        Win2003WebEdition,
        Win2003Standard,
        Win2003Standardx64,
        Win2003Enterprise,
        Win2003Datacenter,
        Win2003Enterprisex64,
        Win2003Datacenterx64, 
        Win2003R2Enterprise,
        Win2003R2Standard,
        Win2003R2Datacenter,
        Win2003R2Enterprisex64,
        Win2003R2Standardx64,
        Win2003R2Datacenterx64, 
    }

    public enum WindowsServicePackVersion
    {
        /// <summary>
        /// Like ProcessLogStatus, the members are powers of two starting at 1, so a
        /// default-initialized field (0) matches no named member, not even None.
        /// </summary>
        None = 1,
        SP1 = 2,
        SP2 = 4,
        SP3 = 8
    }

    public enum CommandExecutorType
    {
        PSE,
        WMI
    }

    #endregion

    public class ServiceNotFoundException : Exception
    {
        /// <summary>
        /// Mirrors SNMPConfigurationException: the parameterless and inner-exception forms use a
        /// fixed "not found" message.
        /// </summary>
        public ServiceNotFoundException() : base("SNMP service not found") { }
        public ServiceNotFoundException(Exception ex): base("SNMP service not found", ex) { }
        public ServiceNotFoundException(string message) : base(message) { }
        public ServiceNotFoundException(string message, Exception ex) : base(message, ex) { }
    }
}
