/*
 * Reads and writes the registry of a remote machine by running the REG command-line tool through a
 * PsExecCommandExecutor and parsing the text it prints. Each public operation first trims trailing
 * backslashes from the key. It then builds a REG ADD, DELETE or QUERY command line from the hive
 * abbreviation and a quoted key, and runs it. For queries, the captured output goes to private
 * parsers that split it on CRLF and pick out key names, value names or value data, converting hex
 * DWORD and QWORD data to decimal text. Failures from the public operations are rethrown as
 * PsExecRegistryWrapperException with the original as the inner exception.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using RemoteCommandExec;

namespace SnmpEnablerEngine.Helpers.RegistryHelpers
{
    internal class PsExecRegistryWrapper : RegistryWrapper
    {
        private string _userName;
        private string _password;
        private string _domain;
        private string _machineName;
        private string _psExecPath;
        /// <summary>
        /// Built once from the constructor's credentials and the executor path in settings. Every
        /// REG command in this class runs through it.
        /// </summary>
        private PsExecCommandExecutor _psExecCommandExecutor;

        public PsExecRegistryWrapper(string userName, string password, string domain, string machineName, Settings settings)
        {
            _userName = userName;
            _password = password;
            _domain = domain;
            _machineName = machineName;
            _psExecPath = settings.ExecutorPath;
            var deviceInformation = new DeviceInformation();
            deviceInformation.Device = machineName;
            deviceInformation.Domain = domain;
            deviceInformation.Login = userName;
            deviceInformation.Password = password;
            _psExecCommandExecutor = new PsExecCommandExecutor(deviceInformation, _psExecPath);
        }

        public override bool KeyExist(RegistryHive RootKey, string key)
        {
            // Trailing backslashes are removed so the key joined after the hive does not end in a
            // separator.
            key = DeleteLastSlash(key);
            try
            {
                // Existence is inferred from a recursive query: the key counts as present when at
                // least one output line contains the key text.
                var keys = EnumerateKeys(RootKey, key, true);
                return keys.Count > 0;
            }
            catch (Exception ex)
            {
                throw new PsExecRegistryWrapperException(ex.Message, ex);
            }
        }

        public override bool ValueExist(RegistryHive RootKey, string key, string valueName)
        {
            key = DeleteLastSlash(key);
            return false;
        }

        public override void CreateKey(RegistryHive RootKey, string key)
        {
            key = DeleteLastSlash(key);
            try
            {
                string output;
                // The opening quote is attached to the hive and the closing quote to the sanitized
                // key, so the format yields "HKLM\key" as one quoted argument. /ve creates the key
                // together with an empty default value.
                _psExecCommandExecutor.RunBat("REG", string.Format(@"ADD {0}\{1} /ve /f", "\"" + ParseRegistryHive(RootKey), SanitizeArgument(key) + "\""), out output);
                // The default value added by /ve is removed again, so the new key is left with no
                // values.
                DeleteDefaultValue(RootKey, key);
            }
            catch (Exception ex)
            {
                throw new PsExecRegistryWrapperException(ex.Message, ex);
            }
        }

        public override void DeleteKey(RegistryHive RootKey, string key)
        {
            key = DeleteLastSlash(key);
            try
            {
                string output;
                // /f suppresses REG's confirmation prompt, which a non-interactive remote run
                // could not answer.
                _psExecCommandExecutor.RunBat("REG", string.Format(@"DELETE {0}\{1} /f", "\"" + ParseRegistryHive(RootKey), SanitizeArgument(key) + "\""), out output);
            }
            catch (Exception ex)
            {
                throw new PsExecRegistryWrapperException(ex.Message, ex);
            }
        }

        public override ArrayList EnumerateKeys(RegistryHive RootKey, string key, bool subKeys)
        {
            key = DeleteLastSlash(key);
            try
            {
                string output;
                // When subKeys is true, /s makes the query recurse, so the output lists the path
                // of every descendant key.
                _psExecCommandExecutor.RunBat("REG", string.Format(@"QUERY {0}\{1} " + (subKeys ? "/s" : ""), "\"" + ParseRegistryHive(RootKey), SanitizeArgument(key) + "\""), out output);
                // The private overload keeps only the lines that contain the key text and reduces
                // each one to its last path segment.
                return EnumerateKeys(output, key);
            }
            catch (Exception ex)
            {
                throw new PsExecRegistryWrapperException(ex.Message, ex);
            }
        }

        public override ArrayList EnumerateValues(RegistryHive RootKey, string key)
        {
            key = DeleteLastSlash(key);
            try
            {
                string output;
                // Without /v, the query lists the key's values along with lines naming the key
                // itself. EnumerateValuesNames drops every line that mentions the key and keeps
                // the first column of the rest.
                _psExecCommandExecutor.RunBat("REG", string.Format(@"QUERY {0}\{1}", "\"" + ParseRegistryHive(RootKey), SanitizeArgument(key) + "\""), out output);
                return EnumerateValuesNames(output, key);
            }
            catch (Exception ex)
            {
                throw new PsExecRegistryWrapperException(ex.Message, ex);
            }
        }

        public override string GetValue(RegistryHive RootKey, string key, string valueName, RegistryValueKind ValueType)
        {
            key = DeleteLastSlash(key);
            try
            {
                string output;
                // /v restricts the output to the one named value, and QuoteArgument wraps that
                // name in quotes.
                _psExecCommandExecutor.RunBat("REG", string.Format(@"QUERY {0}\{1} /v {2}", "\"" + ParseRegistryHive(RootKey), SanitizeArgument(key) + "\"", QuoteArgument(valueName)), out output);
                return GetValue(output, key);
            }
            catch (Exception ex)
            {
                throw new PsExecRegistryWrapperException(ex.Message, ex);
            }
        }

        public override void SetValue(RegistryHive RootKey, string key, string valueName, string value, RegistryValueKind ValueType)
        {
            key = DeleteLastSlash(key);
            try
            {
                string output;
                // The RegistryValueKind is mapped to a REG type name, and /f overwrites an
                // existing value without prompting.
                _psExecCommandExecutor.RunBat("REG", string.Format(@"ADD {0}\{1} /v {2} /t {3} /d {4} /f", "\"" + ParseRegistryHive(RootKey), SanitizeArgument(key) + "\"", QuoteArgument(valueName), ParseRegistryValueType(ValueType), QuoteArgument(value)), out output);
            }
            catch (Exception ex)
            {
                throw new PsExecRegistryWrapperException(ex.Message, ex);
            }
        }

        public override void CreateValue(RegistryHive RootKey, string key, string valueName, RegistryValueKind ValueType, string value)
        {
        }

        public override void DeleteValue(RegistryHive RootKey, string key, string valueName)
        {
            key = DeleteLastSlash(key);
            try
            {
                string output;
                _psExecCommandExecutor.RunBat("REG", string.Format(@"DELETE {0}\{1} /v {2} /f", "\"" + ParseRegistryHive(RootKey), SanitizeArgument(key) + "\"", QuoteArgument(valueName)), out output);
            }
            catch (Exception ex)
            {
                throw new PsExecRegistryWrapperException(ex.Message, ex);
            }
        }

        public void DeleteDefaultValue(RegistryHive RootKey, string key)
        {
            key = DeleteLastSlash(key);
            try
            {
                string output;
                // /ve targets the key's unnamed default value rather than a named one.
                _psExecCommandExecutor.RunBat("REG", string.Format(@"DELETE {0}\{1} /ve /f", "\"" + ParseRegistryHive(RootKey), SanitizeArgument(key) + "\""), out output);
            }
            catch (Exception ex)
            {
                throw new PsExecRegistryWrapperException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Matching is a case-sensitive substring test. When the output spells the key with the
        /// same casing, the key's own header line also matches, so a key with no subkeys still
        /// yields one entry: its own last segment.
        /// </summary>
        private ArrayList EnumerateKeys(string value, string key)
        {
            var lines = value.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var result = new ArrayList();
            foreach (var line in lines)
            {
                if (line.Contains(key))
                {
                    result.Add(GetKey(line));
                }
            }
            return result;
        }

        private ArrayList EnumerateValues(string value, string key)
        {
            var filtered = FilterResults(value, key);
            var lines = filtered.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var result = new ArrayList();
            foreach (var line in lines)
            {
                result.Add(GetValue(line));
            }
            return result;
        }

        private ArrayList EnumerateValuesNames(string value, string key)
        {
            var filtered = FilterResults(value, key);
            var lines = filtered.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var result = new ArrayList();
            foreach (var line in lines)
            {
                result.Add(GetValueName(line));
            }
            return result;
        }

        /// <summary>
        /// Returns the text after the last backslash, or the whole line when there is none.
        /// Example: HKEY_LOCAL_MACHINE\Software\A\B gives B.
        /// </summary>
        private string GetKey(string value)
        {
            var index = value.LastIndexOf('\\');
            if (index > -1)
            {
                value = value.Substring(index + 1, value.Length - index - 1);
            }
            return value;
        }

        /// <summary>
        /// The first column produced by SplitLine is the value name. A line made only of spaces
        /// yields no columns, so indexing throws and the catch reports (Default).
        /// </summary>
        private string GetValueName(string value)
        {
            try
            {
                var parts = SplitLine(value);
                return parts[0];
            }
            catch
            {
                return "(Default)";
            }
        }

        /// <summary>
        /// Takes the data from column 2 after numeric conversion. Any split, parse or index failure
        /// returns an empty string.
        /// </summary>
        private string GetValue(string value)
        {
            try
            {
                var parts = SplitLine(value);
                ConvertNumericValue(parts, 1);
                return parts[2];
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// After the header and key lines are filtered out, three layouts are handled. A single
        /// tab-free line is split on spaces into at most three parts (name, type, data). A
        /// tab-separated line with three or more fields is used directly. Otherwise the text is
        /// split into lines, and the type is read from index 2 and the data from index 3.
        /// Exceptions in the first two branches are not caught here, so the public GetValue wraps
        /// them.
        /// </summary>
        private string GetValue(string value, string key)
        {
            var parts = FilterResults(value, key).Trim().Split('\t');
            if (parts.Length == 1)
            {
                // The limit of three parts keeps any spaces inside the data in the last part
                // instead of splitting it further.
                parts = parts[0].Trim().Split(new[] { " " }, 3, StringSplitOptions.RemoveEmptyEntries);
                ConvertNumericValue(parts, 1);
                return parts[2];
            }
            if (parts.Length > 2)
            {
                ConvertNumericValue(parts, 1);
                return parts[2];
            }
            try
            {
                parts = FilterResults(value, key).Trim().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                ConvertNumericValue(parts, 2);
                return parts[3];
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Tabs are preferred as separators. A line with no tab falls back to splitting on spaces
        /// into at most three non-empty parts.
        /// </summary>
        private static string[] SplitLine(string value)
        {
            var parts = value.Split('\t');
            if (parts.Length == 1)
            {
                parts = value.Split(new[] { " " }, 3, StringSplitOptions.RemoveEmptyEntries);
            }
            return parts;
        }

        /// <summary>
        /// Rewrites the field after the type in place. Example: REG_DWORD followed by 0x1f has its
        /// two-character prefix removed, is parsed as hex, and becomes 31. Other types are left
        /// untouched.
        /// </summary>
        private static void ConvertNumericValue(string[] parts, int typeIndex)
        {
            var type = parts[typeIndex].Trim();
            if (type == "REG_DWORD" || type == "REG_QWORD")
            {
                // Remove(0, 2) depends on REG printing numbers with a 0x prefix.
                var hex = parts[typeIndex + 1].Remove(0, 2);
                long number = type == "REG_QWORD" ? long.Parse(hex, NumberStyles.AllowHexSpecifier) : int.Parse(hex, NumberStyles.AllowHexSpecifier);
                parts[typeIndex + 1] = number.ToString();
            }
        }

        /// <summary>
        /// Drops the REG version banner and every line that mentions the key (compared
        /// case-insensitively), ending each remaining line with CRLF. Empty input gives an empty
        /// string.
        /// </summary>
        private string FilterResults(string value, string key)
        {
            var lines = value.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var result = string.Empty;
            foreach (var line in lines)
            {
                if (line.Contains("REG.EXE VERSION") || line.IndexOf(key, StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    continue;
                }
                result = result + line + "\r\n";
            }
            return result;
        }

        /// <summary>
        /// Maps the hive to REG's abbreviation. A hive not listed here yields an empty string.
        /// </summary>
        private string ParseRegistryHive(RegistryHive RootKey)
        {
            var hive = string.Empty;
            switch (RootKey)
            {
                case RegistryHive.LocalMachine:
                    hive = "HKLM";
                    break;
                case RegistryHive.CurrentUser:
                    hive = "HKCU";
                    break;
                case RegistryHive.ClassesRoot:
                    hive = "HKCR";
                    break;
                case RegistryHive.CurrentConfig:
                    hive = "HKCC";
                    break;
                case RegistryHive.DynData:
                    hive = "HKDD";
                    break;
                case RegistryHive.PerformanceData:
                    hive = "HKPD";
                    break;
                case RegistryHive.Users:
                    hive = "HKU";
                    break;
            }
            return hive;
        }

        /// <summary>
        /// Kinds not listed here, such as MultiString, fall back to REG_SZ.
        /// </summary>
        private string ParseRegistryValueType(RegistryValueKind valueKind)
        {
            var type = "REG_SZ";
            switch (valueKind)
            {
                case RegistryValueKind.DWord:
                    type = "REG_DWORD";
                    break;
                case RegistryValueKind.QWord:
                    type = "REG_QWORD";
                    break;
                case RegistryValueKind.Binary:
                    type = "REG_BINARY";
                    break;
                case RegistryValueKind.String:
                    type = "REG_SZ";
                    break;
                case RegistryValueKind.ExpandString:
                    type = "REG_EXPAND_SZ";
                    break;
            }
            return type;
        }

        private string DeleteLastSlash(string input)
        {
            // Example: Software\A\\ becomes Software\A.
            return input.TrimEnd('\\');
        }

        private static string SanitizeArgument(string input)
        {
            // Double quotes are stripped so they cannot close the surrounding quoted argument
            // early. Null becomes an empty string.
            return input == null ? string.Empty : input.Replace("\"", string.Empty);
        }

        private static string QuoteArgument(string input)
        {
            var sanitized = SanitizeArgument(input);
            // A backslash directly before a closing quote would escape it under Windows
            // command-line parsing, so each trailing backslash is doubled. Example: C:\dir\ is
            // emitted as "C:\dir\\".
            var trailingSlashes = sanitized.Length - sanitized.TrimEnd('\\').Length;
            return "\"" + sanitized + new string('\\', trailingSlashes) + "\"";
        }
    }
}
