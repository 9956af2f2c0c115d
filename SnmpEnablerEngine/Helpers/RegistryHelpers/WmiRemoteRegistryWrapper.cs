/*
 * Adapts the RegistryWrapper operations to a remote machine by forwarding them to a RegistryRemote
 * object built from the user name, password, domain and machine name given to the constructor.
 * Callers pass Microsoft.Win32 RegistryHive and RegistryValueKind values. The two private
 * converters translate these into the BaseKey and ValueType values that the remote object expects
 * before each forwarded call. An exception raised by a forwarded call is caught and rethrown as
 * WmiRegistryWrapperException, keeping the original message and the original exception as the
 * inner exception, so callers catch one type.
 */
using Microsoft.Win32;
using SnmpEnabler.Wmi.Registry;
using System;
using System.Collections;
using ValueType = SnmpEnabler.Wmi.Registry.ValueType;

namespace SnmpEnablerEngine.Helpers.RegistryHelpers
{
    /// <summary>
    /// Provides a simple wrapper around registry to provide registry values on remote machine
    /// </summary>
    /// <exception cref="WmiRegistryWrapperException">
    /// Is thrown if providing of registry value failed
    /// </exception>
    internal class WmiRemoteRegistryWrapper : RegistryWrapper
    {
        /// <summary>
        /// These hold the credentials and target host exactly as given to the constructor. The same
        /// four values are passed to the RegistryRemote instance when it is built, so changing
        /// these fields later does not change where or as whom the remote calls run.
        /// </summary>
        string _userName;
        string _password;
        string _domain;
        string _machineName;

        /// <summary>
        /// WMi Registry object which is to wrap around
        /// </summary>
        private RegistryRemote _remoteRegistry;

        /// <summary>
        /// Initializes a new instance of the WmiRemoteRegistryWrapper class
        /// </summary>
        public WmiRemoteRegistryWrapper(string userName, string password, string domain, string machineName, Settings settings)
        {
            _userName = userName;
            _password = password;
            _domain = domain;
            _machineName = machineName;
            // The remote registry object is created once here and reused by the forwarding methods
            // below for the lifetime of this wrapper.
            _remoteRegistry = new RegistryRemote(userName, password, domain, machineName);
        }

        /// <summary>
        /// Answers whether the key exists under the given hive on the remote machine. The hive is
        /// converted first, so a DynData request is looked up under HKEY_LOCAL_MACHINE.
        /// </summary>
        public override bool KeyExist(RegistryHive RootKey, string key)
        {
            try
            {
                return _remoteRegistry.KeyExist(this.ConvertRegistryHive(RootKey), key);
            }
            catch (Exception ex)
            {
                // The wrapped exception keeps the original one as its inner exception. The same
                // pattern repeats in the methods below, so a caller catching
                // WmiRegistryWrapperException sees failures from any of them.
                throw new WmiRegistryWrapperException(ex.Message, ex);
            }
        }

        public override bool ValueExist(RegistryHive RootKey, string key, string valueName)
        {
            bool result=  false;
            try
            {
               
                return result;
            }
            catch (Exception ex)
            {
                throw new WmiRegistryWrapperException(ex.Message, ex);
            }
        }
        
        public override void CreateKey(RegistryHive RootKey, string key)
        {
            try
            {
                _remoteRegistry.CreateKey(this.ConvertRegistryHive(RootKey), key);
            }
            catch (Exception ex)
            {
                throw new WmiRegistryWrapperException(ex.Message, ex);
            }
        }

        public override void DeleteKey(RegistryHive RootKey, string key)
        {
            try
            {
                _remoteRegistry.DeleteKey(this.ConvertRegistryHive(RootKey), key);
            }
            catch (Exception ex)
            {
                throw new WmiRegistryWrapperException(ex.Message, ex);
            }
        }

        public override ArrayList EnumerateKeys(RegistryHive RootKey, string key, bool subKeys)
        {
            try
            {
                return _remoteRegistry.EnumerateKeys(this.ConvertRegistryHive(RootKey), key);
            }
            catch (Exception ex)
            {
                throw new WmiRegistryWrapperException(ex.Message, ex);
            }
        }

        public override ArrayList EnumerateValues(RegistryHive RootKey, string key)
        {
            try
            {
                return _remoteRegistry.EnumerateValues(this.ConvertRegistryHive(RootKey), key);
            }
            catch (Exception ex)
            {
                throw new WmiRegistryWrapperException(ex.Message, ex);
            }
        }

