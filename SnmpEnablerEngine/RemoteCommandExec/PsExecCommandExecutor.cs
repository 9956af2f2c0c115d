/*
 * Runs commands on a host by starting PsExec with the host, credentials and command on its command
 * line, then collecting output and exit code. Every operation goes through Execute, which waits up
 * to the timeout and otherwise kills PsExec and throws. RunWithoutWait remembers the started
 * process id. IsCurrentProcessRunning checks that id with tasklist and TerminateRemoteProcess ends
 * it with taskkill, and both do nothing while the id is 0.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using SnmpEnablerEngine;

namespace RemoteCommandExec
{
    /// <summary>
    /// Executes commands on a host through Sysinternals PsExec
    /// </summary>
    public class PsExecCommandExecutor : ICommandExecutor
    {
        /// <summary>
        /// Milliseconds, so one minute when the constructor gets no timeout.
        /// </summary>
        private const int DEFAULT_TIMEOUT = 60000;

        private readonly DeviceInformation _deviceInformation;
        private readonly string _psExecPath;
        private readonly int _timeout;
        private int _currentProcessId;

        public PsExecCommandExecutor(DeviceInformation deviceInformation, string psExecPath, int timeout)
        {
            _deviceInformation = deviceInformation;
            _psExecPath = psExecPath;
            _timeout = timeout;
        }

        public PsExecCommandExecutor(DeviceInformation deviceInformation, string psExecPath)
            : this(deviceInformation, psExecPath, DEFAULT_TIMEOUT)
        {
        }

        public bool IsProcessRunning(string processName)
        {
            // Adds .exe when missing, so "snmp" and "snmp.exe" both look for the image snmp.exe.
            string imageName = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName : processName + ".exe";
            return TaskListContains(string.Format("\"IMAGENAME eq {0}\"", imageName), imageName);
        }

        public int Run(string command, string arguments, out string resultMessage)
        {
            string output, errors;
            int exitCode = Execute(string.Empty, command, arguments, out output, out errors);
            // Standard output and standard error are joined into one message.
            resultMessage = output + errors;
            return exitCode;
        }

        public int RunWithoutWait(string command, string arguments, out string resultMessage)
        {
            string output, errors;
            int exitCode = Execute("-d ", command, arguments, out output, out errors);
            resultMessage = output + errors;

            // with -d PsExec exits with the process id of the started process
            bool started = resultMessage.IndexOf("process ID", StringComparison.OrdinalIgnoreCase) > -1;
            // Example: output mentioning process ID with exit code 4312 stores 4312 and returns 0;
            // without that text the id becomes 0 and PsExec's exit code is returned.
            _currentProcessId = started ? exitCode : 0;
            return started ? 0 : exitCode;
        }

        public bool IsCurrentProcessRunning()
        {
            if (_currentProcessId == 0)
            {
                return false;
            }

            string processId = _currentProcessId.ToString(CultureInfo.InvariantCulture);
            return TaskListContains(string.Format("\"PID eq {0}\"", processId), processId);
        }

        public void TerminateRemoteProcess(out bool succeeded)
        {
            succeeded = false;
            if (_currentProcessId == 0)
            {
                return;
            }

            string resultMessage;
            // Success means taskkill exited with 0; the remembered id is left as it is.
            succeeded = Run("taskkill", string.Format("/PID {0} /F", _currentProcessId), out resultMessage) == 0;
        }

        /// <summary>
        /// Runs the command through cmd /c on the host and hands back its standard output
        /// </summary>
        public int RunBat(string command, string arguments, out string output)
        {
            string errors;
            // cmd /c lets shell built-ins and batch files run; standard error is discarded.
            return Execute(string.Empty, "cmd", "/c " + command + " " + arguments, out output, out errors);
        }

        private bool TaskListContains(string filter, string token)
        {
            string output, errors;
            Execute(string.Empty, "tasklist", "/NH /FI " + filter, out output, out errors);
            // Tokens are compared whole, so a check for PID 12 does not match a line listing 123.
            return output.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(part => part.Equals(token, StringComparison.OrdinalIgnoreCase));
        }

        private int Execute(string psExecOptions, string command, string arguments, out string output, out string errors)
        {
            // A local address leaves out the host part, so PsExec runs the command on this
            // machine.
            string host = IPParser.IsLocalIpAddress(_deviceInformation.Device) ? string.Empty : "\\\\" + _deviceInformation.Device + " ";
            var startInfo = new ProcessStartInfo(_psExecPath,
                string.Format("{0}-u {1} -p {2} -accepteula {3}{4} {5}", host, Quote(_deviceInformation.FullLogin), Quote(_deviceInformation.Password), psExecOptions, command, arguments));
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            using (var process = Process.Start(startInfo))
            {
                // Both streams are drained asynchronously before waiting, since a full pipe would
                // otherwise block PsExec and make the wait time out.
                var outputReader = process.StandardOutput.ReadToEndAsync();
                var errorReader = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(_timeout))
                {
                    process.Kill();
                    throw new TimeoutException(string.Format("\"{0} {1}\" did not finish on {2} within {3} ms", command, arguments, _deviceInformation.Device, _timeout));
                }

                output = outputReader.Result;
                errors = errorReader.Result;
                return process.ExitCode;
            }
        }

        private static string Quote(string argument)
        {
            // Embedded quotes get a backslash and null becomes "", so a password with spaces stays
            // one argument.
            return "\"" + (argument ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }
    }
}
