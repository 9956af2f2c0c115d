/*
 * Brings a host's SNMP service registry parameters in line with the settings and reports whether
 * anything changed. SetConfiguration picks a registry access path: RegistryHelper for the local
 * machine or an IPv6 address, and the remote registry API otherwise. It wraps the chosen path as
 * four delegates for listing, reading, writing and deleting values. Configure works only through
 * those delegates, so both paths share one comparison logic, and any failure leaves as
 * SNMPConfigurationException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using Microsoft.Win32;
using SnmpEnablerEngine.Helpers;

namespace SnmpEnablerEngine
{
    /// <summary>
    /// Writes the read-only community and the accepted hosts into the SNMP service's parameters
    /// </summary>
    public class ServiceConfigurator
    {
        private const string PARAMETERS_KEY = @"SYSTEM\CurrentControlSet\Services\SNMP\Parameters\";
        private const string COMMUNITIES_KEY = PARAMETERS_KEY + "ValidCommunities";
        private const string MANAGERS_KEY = PARAMETERS_KEY + "PermittedManagers";
        /// <summary>
        /// DWORD data for read-only community rights, kept as a string because the read delegates
        /// return strings.
        /// </summary>
        private const string READ_ONLY_RIGHTS = "4";

        /// <summary>
        /// Sets the SNMP configuration on the host
        /// </summary>
        /// <returns>TRUE if anything was changed, so the service has to be restarted</returns>
        public bool SetConfiguration(string host, Settings settings)
        {
            try
            {
                var ipAddress = IPParser.GetIpAddressFromHost(host);
                // Precedence makes this local host OR (an IPv6 address); a null address from the
                // parser counts as not IPv6.
                if (IPParser.IsLocalIpAddress(host) || ipAddress != null && ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    var registry = new RegistryHelper(settings.Login, settings.Password, settings.Domain, host, settings);
                    return Configure(settings.SNMPConfigurationSettings,
                        key => registry.EnumerateValues(RegistryHive.LocalMachine, key).Cast<string>().ToList(),
                        (key, name, kind) => registry.GetValue(RegistryHive.LocalMachine, key, name, kind),
                        (key, name, value, kind) =>
                        {
                            // Setting a value needs its key, so a missing key is created first.
                            if (!registry.KeyExist(RegistryHive.LocalMachine, key))
                            {
                                registry.CreateKey(RegistryHive.LocalMachine, key);
                            }
                            registry.SetValue(RegistryHive.LocalMachine, key, name, value, kind);
                        },
                        (key, name) => registry.DeleteValue(RegistryHive.LocalMachine, key, name));
                }

                // Opens HKLM through the remote registry under the calling thread's identity,
                // unlike the credential-based path above.
                using (var hklm = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, host))
                {
                    return Configure(settings.SNMPConfigurationSettings,
                        key =>
                        {
                            using (var subKey = hklm.OpenSubKey(key))
                            {
                                // A missing key reads as having no values.
                                return subKey == null ? new List<string>() : subKey.GetValueNames().ToList();
                            }
                        },
                        (key, name, kind) =>
                        {
                            // Configure reads only names it has just found in the list, so the
                            // subkey exists here.
                            using (var subKey = hklm.OpenSubKey(key))
                            {
                                return Convert.ToString(subKey.GetValue(name), CultureInfo.InvariantCulture);
                            }
                        },
                        (key, name, value, kind) =>
                        {
                            using (var subKey = hklm.CreateSubKey(key))
                            {
                                // DWORD data must be an int, so "4" is parsed; other kinds keep
                                // the string.
                                subKey.SetValue(name, kind == RegistryValueKind.DWord ? (object)int.Parse(value, CultureInfo.InvariantCulture) : value, kind);
                            }
                        },
                        (key, name) =>
                        {
                            using (var subKey = hklm.OpenSubKey(key, true))
                            {
                                // With false, a value that is already gone is not an error.
                                subKey.DeleteValue(name, false);
                            }
                        });
                }
            }
            catch (Exception ex)
            {
                throw new SNMPConfigurationException(ex);
            }
        }

        private static bool Configure(SNMPConfigurationSettings configuration,
            Func<string, List<string>> getValueNames,
            Func<string, string, RegistryValueKind, string> getValue,
            Action<string, string, string, RegistryValueKind> setValue,
            Action<string, string> deleteValue)
        {
            bool changed = false;

            // community string with READ ONLY rights, other communities stay
            string community = configuration.CommunityString;
            // The short-circuit reads the data only when the name exists; a community already
            // present with 8 is rewritten to 4 and counts as a change.
            if (!getValueNames(COMMUNITIES_KEY).Contains(community, StringComparer.OrdinalIgnoreCase) ||
                getValue(COMMUNITIES_KEY, community, RegistryValueKind.DWord) != READ_ONLY_RIGHTS)
            {
                setValue(COMMUNITIES_KEY, community, READ_ONLY_RIGHTS, RegistryValueKind.DWord);
                changed = true;
            }

            // no permitted managers means packets are accepted from any host
            List<string> hosts = configuration.AcceptAnyHosts ? new List<string>() : configuration.PermittedHosts;
            List<string> managers = getValueNames(MANAGERS_KEY);
            // Up to date only if the counts match and value i+1 holds hosts[i]: hosts [a, b] over
            // 1=a, 2=b passes, while 1=b, 2=a fails.
            bool upToDate = managers.Count == hosts.Count && hosts.Select((host, i) =>
                managers.Contains(ManagerName(i)) && getValue(MANAGERS_KEY, ManagerName(i), RegistryValueKind.String) == host).All(same => same);
            if (!upToDate)
            {
                // Every existing manager value is removed and the list rewritten as 1..n, which
                // clears stale entries and fixes order; with AcceptAnyHosts nothing is written
                // back.
                managers.ForEach(name => deleteValue(MANAGERS_KEY, name));
                for (int i = 0; i < hosts.Count; i++)
                {
                    setValue(MANAGERS_KEY, ManagerName(i), hosts[i], RegistryValueKind.String);
                }
                changed = true;
            }

            return changed;
        }

        private static string ManagerName(int index)
        {
            // Zero-based index to the one-based value names 1, 2, 3 and so on.
            return (index + 1).ToString(CultureInfo.InvariantCulture);
        }
    }
}