        /// <summary>
        /// The value is returned as a string for every kind, so a caller reading a numeric kind
        /// such as DWord has to parse the text itself.
        /// </summary>
        public override string GetValue(RegistryHive RootKey, string key, string valueName, RegistryValueKind ValueType)
        {
            try
            {
                return _remoteRegistry.GetValue(this.ConvertRegistryHive(RootKey), key, valueName, this.ConvertRegistryValueKind(ValueType));
            }
            catch (Exception ex)
            {
                throw new WmiRegistryWrapperException(ex.Message, ex);
            }
        }

        /// <summary>
        /// A kind without a case in ConvertRegistryValueKind, such as QWord, is passed on as
        /// String.
        /// </summary>
        public override void SetValue(RegistryHive RootKey, string key, string valueName, string value, RegistryValueKind ValueType)
        {
            try
            {
                _remoteRegistry.SetValue(this.ConvertRegistryHive(RootKey), key, valueName, value, this.ConvertRegistryValueKind(ValueType));
            }
            catch (Exception ex)
            {
                throw new WmiRegistryWrapperException(ex.Message, ex);
            }
        }

        public override void CreateValue(RegistryHive RootKey, string key, string valueName, RegistryValueKind ValueType, string value)
        {
            try
            {
                // This override receives the kind before the value, but RegistryRemote.CreateValue
                // takes the value before the kind, so keep this argument order when editing either
                // signature.
                _remoteRegistry.CreateValue(this.ConvertRegistryHive(RootKey), key, valueName, value, this.ConvertRegistryValueKind(ValueType));
            }
            catch (Exception ex)
            {
                throw new WmiRegistryWrapperException(ex.Message, ex);
            }
        }

        public override void DeleteValue(RegistryHive RootKey, string key, string valueName)
        {
            try
            {
                _remoteRegistry.DeleteValue(this.ConvertRegistryHive(RootKey), key, valueName);
            }
            catch (Exception ex)
            {
                throw new WmiRegistryWrapperException(ex.Message, ex);
            }
        }

        #region ConvertMethods
        /// <summary>
        /// Maps a Win32 hive to the BaseKey used by RegistryRemote. The result starts as
        /// HKEY_LOCAL_MACHINE, so a hive without a case, for example PerformanceData, also resolves
        /// to it.
        /// </summary>
        private BaseKey ConvertRegistryHive(RegistryHive registryHive)
        {
            BaseKey result = BaseKey.HKEY_LOCAL_MACHINE;
            switch (registryHive)
            {
                case RegistryHive.ClassesRoot:
                    result = BaseKey.HKEY_CLASSES_ROOT;
                    break;
                case RegistryHive.CurrentConfig:
                    result = BaseKey.HKEY_CURRENT_CONFIG;
                    break;
                case RegistryHive.CurrentUser:
                    result = BaseKey.HKEY_CURRENT_USER;
                    break;
                // DynData is sent to HKEY_LOCAL_MACHINE, the same target as LocalMachine.
                case RegistryHive.DynData:
                    result = BaseKey.HKEY_LOCAL_MACHINE;
                    break;
                case RegistryHive.LocalMachine:
                    result = BaseKey.HKEY_LOCAL_MACHINE;
                    break;
                case RegistryHive.Users:
                    result = BaseKey.HKEY_USERS;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Maps a RegistryValueKind to the remote ValueType, for example DWord to Dword and
        /// ExpandString to ExpandedString. The String default means QWord, None and Unknown, which
        /// have no case below, are all handled as String.
        /// </summary>
        private ValueType ConvertRegistryValueKind(RegistryValueKind registryValueKind)
        {
            ValueType result = ValueType.String;
            switch (registryValueKind)
            {
                case RegistryValueKind.Binary:
                    result = ValueType.Binary;
                    break;
                case RegistryValueKind.DWord:
                    result = ValueType.Dword;
                    break;
                case RegistryValueKind.ExpandString:
                    result = ValueType.ExpandedString;
                    break;
                case RegistryValueKind.MultiString:
                    result = ValueType.Multistring;
                    break;
                case RegistryValueKind.String:
                    result = ValueType.String;
                    break;
            }
            return result;
        }
        #endregion
    }
}
