/*
 * Runs commands on a host through WMI's Win32_Process class, over one connection opened on first
 * use and kept in _scope. Run creates the process, then checks by process id every POLL_INTERVAL
 * ms until the process is gone or the timeout passes. RunWithoutWait only creates it and keeps the
 * id for IsCurrentProcessRunning and TerminateRemoteProcess. Every process check is a WQL query
 * that counts matching processes.
 */
using System;
using System.Management;
using System.Threading;
using SnmpEnablerEngine;

namespace RemoteCommandExec
{
    /// <summary>
    /// Executes commands on a host through WMI (Win32_Process in root\cimv2)
    /// </summary>
    public class WmiCommandExecutor : ICommandExecutor
    {
        /// <summary>
        /// Milliseconds between the checks Run makes while waiting for the process to end.
        /// </summary>
        private const int POLL_INTERVAL = 500;

        private readonly DeviceInformation _deviceInformation;
        private readonly int _timeout;
        private ManagementScope _scope;
        /// <summary>
        /// Zero until RunWithoutWait starts a process, and set back to 0 by Create when a start
        /// fails.
        /// </summary>
        private uint _currentProcessId;

        public WmiCommandExecutor(DeviceInformation deviceInformation, int timeout)
        {
            _deviceInformation = deviceInformation;
            _timeout = timeout;
        }

        public bool IsProcessRunning(string processName)
        {
            // Strips .exe so the query matches either form: "snmp.exe" gives Name = 'snmp' OR Name
            // = 'snmp.exe'.
            string name = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? processName.Substring(0, processName.Length - 4)
                : processName;
            // Single quotes are escaped with a backslash, as WQL string literals need.
            return HasProcess(string.Format("Name = '{0}' OR Name = '{0}.exe'", name.Replace("'", "\\'")));
        }

        public int Run(string command, string arguments, out string resultMessage)
        {
            uint processId;
            int returnValue = Create(command, arguments, out processId, out resultMessage);
            // Only a started process is waited for; a nonzero Create result returns at once.
            if (returnValue == 0)
            {
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(_timeout);
                while (IsProcessRunning(processId))
                {
                    if (DateTime.UtcNow >= deadline)
                    {
                        throw new TimeoutException(string.Format("\"{0} {1}\" did not finish on {2} within {3} ms", command, arguments, _deviceInformation.Device, _timeout));
                    }
                    Thread.Sleep(POLL_INTERVAL);
                }
            }
            // This is Win32_Process.Create's result, not the command's exit code, which is not
            // collected.
            return returnValue;
        }

        public int RunWithoutWait(string command, string arguments, out string resultMessage)
        {
            return Create(command, arguments, out _currentProcessId, out resultMessage);
        }

        public bool IsCurrentProcessRunning()
        {
            return _currentProcessId != 0 && IsProcessRunning(_currentProcessId);
        }

        public void TerminateRemoteProcess(out bool succeeded)
        {
            succeeded = false;
            if (_currentProcessId == 0)
            {
                return;
            }

            // The Handle key of Win32_Process holds the process id as a string.
            var path = new ManagementPath(string.Format("Win32_Process.Handle='{0}'", _currentProcessId));
            using (var process = new ManagementObject(GetScope(), path, null))
            {
                object returnValue = process.InvokeMethod("Terminate", new object[] { 0 });
                // Terminate returns 0 on success; the remembered id is kept either way.
                succeeded = Convert.ToInt32(returnValue) == 0;
            }
        }

        private int Create(string command, string arguments, out uint processId, out string resultMessage)
        {
            // An empty arguments string adds no trailing space to the command line.
            string commandLine = string.IsNullOrEmpty(arguments) ? command : command + " " + arguments;
            using (var processClass = new ManagementClass(GetScope(), new ManagementPath("Win32_Process"), null))
            {
                ManagementBaseObject inParams = processClass.GetMethodParameters("Create");
                inParams["CommandLine"] = commandLine;
                ManagementBaseObject outParams = processClass.InvokeMethod("Create", inParams, null);
                int returnValue = Convert.ToInt32(outParams["ReturnValue"]);
                // ProcessId is read only on success, so a failed start yields 0.
                processId = returnValue == 0 ? Convert.ToUInt32(outParams["ProcessId"]) : 0;
                resultMessage = string.Format("\"{0}\" on {1}: Win32_Process.Create returned {2}", commandLine, _deviceInformation.Device, returnValue);
                return returnValue;
            }
        }

        private bool IsProcessRunning(uint processId)
        {
            return HasProcess("ProcessId = " + processId);
        }

        private bool HasProcess(string condition)
        {
            var query = new ObjectQuery("SELECT ProcessId FROM Win32_Process WHERE " + condition);
            using (var searcher = new ManagementObjectSearcher(GetScope(), query))
            using (ManagementObjectCollection processes = searcher.Get())
            {
                return processes.Count > 0;
            }
        }

        private ManagementScope GetScope()
        {
            // A failed Connect throws before _scope is set, so the next call tries to connect
            // again.
            if (_scope == null)
            {
                var co = new ConnectionOptions();
                co.Impersonation = ImpersonationLevel.Impersonate;
                co.EnablePrivileges = true;

                ManagementScope ms;
                // WMI does not accept credentials on local connections, so only a remote scope
                // gets the user name and password.
                if (!IPParser.IsLocalIpAddress(_deviceInformation.Device))
                {
                    co.Username = _deviceInformation.FullLogin;
                    co.Password = _deviceInformation.Password;
                    ms = new ManagementScope(string.Format("\\\\{0}\\ROOT\\CIMV2", _deviceInformation.Device), co);
                }
                else
                {
                    ms = new ManagementScope(@"\\.\ROOT\CIMV2", co);
                }

                ms.Connect();
                _scope = ms;
            }
            return _scope;
        }
    }
}
