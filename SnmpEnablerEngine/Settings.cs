/*
 * Holds the options of an SNMP enabling run as plain settable properties: credentials, target IP
 * input, the command executor, timeouts, thread count and install share paths. Clone gives a copy
 * whose SNMP configuration and install path list are separate objects. ToString renders a
 * multi-line summary with the password masked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SnmpEnablerEngine
{
    public class Settings : ICloneable
    {
        /// <summary>
        /// Default admin share name, used until AdminSharePath is assigned.
        /// </summary>
        private string _adminShare = @"admin$";
        private List<InstallationPathOSData> _installSharePaths;

        public Settings()
        {
        }


        public object Clone()
        {
            // The nested settings are copied through their own Clone, so the copy does not share
            // that object, and a null stays null.
            var snmpConfigurationSettings = (SNMPConfigurationSettings == null) ? null : (SNMPConfigurationSettings)SNMPConfigurationSettings.Clone();
            var res = new Settings
            {
                Domain = Domain,
                Login = Login,
                Password = Password,
                IPInput = IPInput,
                IsIpFromFile = IsIpFromFile,
                ExecutorType = ExecutorType,
                ExecutorPath = ExecutorPath,
                AdminSharePath = AdminSharePath,
                SNMPConfigurationSettings = snmpConfigurationSettings,
                RemoteProcessTimeout = RemoteProcessTimeout,
                Timeout = Timeout,
                ServiceStartTimeout = ServiceStartTimeout,
                ThreadsCount = ThreadsCount,
            };
            // InstallSharePaths has no setter, so the copy's lazily created list is filled here.
            // The list is new, but its elements are added as they are rather than cloned.
            res.InstallSharePaths.AddRange(InstallSharePaths.ToList());
            return res;

        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            // The password is replaced by a fixed run of asterisks, so its length is not shown
            // either.
            sb.AppendFormat("Credentials:{0}\\{1}:{2}{3}", Domain, Login, "********", Environment.NewLine);
            sb.AppendFormat("IPs:{0} from file {1}{2}", IPInput, IsIpFromFile, Environment.NewLine);
            sb.AppendFormat("Executor:{0} path {1}{2}", Enum.GetName(typeof(CommandExecutorType), ExecutorType), ExecutorPath, Environment.NewLine);
            sb.AppendFormat("Admin Share Path:{0}{1}", AdminSharePath, Environment.NewLine);
            sb.AppendFormat("SNMP Configuration Settings:{0}{1}", SNMPConfigurationSettings, Environment.NewLine);
            sb.AppendFormat("Remote Process Timeout:{0}{1}", RemoteProcessTimeout, Environment.NewLine);
            sb.AppendFormat("Timeout:{0}{1}", Timeout, Environment.NewLine);
            sb.AppendFormat("Service Start Timeout:{0}{1}", ServiceStartTimeout, Environment.NewLine);
            sb.AppendFormat("Threads Count:{0}{1}", ThreadsCount, Environment.NewLine);
            // Paths are joined with a pipe, so an empty list prints nothing after the label.
            sb.AppendFormat("Install Share Paths:{0}{1}", string.Join("|", InstallSharePaths.Select(path => path.ToString()).ToArray()), Environment.NewLine);
            return sb.ToString();
        }

        /// <summary>
        /// The list is created on first read, so the getter never returns null and callers can add
        /// to it directly.
        /// </summary>
        public List<InstallationPathOSData> InstallSharePaths
        {
            get
            {
                if (_installSharePaths == null)
                {
                    _installSharePaths = new List<InstallationPathOSData>();
                }

                return _installSharePaths;
            }
        }

        public string Domain { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public string IPInput { get; set; }

        public bool IsIpFromFile { get; set; }

        public CommandExecutorType ExecutorType { get; set; }

        public string ExecutorPath { get; set; }

        public string AdminSharePath
        {
            get { return _adminShare; }
            set { _adminShare = value; }
        }
        public SNMPConfigurationSettings SNMPConfigurationSettings { get; set; }

        public int ThreadsCount { get; set; }

        public int Timeout { get; set; }

        public int RemoteProcessTimeout { get; set; }

        public int ServiceStartTimeout { get; set; }
    }
}
