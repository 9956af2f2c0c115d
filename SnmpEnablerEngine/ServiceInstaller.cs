/*
 * Installs the SNMP feature on a remote Windows machine, or creates or deletes a bare SNMP
 * service, by running setup commands through a command executor chosen from the settings. For a
 * full install on a machine whose registry CurrentVersion is below 6.0, it first copies the
 * snmp.ua answer file to the machine's admin share. It also points the setup source-path registry
 * values at an installation share that fits the machine's OS, saving the old values. On 6.0 and
 * above, ocsetup runs instead and no file or registry change is made. Callers pass the saved
 * values returned by InstallServiceFeature back to RevertRemoteConfiguration, which restores them
 * and removes the answer file. Registry access goes through RegistryHelper with the device's
 * credentials when the device resolves to IPv6 or is the local machine, and through the platform's
 * remote registry API otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Net;
using System.Diagnostics;
using SnmpEnablerEngine.Helpers;
using RemoteCommandExec;
using Microsoft.Win32;
using ValteMex.Common.Net;

namespace SnmpEnablerEngine
{
    public class ServiceInstaller
    {        
        /// <summary>
        /// The installation share chosen by GetCorrectShare while the registry is being configured.
        /// It is set to null on revert and handed back to callers of InstallServiceFeature.
        /// </summary>
        string _installShare;
        /// <summary>
        /// The executor created by the last RunInstallation or DeleteFakeSNMPService call. It is
        /// returned to the caller so it can keep using the same connection.
        /// </summary>
        ICommandExecutor _exec;

        //local
        private Dictionary<string, string> _originalRegistryValues = new Dictionary<string, string>();
        
        //new OS version
        int _newOSVersion = -1;

        /// <summary>
        /// Serializes reads of the local snmp.ua template for this instance.
        /// </summary>
        object _lock = new object();

        /// <summary>
        /// Keeps callers from building an instance without device information and settings.
        /// </summary>
        private ServiceInstaller()
        { 
        }

        /// <summary>
        /// Contructor for ServiceInstaller
        /// </summary>
        /// <param name="deviceInformation">Device information (eg. login, password, domain, IP...)</param>
        /// <param name="settings">Settings</param>
        public ServiceInstaller(DeviceInformation deviceInformation, Settings settings)
	    {
            // DeviceInfo.Device is used throughout as the host name or address, for DNS, the
            // registry, UNC paths and log entries.
            this.DeviceInfo = deviceInformation;

            this.ExecutionType = settings.ExecutorType;
            this.PSexecPath = settings.ExecutorPath;
            this.InstallSharePaths = settings.InstallSharePaths;
            this.AdminSharePath = settings.AdminSharePath;
            this.RemoteProcessTimeout = settings.RemoteProcessTimeout;
            
            this.Settings = settings;
	    }

        #region Properties

        public DeviceInformation DeviceInfo { get; private set; }
        
        /// <summary>
        /// What is executor type (psexec, WMI)
        /// </summary>
        public CommandExecutorType ExecutionType { get; private set; }

        /// <summary>
        ///  List of installation paths for specific OS's (winXP32, win2K8_64...)
        /// </summary>
        public List<InstallationPathOSData> InstallSharePaths { get; private set; }

        /// <summary>
        /// Path to PsExec executable file
        /// </summary>
        public string PSexecPath { get; private set; }

        /// <summary>
        /// Remote admin share path
        /// </summary>
        public string AdminSharePath { get; private set; }

        public int RemoteProcessTimeout { get; private set; }

        /// <summary>
        /// Caches the version check: -1 means not yet checked, 1 means CurrentVersion is 6.0 or
        /// above, and 0 means anything else. The first read contacts the remote registry and can
        /// throw InstallationException.
        /// </summary>
        private bool IsNewVersion
        {
            get
            {
                if (_newOSVersion == -1)
                {
                    _newOSVersion = this.GetOSVersion(this.DeviceInfo.Device);
                }
                return _newOSVersion == 1;
            }
        }

        public Settings Settings { get; private set; }

        #endregion        

        #region Public Methods

        /// <summary>
        /// Discards the share and the saved registry values. Use the three-argument overload when
        /// the registry changes must later be reverted.
        /// </summary>
        public ICommandExecutor InstallServiceFeature(bool serviceOnly)
        {
            Dictionary<string, string> remoteRegistryConfiguration;
            string installShare;
            
            return InstallServiceFeature(serviceOnly, out installShare, out remoteRegistryConfiguration);            
        }

        public ICommandExecutor InstallServiceFeature(bool serviceOnly, out string installShare, out Dictionary<string, string> remoteRegistryConfiguration)
        {
            try
            {
                // IsNewVersion is evaluated first, so the OS version is read from the registry
                // even in service-only mode, and a failure there aborts the call.
                if (!IsNewVersion && !serviceOnly)
                {
                    this.DeployConfigFile();
                    this.ConfigureRegistry();
                }
                               
                // This passes the same dictionary instance, not a copy. It holds up to three keys:
                // "SourcePath", "ServicePackSourcePath" and "SourcePath_i386".
                remoteRegistryConfiguration = this._originalRegistryValues;
                installShare = this._installShare;

                int exitCode = this.RunInstallation(serviceOnly);

                // Only service-only mode turns a non-zero exit code into an exception. For a full
                // install the code is returned through the executor and not checked here.
                if (exitCode != 0)
                {
                    if (serviceOnly)
                    {
                        string message = string.Format("\"{0}\" exited with code {1}", this.IsNewVersion ? "ocsetup" : "sysocmgr", exitCode);
                        ProcessLogHelper.ProcessCallback.Invoke(new ProcessLogEntry(this.DeviceInfo.Device, ProcessLogStatus.None, message, null, TraceLevel.Error));
                        throw new InstallationException(message);
                    }
                }

            }
            catch (Exception)
            {
                throw;
            }

            return this._exec;
        }


        /// <summary>
        /// Takes the dictionary returned by InstallServiceFeature. On 6.0 and above nothing was
        /// changed, so nothing is reverted. A null or empty dictionary skips the registry, but the
        /// answer file is still deleted.
        /// </summary>
        public void RevertRemoteConfiguration(Dictionary<string, string> originalRegistryValues)
        {
            if (!IsNewVersion)
            {
                if ((originalRegistryValues != null) && (originalRegistryValues.Count > 0))
                {
                    this._originalRegistryValues = originalRegistryValues;
                    this.RevertRegistryChanges();
                }
                this.DeleteConfigFile();
            }
        }

        /// <summary>
        /// Creates a fresh executor of the configured type and runs "sc delete SNMP" unless an sc
        /// process is already running. The outer catch also wraps the InstallationExceptions thrown
        /// inside it, so such a failure is logged twice: once with the specific message and once
        /// with the generic one.
        /// </summary>
        public ICommandExecutor DeleteFakeSNMPService()
        {
            try
            {
                if (this.ExecutionType == CommandExecutorType.PSE)
                {
                    _exec = new PsExecCommandExecutor(this.DeviceInfo, this.PSexecPath, this.RemoteProcessTimeout);
                }
                else
                {
                    _exec = new WmiCommandExecutor(this.DeviceInfo, this.RemoteProcessTimeout);
                }

                string resultMessage;
                if (!_exec.IsProcessRunning("sc"))
                {
                    int exitCode = _exec.Run("sc", "delete SNMP", out resultMessage);

                    if (exitCode != 0)
                    {
                        string message = string.Format("\"sc delete SNMP\" exited with code {0}", exitCode);
                        ProcessLogHelper.ProcessCallback.Invoke(new ProcessLogEntry(this.DeviceInfo.Device, ProcessLogStatus.None, message, null, TraceLevel.Error));
                        throw new InstallationException(message);
                    }
                }
                else
                {
                    string message = "Another \"sc\" instalation process is running on machine";
                 
                    ProcessLogHelper.ProcessCallback.Invoke(new ProcessLogEntry(this.DeviceInfo.Device, ProcessLogStatus.None, message, null, TraceLevel.Error));
                    throw new InstallationException(message);
                }

                return this._exec;
            }
            catch (Exception ex)
            {
                string message = "Deleting fake snmp service failed";
                
                ProcessLogHelper.ProcessCallback.Invoke(new ProcessLogEntry(this.DeviceInfo.Device, ProcessLogStatus.None, message + ex.ToString(), null, TraceLevel.Error));
                throw new InstallationException(message, ex);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns 1 when CurrentVersion parses, with invariant culture, to 6.0 or more, and 0
        /// otherwise. "6.1" gives 1 and "5.2" gives 0. Unparseable text leaves version at 0 from
        /// TryParse, so it also gives 0. A missing key raises a NullReferenceException, which is
        /// logged and rethrown as InstallationException.
        /// </summary>
        private int GetOSVersion(string ip)
        {
            try
            {
                IPAddress address = IPParser.GetIpAddressFromHost(ip);
                bool isLocalAddress = IPParser.IsLocalIpAddress(ip);
                double version = -1.0;
                string operatingSystemKey = @"Software\Microsoft\Windows NT\CurrentVersion\";
                // Read as (address is IPv6) || isLocalAddress, because && binds tighter than ||.
                // The same test chooses the registry path in UpdateRegistry.
                if (address != null && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 || isLocalAddress)
                {
                    RegistryHelper registryHelper = new RegistryHelper(this.DeviceInfo.Login, this.DeviceInfo.Password, this.DeviceInfo.Domain, ip, this.Settings);
                    string operatingSystemVersion = registryHelper.GetValue(RegistryHive.LocalMachine, operatingSystemKey, "CurrentVersion", RegistryValueKind.String);
                    double.TryParse(operatingSystemVersion, NumberStyles.Float, CultureInfo.InvariantCulture, out version);
                }
                else
                {
                    // OpenRemoteBaseKey connects with the identity of the current process, not
                    // with the device login used by RegistryHelper.
                    using (RegistryKey regArch = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, ip))
                    {
                        using (RegistryKey regKey = regArch.OpenSubKey(operatingSystemKey))
                        {
                            double.TryParse((string)regKey.GetValue("CurrentVersion"), NumberStyles.Float, CultureInfo.InvariantCulture, out version);
                        }
                    }
                }

                return version >= 6.0 ? 1 : 0;

            }
            catch (Exception ex)
            {
                string message = "Cannot get OS version number from registry";
                ProcessLogHelper.ProcessCallback.Invoke(new ProcessLogEntry(this.DeviceInfo.Device, ProcessLogStatus.None, message + ex.ToString(), null, TraceLevel.Error));
                throw new InstallationException(message, ex);
            }
        }

        private void DeployConfigFile()
        {            
            try
            {
                DeleteConfigFile();

                //'Please read this document, as the sysocmgr.exe /u: parameter, requires that the answer 
                //file be stored on a disk drive, and not on a mapped network drive.'
                string[] config = null;

                lock (_lock)
                {
                    config = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "snmp.ua");
                }
                using StreamWriter file = File.CreateText(string.Format("\\\\{0}\\\\{1}\\\\snmp.ua", this.DeviceInfo.Device, this.AdminSharePath));
                foreach (string line in config)
                {
                    file.WriteLine(line);
                }
                file.Flush();
                file.Close();
            }
            catch (Exception ex)
            {
                string message = "Cannot create \"snmp.ua\" configuration file";
                ProcessLogHelper.ProcessCallback.Invoke(new ProcessLogEntry(this.DeviceInfo.Device, ProcessLogStatus.None, message + ex.ToString(), null, TraceLevel.Error));
                throw new InstallationException(message, ex);
            }
        }

        /// <summary>
        /// Uses the same UNC path as DeployConfigFile. A file that is absent is not an error, but
        /// an access failure is logged and rethrown.
        /// </summary>
        private void DeleteConfigFile()
        {
            try
            {
                if (File.Exists(string.Format("\\\\{0}\\\\{1}\\\\snmp.ua", this.DeviceInfo.Device, this.AdminSharePath)))
                    File.Delete(string.Format("\\\\{0}\\\\{1}\\\\snmp.ua", this.DeviceInfo.Device, this.AdminSharePath));
            }
            catch (Exception ex)
            {
                string message = "Cannot delete existing \"snmp.ua\" configuration file";
                ProcessLogHelper.ProcessCallback.Invoke(new ProcessLogEntry(this.DeviceInfo.Device, ProcessLogStatus.None, message + ex.ToString(), null, TraceLevel.Error));
                throw new InstallationException(message, ex);
            }
        }

        private void RevertRegistryChanges()
        {
            this.UpdateRegistry(false);
        }

        private void ConfigureRegistry()
        {
            this.UpdateRegistry(true);
        }      

        /// <summary>
        /// Routes through the same IPv6-or-local test as GetOSVersion, so reads and writes for one
        /// device use the same registry path.
        /// </summary>
        private void UpdateRegistry(bool configure)
        {
            IPAddress address = IPParser.GetIpAddressFromHost(this.DeviceInfo.Device);
            bool isLocalAddress = IPParser.IsLocalIpAddress(this.DeviceInfo.Device);

            if (address != null && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 || isLocalAddress)
            {
                this.UpdateRegistryIPv6(configure);
            }
            else
            {
                this.UpdateRegistryRemote(configure);
            }

        }

        private void UpdateRegistryRemote(bool configure)
        {
            // This runs outside the try block, so a failure to find a share propagates as
            // GetCorrectShare's own InstallationException without the registry message.
            this._installShare = configure ? this.GetCorrectShare() : null;
           
            try
            {
                //setupkeys
                using (RegistryKey reg = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, this.DeviceInfo.Device))
                {
                    // Dictionary.Add throws on a duplicate key, so without this Clear a second
                    // configure pass on the same instance would fail.
                    if(configure)
                        // clear original values every time to prevent using some obsolete (eg. first installation try was unsuccessful)
                        this._originalRegistryValues.Clear();

                    using (RegistryKey setupKey = reg.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Setup", true))
                    {
                        if (setupKey != null)
                        {
                            // Only values that already exist are saved and overwritten. On revert,
                            // a value is written back only when a non-empty original was saved for
                            // it.
                            object keyValue = setupKey.GetValue("SourcePath");
                            // sourcePath is not in key
                            if (keyValue != null)
                            {
                                if (configure)
                                {
                                    this._originalRegistryValues.Add("SourcePath", Convert.ToString(keyValue, CultureInfo.InvariantCulture));
                                    setupKey.SetValue("SourcePath", this._installShare, RegistryValueKind.String);
                                }
                                else
                                {
                                    if (this._originalRegistryValues.ContainsKey("SourcePath") && !String.IsNullOrEmpty(this._originalRegistryValues["SourcePath"]))
                                        setupKey.SetValue("SourcePath", this._originalRegistryValues["SourcePath"], RegistryValueKind.String);
                                }
                            }

                            keyValue = setupKey.GetValue("ServicePackSourcePath");
                            //servicePackSourcePath is not in key
                            if (keyValue != null)
                            {
                                if (configure)
                                {
                                    this._originalRegistryValues.Add("ServicePackSourcePath", Convert.ToString(keyValue, CultureInfo.InvariantCulture));
                                    setupKey.SetValue("ServicePackSourcePath", this._installShare, RegistryValueKind.String);
                                }
                                else
                                {
                                    if (this._originalRegistryValues.ContainsKey("ServicePackSourcePath") && !String.IsNullOrEmpty(this._originalRegistryValues["ServicePackSourcePath"]))
                                        setupKey.SetValue("ServicePackSourcePath", this._originalRegistryValues["ServicePackSourcePath"], RegistryValueKind.String);
                                }
                            }
                        }
                    }

                    // some machine can have x64, we have to configure changes even for i386, otherwise configuration file did not work
                    using (RegistryKey subKey = reg.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion", true))
                    {
                        if (subKey != null)
                        {
                            // Saved under "SourcePath_i386" so it does not collide with the Setup
                            // key's "SourcePath" entry.
                            object keyValue = subKey.GetValue("SourcePath");
                            // sourcePath is not in key
                            if (keyValue != null)
                            {
                                if(configure)
                                {
                                    // Adds exactly one separator before "i386": "\\srv\xp" and
                                    // "\\srv\xp\" both give "\\srv\xp\i386".
                                    string installShare = this._installShare.EndsWith(@"\") ? "i386" : @"\i386";
                                    this._originalRegistryValues.Add("SourcePath" + "_i386", Convert.ToString(keyValue, CultureInfo.InvariantCulture));
                                    subKey.SetValue("SourcePath", this._installShare + installShare, RegistryValueKind.String);
                                }
                                else
                                {
                                    if (this._originalRegistryValues.ContainsKey("SourcePath" + "_i386") && !String.IsNullOrEmpty(this._originalRegistryValues["SourcePath" + "_i386"]))
                                        subKey.SetValue("SourcePath", this._originalRegistryValues["SourcePath" + "_i386"], RegistryValueKind.String);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string message = string.Format("Cannot update registry on {0} remote machine", this.DeviceInfo.Device);
                ProcessLogHelper.ProcessCallback.Invoke(new ProcessLogEntry(this.DeviceInfo.Device, ProcessLogStatus.None, message + ex.ToString(), null, TraceLevel.Error));
                throw new InstallationException(message, ex);
            }
        }

        /// <summary>
        /// Mirrors UpdateRegistryRemote through RegistryHelper with the device credentials. Here an
        /// empty string counts as absent, whereas the remote variant only skips null values. The
        /// Windows NT key is created if it is missing before its SourcePath is read.
        /// </summary>
        private void UpdateRegistryIPv6(bool configure)
        {
            // As in UpdateRegistryRemote, a missing share throws before the try block.
            this._installShare = configure ? this.GetCorrectShare() : null;
            
            try
            {
                RegistryHelper registryHelper = new RegistryHelper(this.DeviceInfo.Login, this.DeviceInfo.Password, this.DeviceInfo.Domain,
            this.DeviceInfo.Device, this.Settings);

                if (configure)
                    // clear original values every time to prevent using some obsolete (eg. first installation try was unsuccessful)
                    this._originalRegistryValues.Clear();

                string keyValue = registryHelper.GetValue(RegistryHive.LocalMachine,
                    @"Software\Microsoft\Windows\CurrentVersion\Setup", "SourcePath", RegistryValueKind.String);
                string keyPath = @"Software\Microsoft\Windows\CurrentVersion\Setup";

                if (!string.IsNullOrEmpty(keyValue))
                {
                    if (configure)
                    {
                        this._originalRegistryValues.Add("SourcePath", Convert.ToString(keyValue, CultureInfo.InvariantCulture));
                        registryHelper.SetValue(RegistryHive.LocalMachine, keyPath, "SourcePath", this._installShare, RegistryValueKind.String);
                    }
                    else
                    {
                        if (this._originalRegistryValues.ContainsKey("SourcePath") && !String.IsNullOrEmpty(this._originalRegistryValues["SourcePath"]))
                            registryHelper.SetValue(RegistryHive.LocalMachine, keyPath, "SourcePath", this._originalRegistryValues["SourcePath"], RegistryValueKind.String);
                    }
                }

                keyValue = registryHelper.GetValue(RegistryHive.LocalMachine, keyPath, "ServicePackSourcePath",
                    RegistryValueKind.String);
                if (!string.IsNullOrEmpty(keyValue))
                {
                    if (configure)
                    {
                        this._originalRegistryValues.Add("ServicePackSourcePath", Convert.ToString(keyValue, CultureInfo.InvariantCulture));
                        registryHelper.SetValue(RegistryHive.LocalMachine, keyPath,
                            "ServicePackSourcePath", this._installShare, RegistryValueKind.String);
                    }
                    else
                    {
                        if (this._originalRegistryValues.ContainsKey("ServicePackSourcePath") && !String.IsNullOrEmpty(this._originalRegistryValues["ServicePackSourcePath"]))
                            registryHelper.SetValue(RegistryHive.LocalMachine, keyPath,
                                "ServicePackSourcePath", this._originalRegistryValues["ServicePackSourcePath"], RegistryValueKind.String);
                    }
                }

                // some machine can have x64, we have to configure changes even for i386, otherwise configuration file did not work
                keyPath = @"Software\Microsoft\Windows NT\CurrentVersion";
                // we need to be sure about existing key
                if (!registryHelper.KeyExist(RegistryHive.LocalMachine, keyPath))
                    registryHelper.CreateKey(RegistryHive.LocalMachine, keyPath);

                keyValue = registryHelper.GetValue(RegistryHive.LocalMachine, keyPath, "SourcePath", RegistryValueKind.String);
                if (!string.IsNullOrEmpty(keyValue))
                {
                    if (configure)
                    {
                        string installShare = this._installShare.EndsWith(@"\") ? "i386" : @"\i386";
                        this._originalRegistryValues.Add("SourcePath" + "_i386", Convert.ToString(keyValue, CultureInfo.InvariantCulture));
                        registryHelper.SetValue(RegistryHive.LocalMachine, keyPath,
                            "SourcePath", this._installShare + installShare, RegistryValueKind.String);
                    }
                    else
                    {
                        if (this._originalRegistryValues.ContainsKey("SourcePath" + "_i386") && !String.IsNullOrEmpty(this._originalRegistryValues["SourcePath" + "_i386"]))
                            registryHelper.SetValue(RegistryHive.LocalMachine, keyPath,
                                "SourcePath", this._originalRegistryValues["SourcePath" + "_i386"], RegistryValueKind.String);
                    }
                }
            }
            catch (Exception ex)
            {
                string message = string.Format("Cannot update registry on {0} remote machine", this.DeviceInfo.Device);
                ProcessLogHelper.ProcessCallback.Invoke(new ProcessLogEntry(this.DeviceInfo.Device, ProcessLogStatus.None, message + ex.ToString(), null, TraceLevel.Error));
                throw new InstallationException(message, ex);
            }
        }        

        /// <summary>
        /// Returns the install path of the first configured entry equal to the OS identified for
        /// this device. IdentifyOS runs again on every pass of the loop. A null or empty list, or
        /// no match, is logged and throws InstallationException.
        /// </summary>
        private string GetCorrectShare()
        {
            //find share which fits detected operating system
            if (this.InstallSharePaths != null && this.InstallSharePaths.Count > 0)
            {
                InstallationPathOSData identifiedOS = null;

                foreach (var os in this.InstallSharePaths)
                {
                    if (os.Equals(InstallationPathOSData.IdentifyOS(this.DeviceInfo, this.Settings)))
                    {
                        identifiedOS = os;
                        break;
                    }
                }

                if (identifiedOS != null)
                {
                    return identifiedOS.InstallPath;
                }
            }

            //if OS could not be identified or not found in paths list, throw expcetion                        
            string message = "Cannot find correct installation path";
            ProcessLogHelper.ProcessCallback.Invoke(new ProcessLogEntry(this.DeviceInfo.Device, ProcessLogStatus.None, message, null, TraceLevel.Error));
            throw new InstallationException(message);

        }

        /// <summary>
        /// Creates a new executor each time, so _exec always belongs to the latest run. Each branch
        /// either assigns exitCode or throws, so int.MinValue is never returned.
        /// </summary>
        private int RunInstallation(bool serviceOnly)
        {            
            if (this.ExecutionType == CommandExecutorType.PSE)
            {
                _exec = new PsExecCommandExecutor(this.DeviceInfo, this.PSexecPath, this.RemoteProcessTimeout);
            }
            else
            {
                _exec = new WmiCommandExecutor(this.DeviceInfo, this.RemoteProcessTimeout);                
            }

            string resultMessage;
            int exitCode = int.MinValue;            

            if (serviceOnly)
            {
                if (!_exec.IsProcessRunning("sc"))
                {
                    // The sc tool expects a space after each "option=", as in "binPath= ...". The
                    // service starts automatically and depends on EventLog.
                    exitCode = _exec.Run("sc", @"create SNMP binPath= %SystemRoot%\System32\snmp.exe start= auto displayname= ""SNMP service"" depend= EventLog", out resultMessage);
                }
                else
                {
                    string message = "Another \"sc\" instalation process is running this machine";
                    
                    ProcessLogHelper.ProcessCallback.Invoke(new ProcessLogEntry(this.DeviceInfo.Device, ProcessLogStatus.None, message, null, TraceLevel.Error));
                    throw new InstallationException(message);
                }
            }
            else
            {
                // Refuses to start if the same setup tool is already running on the machine.
                if (!_exec.IsProcessRunning(this.IsNewVersion ? "ocsetup" : "sysocmgr"))
                {
                    if (this.IsNewVersion)
                    {
                        exitCode = _exec.RunWithoutWait("ocsetup", @"SNMP /quiet /norestart", out resultMessage);
                    }
                    else
                    {
                        // Example: AdminSharePath "ADMIN$" gives /u:%SystemRoot%\snmp.ua, which is
                        // the file written by DeployConfigFile.
                        exitCode = _exec.RunWithoutWait("sysocmgr", string.Format(@"/i:%SystemRoot%\inf\sysoc.inf /u:{0}\snmp.ua /x /q /r", GetFriendlySharePath(this.AdminSharePath)), out resultMessage);
                    }
                }
                else
                {
                    string message = string.Format("Another \"{0}\" instalation process is running on machine", this.IsNewVersion ? "ocsetup" : "sysocmgr");
                    ProcessLogHelper.ProcessCallback.Invoke(new ProcessLogEntry(this.DeviceInfo.Device, ProcessLogStatus.None, message, null, TraceLevel.Error));
                    throw new InstallationException(message);
                }
            }

            return exitCode;

        }

        /// <summary>
        /// Maps an admin share name to the local path it exposes. The match ignores case, so "c$"
        /// gives C:\ and the answer-file path becomes C:\\snmp.ua. Any share not listed falls back
        /// to %SystemRoot%.
        /// </summary>
        private string GetFriendlySharePath(string share)
        {
            switch(share.ToUpperInvariant())
            {
                case "ADMIN$": return "%SystemRoot%";
                case "C$": return @"C:\";
                case "D$": return @"D:\";
                default: return @"%SystemRoot%";
            }
        }
        #endregion
    }
}
