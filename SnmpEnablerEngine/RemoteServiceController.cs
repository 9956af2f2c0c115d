/*
 * Controls a named Windows service on a given host through ServiceController and reads the
 * registry state of the SNMP service there. Start and stop each open a fresh ServiceController and
 * act only when the service is not already in, or moving to, the wanted state. They then wait up
 * to ServiceTimeout milliseconds, and on failure they log the error and turn two Win32 codes into
 * dedicated exceptions. EnableSNMPService reads the SNMP Start and DeleteFlag values and can
 * switch a disabled SNMP service to automatic start. The static helpers start RemoteRegistry on
 * demand and report whether they did, so it can be stopped again later.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.ComponentModel;
using RemoteCommandExec;
using Microsoft.Win32;
using SnmpEnablerEngine.Helpers;

namespace SnmpEnablerEngine
{
    public class RemoteServiceController
    {
        /// <summary>
        /// Path under HKEY_LOCAL_MACHINE whose Start and DeleteFlag values EnableSNMPService reads.
        /// </summary>
        private const string SNMP_ROOT_KEY = @"SYSTEM\CurrentControlSet\Services\SNMP\";
        private const string REMOTE_REGISTRY_SERVICE = "RemoteRegistry";
        /// <summary>
        /// This is optional: the constructors without an executor leave it null, and
        /// EnableSNMPService then never changes the start type.
        /// </summary>
        public ICommandExecutor RemoteCommandExec { get; private set; }
        public int ServiceTimeout { get; private set; }
        public string ServiceName { get; private set; }
        public string Host { get; private set; }

        private RemoteServiceController()
        {
        }

        public RemoteServiceController(string serviceName, string host,
            int serviceTimeout,
            ICommandExecutor exec)
        {
            this.ServiceName = serviceName;
            this.Host = host;
            this.RemoteCommandExec = exec;
            this.ServiceTimeout = serviceTimeout;
        }

        public RemoteServiceController(string serviceName, string host, ICommandExecutor exec)
            : this(serviceName, host, 5000, exec)
        {
        }

        public RemoteServiceController(string serviceName, string host, int serviceTimeout)
            : this(serviceName, host, serviceTimeout, null)
        {
        }

        public RemoteServiceController(string serviceName, string host)
            : this(serviceName, host, 5000, null)
        {
        }

        private bool IsServiceRunning()
        {
            using ServiceController sc = new ServiceController(this.ServiceName, this.Host);
            return (sc.Status == ServiceControllerStatus.Running);
        }

        public void StartService()
        {
            try
            {
                using ServiceController sc = new ServiceController(this.ServiceName, this.Host);
                // When the service is in StartPending, the method returns at once without waiting
                // for Running.
                if (sc.Status != ServiceControllerStatus.Running &&
                    sc.Status != ServiceControllerStatus.StartPending)
                {
                    sc.Start();
                    // If Running is not reached within ServiceTimeout, WaitForStatus throws
                    // System.ServiceProcess.TimeoutException. That exception is not caught below,
                    // so it is neither logged nor converted.
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(this.ServiceTimeout));
                }
            }
            catch (InvalidOperationException ex)
            {
                ProcessLogHelper.ProcessCallback.Invoke(new ProcessLogEntry(this.Host, ProcessLogStatus.None,
                                                                 ex.ToString(), null,
                                                                 System.Diagnostics.TraceLevel.Error));
                // Win32 error 1060, meaning the service does not exist on the host, becomes
                // ServiceNotFoundException, and error 2 becomes FeatureNotFoundExeption. Any other
                // failure is rethrown unchanged after being logged.
                Win32Exception wex = ex.InnerException as Win32Exception;
                if (wex != null && wex.NativeErrorCode == 1060)
                {
                    throw new ServiceNotFoundException(ex);
                }
                else if (wex != null && wex.NativeErrorCode == 2)
                {
                    //The system cannot find the file specified
                    throw new FeatureNotFoundExeption(ex);
                }
                throw;
            }
        }

        public void StopService()
        {
            try
            {
                using ServiceController sc = new ServiceController(this.ServiceName, this.Host);
                if (sc.Status != ServiceControllerStatus.Stopped &&
                    sc.Status != ServiceControllerStatus.StopPending)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(this.ServiceTimeout));
                }
            }
            catch (InvalidOperationException ex)
            {
                ProcessLogHelper.ProcessCallback.Invoke(new ProcessLogEntry(this.Host, ProcessLogStatus.None,
                                                                 ex.ToString(), null,
                                                                 System.Diagnostics.TraceLevel.Error));
                Win32Exception wex = ex.InnerException as Win32Exception;
                if (wex != null)
                {
                    if (wex.NativeErrorCode == 1060)
                    {
                        throw new ServiceNotFoundException(ex);
                    }
                    else if (wex.NativeErrorCode == 2)
                    {
                        //The system cannot find the file specified
                        throw new FeatureNotFoundExeption(ex);
                    }
                }
                throw;
            }
        }

        public void RestartService()
        {
            // Stop waits for Stopped before Start is issued. If StopService throws, StartService
            // is never reached.
            StopService();
            StartService();
        }

        public void EnableSNMPService(out bool markedForDeletion, Settings settings)
        {
            markedForDeletion = false;
           
            IPAddress ipAddress = IPParser.GetIpAddressFromHost(Host);
            bool local = IPParser.IsLocalIpAddress(Host);
            // A value of -1 means the value was not read. It stays -1 when the key or value is
            // missing, or when the read through RegistryHelper fails.
            int snmpStartAttribute = -1;
            int snmpDeleteFlagAttribute = -1;
            // WMI Call
            if (ipAddress != null && ipAddress.AddressFamily == AddressFamily.InterNetworkV6 || local)
            {
                // The condition above groups as (IPv6 address) || local, because && binds tighter
                // than ||. Local hosts and IPv6 hosts are read through RegistryHelper with the
                // stored credentials, and every other host through RegistryKey.OpenRemoteBaseKey.
                var registry = new RegistryHelper(settings.Login, settings.Password, settings.Domain, Host, settings);
                try
                {
                    string registryData = registry.GetValue(RegistryHive.LocalMachine, SNMP_ROOT_KEY, "Start", RegistryValueKind.DWord);
                    // GetValue returns text, so both values are parsed as Int16 with the invariant
                    // culture. Any exception in this block is swallowed, leaving each value not
                    // yet assigned at -1.
                    snmpStartAttribute = Convert.ToInt16(registryData, System.Globalization.CultureInfo.InvariantCulture);
                    string registryDeleteData = registry.GetValue(RegistryHive.LocalMachine, SNMP_ROOT_KEY, "DeleteFlag", RegistryValueKind.DWord);
                    snmpDeleteFlagAttribute = Convert.ToInt16(registryDeleteData, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (Exception) { }
            }
            else // Registry Class
            {
                // Unlike the branch above, failures here are not caught and reach the caller. A
                // missing SNMP key simply leaves both values at -1.
                using (RegistryKey RH = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, Host))
                {
                    using (RegistryKey snmpRootKey = RH.OpenSubKey(SNMP_ROOT_KEY))
                    {
                        if (snmpRootKey != null)
                        {
                            snmpStartAttribute = (int)snmpRootKey.GetValue("Start", -1);
                            snmpDeleteFlagAttribute = (int)snmpRootKey.GetValue("DeleteFlag", -1);
                        }
                    }
                }
            }

            // For example, Start 4 (the Windows disabled start type) with no DeleteFlag and an
            // executor set passes sc with config SNMP start= auto to the executor. A Start of 2,
            // or any DeleteFlag that was read, skips this step.
            if (snmpStartAttribute != -1 && snmpStartAttribute == 4 && snmpDeleteFlagAttribute == -1 &&
                this.RemoteCommandExec != null)
            {
                 
                string outputData; 
                this.RemoteCommandExec.Run(
                    "sc", string.Format("config SNMP start= {0}", "auto"),
                    out
                        outputData);
            }
            // This is true only when DeleteFlag was read as 1, whether or not the start type was
            // changed above.
            markedForDeletion = snmpDeleteFlagAttribute == 1;
        }

        /// <summary>
        /// Returns true only when this call started RemoteRegistry, telling the caller to call
        /// StopRemoteRegistry later. If the service was already running, false is returned and it
        /// should be left as it was. startTimeout becomes the wait limit in milliseconds.
        /// </summary>
        public static bool EnsureRemoteRegistryAvailability(string host, int startTimeout)
        {
            ProcessLogHelper.ProcessCallback.Invoke(new ProcessLogEntry(host, ProcessLogStatus.None,
                 "Try to start RemoteRegistry service", null,
                 System.Diagnostics.TraceLevel.Verbose));
            RemoteServiceController serviceController = new RemoteServiceController(REMOTE_REGISTRY_SERVICE,
                host,
                startTimeout);
            bool stopRemoteRegistry = false;
            // IsServiceRunning counts only Running, so a service in StartPending gets a
            // StartService call that returns without waiting, and true is still returned.
            if (!serviceController.IsServiceRunning())
            {
                serviceController.StartService();
                stopRemoteRegistry = true;
            }
            return stopRemoteRegistry;
        }

        public static void StopRemoteRegistry(string host, int startTimeout)
        {
            ProcessLogHelper.ProcessCallback.Invoke(new ProcessLogEntry(host, ProcessLogStatus.None,
                              "Try to stop RemoteRegistry service", null,
                              System.Diagnostics.TraceLevel.Verbose));
            RemoteServiceController serviceController = new RemoteServiceController(REMOTE_REGISTRY_SERVICE,
                host,
                startTimeout);
            if (serviceController.IsServiceRunning())
            {
                serviceController.StopService();
            }
        }


    }
}
