/*
 * Picks one registry backend per target machine when it is constructed, then forwards every
 * registry operation to that backend unchanged. A host that IPParser reports as local gets a
 * LocalRegistryWrapper. A host whose resolved address is IPv6 gets a WMI-based or a PsExec-based
 * remote wrapper, depending on the configured executor type. Any other host makes the constructor
 * throw. The choice is made once, so every later call on the same instance goes through the same
 * backend.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using Microsoft.Win32;
using SnmpEnablerEngine.Helpers.RegistryHelpers;

namespace SnmpEnablerEngine.Helpers
{
    public class RegistryHelper : RegistryWrapper
    {
        private string _userName;
        private string _password;
        private string _domain;
        private string _machineName;
        /// <summary>
        /// The backend chosen in the constructor. Only the constructor assigns it, and every
        /// override below delegates to it.
        /// </summary>
        private RegistryWrapper _registryObject;


        public RegistryHelper(string userName, string password, string domain, string machineName, Settings settings)
        {
            _userName = userName;
            _password = password;
            _domain = domain;
            _machineName = machineName;
            // The address is resolved before the local check but is read only in the IPv6 test.
            // For a host that is not local, a null result ends in the exception below.
            var ip = IPParser.GetIpAddressFromHost(machineName);

            var isLocalIp = IPParser.IsLocalIpAddress(machineName);
            // Local hosts return here, so the executor type in settings plays no part for them.
            if (isLocalIp)
            {
                _registryObject = new LocalRegistryWrapper();
                return;
            }
            // Example: a host that resolves to an IPv4 address and is not local reaches the else
            // branch and throws, whatever the executor type.
            if (ip != null && ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // Any executor type other than WMI selects the PsExec wrapper.
                if (settings.ExecutorType == CommandExecutorType.WMI)
                {
                    _registryObject = new WmiRemoteRegistryWrapper(userName, password, domain, machineName, settings);
                }
                else
                {
                    _registryObject = new PsExecRegistryWrapper(userName, password, domain, machineName, settings);
                }
            }
            else 
                throw new Exception("Registry helper can work only with IPv6 devices and localhost");
        }

        /// <summary>
        /// Each override passes its arguments straight through, so its results and exceptions are
        /// those of the backend picked at construction.
        /// </summary>
        public override bool KeyExist(RegistryHive RootKey, string key)
        {
            return _registryObject.KeyExist(RootKey, key);
        }

        public override bool ValueExist(RegistryHive RootKey, string key, string valueName)
        {
            return _registryObject.ValueExist(RootKey, key, valueName);
        }

        public override void CreateKey(RegistryHive RootKey, string key)
        {
            _registryObject.CreateKey(RootKey, key);
        }

        public override void DeleteKey(RegistryHive RootKey, string key)
        {
            _registryObject.DeleteKey(RootKey, key);
        }

        public override ArrayList EnumerateKeys(RegistryHive RootKey, string key, bool subKeys)
        {
            return _registryObject.EnumerateKeys(RootKey, key, subKeys);
        }

        public override ArrayList EnumerateValues(RegistryHive RootKey, string key)
        {
            return _registryObject.EnumerateValues(RootKey, key);
        }

        public override string GetValue(RegistryHive RootKey, string key, string valueName, RegistryValueKind ValueType)
        {
            return _registryObject.GetValue(RootKey, key, valueName, ValueType);
        }

        public override void SetValue(RegistryHive RootKey, string key, string valueName, string value, RegistryValueKind ValueType)
        {
            _registryObject.SetValue(RootKey, key, valueName,value,ValueType);
        }

        public override void CreateValue(RegistryHive RootKey, string key, string valueName, RegistryValueKind ValueType, string value)
        {
            _registryObject.CreateValue(RootKey, key, valueName, ValueType, value);
        }

        public override void DeleteValue(RegistryHive RootKey, string key, string valueName)
        {
            _registryObject.DeleteValue(RootKey, key, valueName);
        }
    }
}
