/*
 * Reads and writes a remote registry by calling methods of WMI's StdRegProv class, over a
 * connection opened once in the constructor with the given credentials. Each call builds its
 * in-parameters with Parameters and invokes through Call; through Invoke, a nonzero return becomes
 * a Win32Exception. Values travel as strings. GetValue converts DWORD, multi-string and binary
 * data to text, and SetValue parses that same text back, so one form round-trips.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Management;
using RemoteCommandExec;

namespace SnmpEnabler.Wmi.Registry
{
    /// <summary>
    /// Registry hives as StdRegProv names them
    /// </summary>
    public enum BaseKey : uint
    {
        /// <summary>
        /// hDefKey values StdRegProv expects for each hive.
        /// </summary>
        HKEY_CLASSES_ROOT = 0x80000000,
        HKEY_CURRENT_USER = 0x80000001,
        HKEY_LOCAL_MACHINE = 0x80000002,
        HKEY_USERS = 0x80000003,
        HKEY_CURRENT_CONFIG = 0x80000005
    }

    /// <summary>
    /// Selects the StdRegProv Get/Set method pair and the string form used for the data.
    /// </summary>
    public enum ValueType
    {
        String,
        ExpandedString,
        Binary,
        Dword,
        Multistring
    }

    /// <summary>
    /// Registry of a remote machine through WMI StdRegProv (root\default)
    /// </summary>
    public class RegistryRemote
    {
        /// <summary>
        /// Code StdRegProv returns when a key or value is missing.
        /// </summary>
        private const uint ERROR_FILE_NOT_FOUND = 2;
        /// <summary>
        /// Joins and splits multi-string entries: [a, b] reads as "a\nb" and is written back as the
        /// same two entries.
        /// </summary>
        private const string MULTISTRING_SEPARATOR = "\n";

        private readonly ManagementClass _registry;

        public RegistryRemote(string userName, string password, string domain, string machineName)
        {
            var co = new ConnectionOptions();
            co.Impersonation = ImpersonationLevel.Impersonate;
            co.EnablePrivileges = true;
            co.Username = new DeviceInformation { Domain = domain, Login = userName }.FullLogin;
            co.Password = password;

            var scope = new ManagementScope(string.Format("\\\\{0}\\ROOT\\DEFAULT", machineName), co);
            // Connect throws when the machine or credentials are refused, so no object is created
            // without a connection.
            scope.Connect();
            _registry = new ManagementClass(scope, new ManagementPath("StdRegProv"), null);
        }

        public bool KeyExist(BaseKey baseKey, string key)
        {
            ManagementBaseObject outParams;
            uint returnValue = Call("EnumKey", Parameters("EnumKey", baseKey, key, null), out outParams);
            // A missing key gives false; any other failure throws through Check.
            if (returnValue == ERROR_FILE_NOT_FOUND)
            {
                return false;
            }
            Check("EnumKey", key, returnValue);
            return true;
        }

        public void CreateKey(BaseKey baseKey, string key)
        {
            Invoke("CreateKey", Parameters("CreateKey", baseKey, key, null));
        }

        public void DeleteKey(BaseKey baseKey, string key)
        {
            Invoke("DeleteKey", Parameters("DeleteKey", baseKey, key, null));
        }

        public ArrayList EnumerateKeys(BaseKey baseKey, string key)
        {
            var names = (string[])Invoke("EnumKey", Parameters("EnumKey", baseKey, key, null))["sNames"];
            // sNames is null for a key without subkeys, which becomes an empty list.
            return new ArrayList(names ?? new string[0]);
        }

        public ArrayList EnumerateValues(BaseKey baseKey, string key)
        {
            var names = (string[])Invoke("EnumValues", Parameters("EnumValues", baseKey, key, null))["sNames"];
            // A key without values likewise yields an empty list.
            return new ArrayList(names ?? new string[0]);
        }

        /// <summary>
        /// Gets the value data as a string; an empty string where the value is missing
        /// </summary>
        public string GetValue(BaseKey baseKey, string key, string valueName, ValueType valueType)
        {
            string method = "Get" + MethodSuffix(valueType);
            ManagementBaseObject outParams;
            uint returnValue = Call(method, Parameters(method, baseKey, key, valueName), out outParams);
            if (returnValue != 0)
            {
                // 1 and 2: the value or its key is missing
                if (returnValue <= ERROR_FILE_NOT_FOUND)
                {
                    return string.Empty;
                }
                // Any other failure throws through Check.
                Check(method, key, returnValue);
            }

            object data = outParams[DataParameter(valueType)];
            // Data can still be null, which reads as empty like a missing value.
            if (data == null)
            {
                return string.Empty;
            }

            switch (valueType)
            {
                case ValueType.Dword:
                    // DWORD as decimal text, so 4 gives "4".
                    return Convert.ToUInt32(data).ToString(CultureInfo.InvariantCulture);
                case ValueType.Multistring:
                    return string.Join(MULTISTRING_SEPARATOR, (string[])data);
                case ValueType.Binary:
                    // Each byte as two uppercase hex digits: bytes 0x0A, 0xFF give "0AFF".
                    return string.Concat(((byte[])data).Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
                default:
                    return (string)data;
            }
        }

        public void SetValue(BaseKey baseKey, string key, string valueName, string value, ValueType valueType)
        {
            string method = "Set" + MethodSuffix(valueType);
            ManagementBaseObject inParams = Parameters(method, baseKey, key, valueName);

            object data;
            switch (valueType)
            {
                case ValueType.Dword:
                    // A non-numeric DWORD string throws FormatException before any WMI call.
                    data = uint.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case ValueType.Multistring:
                    // StringSplitOptions.None keeps empty entries, so "a\n\nb" writes three
                    // strings.
                    data = value.Split(new[] { MULTISTRING_SEPARATOR }, StringSplitOptions.None);
                    break;
                case ValueType.Binary:
                    // Two hex digits per byte: "0AFF" gives Range(0, 2) and bytes 0x0A, 0xFF; a
                    // lone trailing digit is ignored since Length / 2 rounds down.
                    data = Enumerable.Range(0, value.Length / 2)
                        .Select(i => byte.Parse(value.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture))
                        .ToArray();
                    break;
                default:
                    data = value;
                    break;
            }
            inParams[DataParameter(valueType)] = data;
            Invoke(method, inParams);
        }

        public void CreateValue(BaseKey baseKey, string key, string valueName, string value, ValueType valueType)
        {
            // The key path is created first so SetValue has a key to write to.
            CreateKey(baseKey, key);
            SetValue(baseKey, key, valueName, value, valueType);
        }

        public void DeleteValue(BaseKey baseKey, string key, string valueName)
        {
            Invoke("DeleteValue", Parameters("DeleteValue", baseKey, key, valueName));
        }

        private static string MethodSuffix(ValueType valueType)
        {
            switch (valueType)
            {
                case ValueType.ExpandedString:
                    return "ExpandedStringValue";
                case ValueType.Binary:
                    return "BinaryValue";
                case ValueType.Dword:
                    return "DWORDValue";
                case ValueType.Multistring:
                    return "MultiStringValue";
                default:
                    return "StringValue";
            }
        }

        private static string DataParameter(ValueType valueType)
        {
            // DWORD and binary data go in uValue and the string kinds in sValue, matching the
            // StdRegProv method parameters.
            return valueType == ValueType.Binary || valueType == ValueType.Dword ? "uValue" : "sValue";
        }

        private ManagementBaseObject Parameters(string method, BaseKey baseKey, string key, string valueName)
        {
            ManagementBaseObject inParams = _registry.GetMethodParameters(method);
            inParams["hDefKey"] = (uint)baseKey;
            inParams["sSubKeyName"] = key;
            // Key-level methods such as EnumKey and CreateKey take no value name, so it is set
            // only when given.
            if (valueName != null)
            {
                inParams["sValueName"] = valueName;
            }
            return inParams;
        }

        private uint Call(string method, ManagementBaseObject inParams, out ManagementBaseObject outParams)
        {
            outParams = _registry.InvokeMethod(method, inParams, null);
            // ReturnValue is a Win32 error code, 0 on success.
            return Convert.ToUInt32(outParams["ReturnValue"]);
        }

        private ManagementBaseObject Invoke(string method, ManagementBaseObject inParams)
        {
            ManagementBaseObject outParams;
            // The key name taken from the parameters goes into the error message.
            Check(method, (string)inParams["sSubKeyName"], Call(method, inParams, out outParams));
            return outParams;
        }

        private static void Check(string method, string key, uint returnValue)
        {
            if (returnValue != 0)
            {
                // The StdRegProv return code becomes the exception's NativeErrorCode.
                throw new Win32Exception((int)returnValue, string.Format("StdRegProv.{0} failed on {1} with {2}", method, key, returnValue));
            }
        }
    }
}
