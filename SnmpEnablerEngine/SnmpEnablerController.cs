/*
 * Enables the SNMP service on a list of hosts parsed from IP input, using several thread-pool
 * loops that share queues and hand each host between them. Start builds one descriptor per address
 * and fills a configuration queue. Configuration workers ping each host, enable, start and
 * configure the service, and send hosts that lack the service feature to a feature-installation
 * queue. A dispatcher starts those installers, and a monitor polls them and puts hosts back on the
 * configuration queue for a second pass. A process monitor waits until every descriptor is
 * Finished, then ends all loops, reverts remote changes and reports completion; each collection
 * has its own lock object, and separate signal objects are used only for Monitor.Wait and Pulse.
 */
using System;
using System.Management;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;
using System.Linq;
namespace SnmpEnablerEngine
{ 
    public class SnmpEnablerController
    {
        /// <summary>
        /// Service name handed to RemoteServiceController in StartAndConfigureService.
        /// </summary>
        private const string SERVICE_NAME = "SNMP";
        /// <summary>
        /// Set by Start before any worker is queued; each worker takes a Clone of it under
        /// _syncObject and works from that rather than from this field.
        /// </summary>
        private Settings _settings;
        /// <summary>
        /// Reads and writes _canceled under _syncObject. Setting it to true also pulses all three
        /// signal objects, so threads blocked in Monitor.Wait wake at once instead of after their
        /// 5-second timeout and can see the flag.
        /// </summary>
        public bool CancelationPending 
        {
            get
            {
                lock (_syncObject)
                {
                    return _canceled;
                }
            }
            set
            {
                lock (_syncObject)
                {
                    _canceled = value;   
                }

                // The pulses run outside _syncObject, and each one takes its own lock because
                // Monitor.Pulse requires the caller to hold that object's lock.
                if(value)
                {
                    // Calls the callback directly rather than UpdateProgress, because
                    // UpdateProgress drops every entry once cancellation is pending.
                    ProcessLogHelper.ProcessCallback(new ProcessLogEntry(ProcessLogStatus.Note, "Canceling..."));
                    lock (_configQueueSyncObj)
                    {
                        Monitor.Pulse(_configQueueSyncObj);
                    }
                    lock (_featureInstallationSyncObj)
                    {
                        Monitor.Pulse(_featureInstallationSyncObj);
                    }
                    lock (_allItemsSyncObj)
                    {
                        Monitor.Pulse(_allItemsSyncObj);
                    }
                }
            }
        }

        private bool _canceled;

        /// <summary>
        /// Set only by InstallationProcessMonitor once every descriptor is Finished. Every worker
        /// loop tests it as its exit condition, and it is read and written without a lock.
        /// </summary>
        private bool _processFinished;
        
        /// <summary>
        /// Guards _canceled, the assignment of the progress callback and the cloning of _settings.
        /// </summary>
        private object _syncObject = new object();

        //lock access
        private readonly List<RemoteHostDescriptor> _allItems = new List<RemoteHostDescriptor>();
        /// <summary>
        /// _allItemsLock guards the contents of _allItems. _allItemsSyncObj is only a signal: it is
        /// pulsed whenever a host may have reached Finished, so InstallationProcessMonitor rechecks
        /// before its 5-second timeout.
        /// </summary>
        private readonly Object _allItemsLock = new Object();
        private readonly Object _allItemsSyncObj = new Object();

        /// <summary>
        /// Hosts waiting for the configure-and-start pass. Start fills it, and
        /// FeatureInstallationMonitor refills it after an installer ends; the queue is guarded by
        /// _configQueueLock, while _configQueueSyncObj wakes idle configuration workers.
        /// </summary>
        private readonly Queue<RemoteHostDescriptor> _configQueue = new Queue<RemoteHostDescriptor>();
        private readonly Object _configQueueLock = new Object();
        private readonly Object _configQueueSyncObj = new Object();

        /// <summary>
        /// Hosts whose service feature must be installed. PrepareFeatureInstallation fills it,
        /// FeatureInstallation drains it, and _featureInstallationSyncObj wakes that dispatcher.
        /// </summary>
        private readonly Queue<RemoteHostDescriptor> _featureInstallationQueue = new Queue<RemoteHostDescriptor>();
        private readonly Object _featureInstallationQueueLock = new Object();
        private readonly Object _featureInstallationSyncObj = new Object();
        /// <summary>
        /// Hosts whose remote installer has been launched. StartFeatureInstallation adds them, and
        /// FeatureInstallationMonitor polls and removes them, all under _fimItemsLock.
        /// </summary>
        private readonly List<RemoteHostDescriptor> _fimItems = new List<RemoteHostDescriptor>();
        private readonly Object _fimItemsLock = new Object();

        /// <summary>
        /// Stores the callback in ProcessLogHelper.ProcessCallback, the single route through which
        /// every progress entry of this class is reported.
        /// </summary>
        public SnmpEnablerController(Action<ProcessLogEntry> prgsCallback)
        {
            lock (_syncObject)
            {
                ProcessLogHelper.ProcessCallback = prgsCallback;
            }
        }

        /// <summary>
        /// Returns as soon as the worker loops are queued, without waiting for them. The end of a
        /// run is signalled only by a ProcessFinished log entry, which is raised either here on
        /// early exit or by InstallationProcessMonitor.
        /// </summary>
        public void Start(Settings settings)
        {
            //reset status fields
            CancelationPending = false;
            _processFinished = false;
            // The queues and _fimItems are cleared without their locks, so Start should only be
            // called when no thread from an earlier run is still working.
            _configQueue.Clear();
            _featureInstallationQueue.Clear();
            _fimItems.Clear();

            _settings = settings;
           
            #region Start
            
            try
            {
                UpdateProgress(new ProcessLogEntry(ProcessLogStatus.Note, "SNMP enabling process started", null, System.Diagnostics.TraceLevel.Info));
                UpdateProgress(new ProcessLogEntry(ProcessLogStatus.None, string.Format("Settings:{0}\n", settings), null, System.Diagnostics.TraceLevel.Verbose));

                // The impersonator is created and disposed at once and serves only as a credential
                // check. If it throws, the catch below reports the login failure and no worker is
                // queued.
                using (new Impersonator(settings.Domain, settings.Login, settings.Password))
                {
                    //just verify if service wsa started with provided credentials
                    //will throw exception if wasnt
                }

                // IPParser.NotParsedIPs is read after GetIPs, and each entry in it is logged as a
                // failed input before processing continues with the valid addresses.
                var arrIp = IPParser.GetIPs(settings.IPInput, settings.IsIpFromFile);
                var notParsedIps = IPParser.NotParsedIPs;

                foreach (var notParsedIp in notParsedIps)
                {
                    UpdateProgress(new ProcessLogEntry(notParsedIp, ProcessLogStatus.Failed, "Was not parsed to correct IP or IP range", 
                        null, System.Diagnostics.TraceLevel.Error));
                }

                // With no valid address, ProcessFinished is reported here and no thread starts.
                // The "no IP addresses" note appears only when the input gave neither valid nor
                // invalid entries; if some entries failed to parse, their errors alone explain the
                // empty result.
                if (arrIp.Length == 0)
                {
                    if (notParsedIps.Count == 0)
                    {
                        UpdateProgress(new ProcessLogEntry(ProcessLogStatus.Note, "There are no IP addresses to process.", 
                            null, System.Diagnostics.TraceLevel.Error));
                    }
                    UpdateProgress(new ProcessLogEntry(ProcessLogStatus.ProcessFinished, "SNMP enabling process finished", 
                        null, System.Diagnostics.TraceLevel.Error));
                    return;
                }

                lock(_allItemsLock)
                { //all items which were selected
                    _allItems.Clear();
                    
                    foreach (var arrIpItem in arrIp)
                    {
                        var theAddress = arrIpItem;
                        // A local address is stored as the machine's DNS host name rather than as
                        // the IP that was entered.
                        if (IPParser.IsLocalIpAddress(theAddress))
                        {
                            theAddress = System.Net.Dns.GetHostName();
                        }

                        // Every descriptor starts as Ready with result NotFinished. The run ends
                        // only when InstallationProcessMonitor sees all of them at Finished.
                        var theItem = new RemoteHostDescriptor()
                        {
                            Address = theAddress,
                            Result = RemoteHostDescriptor.InstallationResult.NotFinished,
                            Status = RemoteHostDescriptor.InstallationStatus.Ready
                        };
                        _allItems.Add(theItem);
                    }
                }

                // Locks are taken in the order _allItemsLock, then _configQueueLock.
                lock (_allItemsLock)
                {
                    lock (_configQueueLock)
                    { //queue of items for configuring, add all to it for start
                        foreach (var remoteHostDescriptor in _allItems)
                        {
                            _configQueue.Enqueue(remoteHostDescriptor);
                        }
                    }
                }

                //start configuration threads workers
                for (int i = 0; i < _settings.ThreadsCount && i < _allItems.Count; i++)
                {
                    // The number of configuration workers is the smaller of ThreadsCount and the
                    // host count. For example, ThreadsCount 10 with 3 hosts queues 3 workers.
                    ThreadPool.QueueUserWorkItem(InstallConfigStart);
                }

                // These three loops run as single instances alongside the configuration workers
                // and end on _processFinished.
                ThreadPool.QueueUserWorkItem(FeatureInstallation);
                ThreadPool.QueueUserWorkItem(FeatureInstallationMonitor);
                ThreadPool.QueueUserWorkItem(InstallationProcessMonitor);
            }
            catch (Exception ex)
            {
                // A Win32Exception with code 1326, commented as a login failure, is reported as
                // LoginFailed. The login is shown as domain\login, or the login alone when Domain
                // is empty; any other exception becomes a generic Failed entry.
                var win32ex = ex as System.ComponentModel.Win32Exception;
                if (win32ex != null && win32ex.NativeErrorCode == 1326) //login failed
                {
                    UpdateProgress(new ProcessLogEntry(ProcessLogStatus.LoginFailed, 
                        String.Format("Login failed with {0} credentials", String.IsNullOrEmpty(_settings.Domain) ? _settings.Login : (_settings.Domain + "\\" + _settings.Login)), 
                        ex.Message, System.Diagnostics.TraceLevel.Error));
                }
                else 
                {
                    UpdateProgress(new ProcessLogEntry(ProcessLogStatus.Failed, "SNMP enabling process failed", ex.Message, System.Diagnostics.TraceLevel.Error));
                }
                // ProcessFinished is reported here because, for exceptions thrown before the
                // workers are queued, no InstallationProcessMonitor exists to report it.
                UpdateProgress(new ProcessLogEntry(ProcessLogStatus.ProcessFinished, "SNMP enabling process finished", null, System.Diagnostics.TraceLevel.Info));
            }
            #endregion
        }


        /// <summary>
        /// A configuration worker loop. It dequeues one host at a time and runs the ping and the
        /// configure-or-install path under impersonation. When the queue is empty, it pulses the
        /// process monitor and waits up to 5 seconds for a new item. It exits when the run has
        /// finished or cancellation is pending.
        /// </summary>
        private void InstallConfigStart(object dummy)
        {
            Settings st = null;
            lock (_syncObject)
            {
                st = (Settings)_settings.Clone();
            }

            var di = new RemoteCommandExec.DeviceInformation()
            {
                Domain = st.Domain,
                Login = st.Login,
                Password = st.Password
            };

            // A using declaration, so the one Ping is reused for every host this worker handles
            // and disposed when the method returns.
            using var ping = new Ping();

            do
            {
                RemoteHostDescriptor rhd = null;
                // The dequeue happens under _configQueueLock, so two workers never take the same
                // descriptor.
                lock (_configQueueLock)
                {
                    if (_configQueue.Count > 0)
                    {
                        rhd = _configQueue.Dequeue();
                    }
                }

                if (rhd != null)
                {                   
                    // GetImpersonator returns null for local addresses, and a using statement on
                    // null simply skips disposal, so local hosts run under the current identity.
                    using (GetImpersonator(di, rhd.Address))
                    {
                        try
                        {                            
                            // Only a TimedOut reply is turned into a PingException; other
                            // non-success statuses still go on to configuration. Ping.Send throws
                            // ArgumentException-derived errors for an empty host name or a
                            // negative timeout, and these are logged as Invalid IP.
                            var pingReply = ping.Send(rhd.Address, st.Timeout);
                            if (pingReply.Status == IPStatus.TimedOut)
                            {
                                throw new PingException("Request timed out");
                            }
                            StartConfigureAndInstallService(rhd, st, di);
                        }
                        catch (PingException pex)
                        {
                            // Each of these handlers marks the host Finished/Failure but does not
                            // pulse _allItemsSyncObj. The process monitor sees the change at its
                            // next timeout or when an idle worker pulses it.
                            rhd.Result = RemoteHostDescriptor.InstallationResult.Failure;
                            rhd.Status = RemoteHostDescriptor.InstallationStatus.Finished;
                            UpdateProgress(new ProcessLogEntry(rhd.Address, ProcessLogStatus.NotResponding, "Host is not responding",
                                pex.Message, System.Diagnostics.TraceLevel.Error));
                        }
                        catch (ArgumentException aex)
                        {
                            rhd.Result = RemoteHostDescriptor.InstallationResult.Failure;
                            rhd.Status = RemoteHostDescriptor.InstallationStatus.Finished;
                            UpdateProgress(new ProcessLogEntry(rhd.Address, ProcessLogStatus.Failed, "Invalid IP", aex.Message,
                                System.Diagnostics.TraceLevel.Error));
                        }
                        catch (Exception ex)
                        {
                            rhd.Result = RemoteHostDescriptor.InstallationResult.Failure;
                            rhd.Status = RemoteHostDescriptor.InstallationStatus.Finished;
                            UpdateProgress(new ProcessLogEntry(rhd.Address, ProcessLogStatus.Failed, "Unexpected error", ex.Message,
                                System.Diagnostics.TraceLevel.Error));
                        }
                    }
                }
                else
                {
                    // An empty queue means this worker may have just finished the last host, so
                    // the monitor is woken to recheck before this worker sleeps. The wait ends
                    // early on a pulse from FeatureInstallationMonitor requeuing a host, from
                    // cancellation or from the end of the run.
                    lock (_allItemsSyncObj)
                    {
                        Monitor.Pulse(_allItemsSyncObj);
                    }
                    lock (_configQueueSyncObj)
                    {
                        Monitor.Wait(_configQueueSyncObj, 5000);
                    }
                }
            } while (!_processFinished && !CancelationPending);

            // After the loop, hosts left in the queue at Ready, for example after a cancel, are
            // set to Finished so the all-finished check can succeed; their Result stays
            // NotFinished.
            lock (_configQueueLock)
            {
                if (_configQueue.Count > 0)
                {
                    foreach (var remoteHostDescriptor in _configQueue)
                    {
                        if (remoteHostDescriptor.Status == RemoteHostDescriptor.InstallationStatus.Ready)
                        {
                            remoteHostDescriptor.Status = RemoteHostDescriptor.InstallationStatus.Finished;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Returns an Impersonator built from the device credentials for remote addresses and null
        /// for local ones. Callers always place the result in a using statement.
        /// </summary>
        private IDisposable GetImpersonator(RemoteCommandExec.DeviceInformation di, string address)
        {
            if (!IPParser.IsLocalIpAddress(address))
            {
                return new Impersonator(di.Domain, di.Login, di.Password);
            }
            return null;
        }

        /// <summary>
        /// The per-host path. It ensures the remote registry is available, then enables, starts and
        /// configures the service. A missing service or feature sends the host to feature
        /// installation, and every other exception type sets a failure with a specific message.
        /// </summary>
        private void StartConfigureAndInstallService(RemoteHostDescriptor descriptor, Settings settings, RemoteCommandExec.DeviceInformation di)
        {
            // Keeping FeatureInstalled on the second pass lets PrepareFeatureInstallation tell
            // that the feature was already installed, so it reports failure instead of queuing
            // another installation.
            if (descriptor.Status != RemoteHostDescriptor.InstallationStatus.FeatureInstalled)
            {
                descriptor.Status = RemoteHostDescriptor.InstallationStatus.Configuring;
            }

            // The DeviceInformation object belongs to the calling worker and is reused, so Device
            // is overwritten for each host.
            di.Device = descriptor.Address;
            try
            {
                if (!CancelationPending)
                {
                    if (!IPParser.IsLocalIpAddress(descriptor.Address))
                    {
                        // The returned flag stays on the descriptor. FinishInstallationCorrectly
                        // uses it to decide whether RemoteServiceController.StopRemoteRegistry is
                        // called for this host.
                        descriptor.StopRemoteRegistry = RemoteServiceController.EnsureRemoteRegistryAvailability(di.Device, settings.ServiceStartTimeout);
                    }
                    bool started = StartAndConfigureService(settings, di);

                    //if code comes here...
                    descriptor.Result = started ? RemoteHostDescriptor.InstallationResult.Success : RemoteHostDescriptor.InstallationResult.Failure;
                    descriptor.Status = RemoteHostDescriptor.InstallationStatus.Finished;
                }
                else
                {
                    descriptor.Result = RemoteHostDescriptor.InstallationResult.Canceled;
                    descriptor.Status = RemoteHostDescriptor.InstallationStatus.Finished;
                    ProcessLogHelper.ProcessCallback(new ProcessLogEntry(descriptor.Address, ProcessLogStatus.Canceled, "SNMP enabling process canceled", 
                        null, System.Diagnostics.TraceLevel.Info));
                }
            }
            catch (ServiceNotFoundException)
            {
                // The service is missing. InstallServiceFeature(true) is tried first and, if it
                // succeeds, the service is started and configured here. A FeatureNotFoundExeption
                // from it sends the host to the feature-installation queue instead.
                if (!CancelationPending)
                {
                    var si = new ServiceInstaller(di, settings);

                    try
                    {
                        //just tries to start service
                        si.InstallServiceFeature(true);
                        bool started = StartAndConfigureService(settings, di);

                        //if code comes here...
                        descriptor.Result = started ? RemoteHostDescriptor.InstallationResult.Success : RemoteHostDescriptor.InstallationResult.Failure;
                        descriptor.Status = RemoteHostDescriptor.InstallationStatus.Finished;
                    }
                    catch (FeatureNotFoundExeption)
                    {
                        PrepareFeatureInstallation(descriptor, si);
                    }
                }
                else
                {
                    descriptor.Result = RemoteHostDescriptor.InstallationResult.Canceled;
                    descriptor.Status = RemoteHostDescriptor.InstallationStatus.Finished;
                    ProcessLogHelper.ProcessCallback(new ProcessLogEntry(descriptor.Address, ProcessLogStatus.Canceled, "SNMP enabling process canceled", null,
                        System.Diagnostics.TraceLevel.Info));
                }
            }
            catch (FeatureNotFoundExeption)
            {
                //service is found but featur arent installed we got to deal with that
                if (!CancelationPending)
                {
                    // The service exists but its feature is missing, so the host goes straight to
                    // the installation queue.
                    var si = new ServiceInstaller(di, settings);
                    PrepareFeatureInstallation(descriptor, si);
                }
                else
                {
                    descriptor.Result = RemoteHostDescriptor.InstallationResult.Canceled;
                    descriptor.Status = RemoteHostDescriptor.InstallationStatus.Finished;
                    ProcessLogHelper.ProcessCallback(new ProcessLogEntry(descriptor.Address, ProcessLogStatus.Canceled, "SNMP enabling process canceled", 
                        null, System.Diagnostics.TraceLevel.Info));
                }
            }
            catch (InvalidOperationException iex)
            {
                // The inner Win32 error decides the message. Code 5 is reported as a login failure
                // using di.FullLogin, 1722 as host not responding or RPC unavailable, and any
                // other code as a start failure; the exception is kept on the descriptor.
                descriptor.Status = RemoteHostDescriptor.InstallationStatus.Finished;
                descriptor.Result = RemoteHostDescriptor.InstallationResult.Failure;
                descriptor.FailureInfoException = iex;

                var inner = iex.InnerException as System.ComponentModel.Win32Exception;
                if (inner != null && inner.NativeErrorCode == 5)
                {
                    descriptor.FailureInfo = String.Format("Login failed with {0} credentials", di.FullLogin);
                    UpdateProgress(new ProcessLogEntry(descriptor.Address, ProcessLogStatus.LoginFailed, descriptor.FailureInfo, iex.Message,
                        System.Diagnostics.TraceLevel.Error));
                }
                else if (inner != null && inner.NativeErrorCode == 1722)
                {
                    descriptor.FailureInfo = "Host is not responding or RPC is unavailable";
                    UpdateProgress(new ProcessLogEntry(descriptor.Address, ProcessLogStatus.NotResponding, descriptor.FailureInfo, iex.Message,
                        System.Diagnostics.TraceLevel.Error));
                }
                else
                {
                    descriptor.FailureInfo = "SNMP Service start failed";
                    UpdateProgress(new ProcessLogEntry(descriptor.Address, ProcessLogStatus.StartingFailed, descriptor.FailureInfo, iex.Message,
                        System.Diagnostics.TraceLevel.Error));
                }
            }
            catch (SNMPConfigurationException scex)
            {
                // The host ends as a failure, and the monitor is pulsed so the all-finished check
                // runs now rather than at its next 5-second timeout.
                descriptor.FailureInfoException = scex;
                descriptor.FailureInfo = scex.Message;
                UpdateProgress(new ProcessLogEntry(descriptor.Address, ProcessLogStatus.ConfiguringFailed, "SNMP service configuration failed", 
                    scex.Message, System.Diagnostics.TraceLevel.Error));
                descriptor.Result = RemoteHostDescriptor.InstallationResult.Failure;
                descriptor.Status = RemoteHostDescriptor.InstallationStatus.Finished;

                lock (_allItemsSyncObj)
                {
                    Monitor.Pulse(_allItemsSyncObj);
                }
            }
            catch (Exception ex)
            {                
                // Catches errors that none of the handlers above match; the message and exception
                // are recorded on the descriptor before the host is marked failed.
                descriptor.FailureInfoException = ex;
                descriptor.FailureInfo = ex.Message;
                //other not covered errors
                UpdateProgress(new ProcessLogEntry(descriptor.Address, ProcessLogStatus.StartingFailed, "SNMP service start failed", 
                    ex.Message, System.Diagnostics.TraceLevel.Error));
                descriptor.Result = RemoteHostDescriptor.InstallationResult.Failure;
                descriptor.Status = RemoteHostDescriptor.InstallationStatus.Finished;
                lock (_allItemsSyncObj)
                {
                    Monitor.Pulse(_allItemsSyncObj);
                }
            }
        }

        /// <summary>
        /// Deletes the fake SNMP service under impersonation, then decides the host's next step. On
        /// the first pass the host is queued for feature installation. If the feature was already
        /// installed and the service still fails, the host ends as a failure, with a specific
        /// message for a network-share source under WMI.
        /// </summary>
        private void PrepareFeatureInstallation(RemoteHostDescriptor descriptor, ServiceInstaller si)
        {
            using (GetImpersonator(si.DeviceInfo, descriptor.Address))
            {
                //prepair for service start
                si.DeleteFakeSNMPService();

                if (descriptor.Status != RemoteHostDescriptor.InstallationStatus.FeatureInstalled)
                {
                    descriptor.Status = RemoteHostDescriptor.InstallationStatus.QueuedForFeatureInstall;
                    descriptor.Result = RemoteHostDescriptor.InstallationResult.NotFinished;
                    // The enqueue and the pulse use different locks. Monitor.Pulse only wakes a
                    // thread that is already waiting, but FeatureInstallation also rechecks the
                    // queue after every 5-second timeout, so an item added while nobody waits is
                    // picked up at the next timeout.
                    lock (_featureInstallationQueueLock)
                    { //desc put in fi queue which will be installed
                        _featureInstallationQueue.Enqueue(descriptor);
                    }
                    lock (_featureInstallationSyncObj)
                    { //notify feature ins thread to start installation process
                        Monitor.Pulse(_featureInstallationSyncObj);
                    }
                }
                else
                {
                    //feature already installed yet service start still hangs
                    if (!String.IsNullOrEmpty(descriptor.InstallSharePath) && descriptor.InstallSharePath.StartsWith(@"\\", StringComparison.InvariantCultureIgnoreCase) && si.ExecutionType == CommandExecutorType.WMI)
                    {
                        // An install share path starting with \\ together with the WMI executor
                        // gets its own explanatory message; every other repeat failure gets the
                        // generic one below.
                        UpdateProgress(new ProcessLogEntry(descriptor.Address, ProcessLogStatus.StartingFailed, "Installation failed", "Unable to install service using WMI if installation CD is on a network share.",
                            System.Diagnostics.TraceLevel.Error));
                        descriptor.Result = RemoteHostDescriptor.InstallationResult.Failure;
                        descriptor.Status = RemoteHostDescriptor.InstallationStatus.Finished;
                        lock (_allItemsSyncObj)
                        {
                            Monitor.Pulse(_allItemsSyncObj);
                        }
                    }
                    else
                    {
                        InstallationFailed(descriptor, null);
                    }
                }
            }
        }

        /// <summary>
        /// Logs the failure, using the exception message or a generic hint when ex is null. It then
        /// marks the host Finished/Failure and pulses the process monitor.
        /// </summary>
        private void InstallationFailed(RemoteHostDescriptor descriptor, Exception ex)
        {
            var failureInfo = ex == null ? "Unexpected error: Please review installation settings" : ex.Message;
            UpdateProgress(new ProcessLogEntry(descriptor.Address, ProcessLogStatus.StartingFailed, "Installation failed", failureInfo,
                System.Diagnostics.TraceLevel.Error));
            descriptor.Result = RemoteHostDescriptor.InstallationResult.Failure;
            descriptor.Status = RemoteHostDescriptor.InstallationStatus.Finished;
            lock (_allItemsSyncObj)
            {
                Monitor.Pulse(_allItemsSyncObj);
            }
        }


        /// <summary>
        /// Dispatcher loop. Each pass waits up to 5 seconds or for a pulse, then takes at most one
        /// descriptor and hands it to its own thread-pool item, so installations run in parallel.
        /// With two hosts queued in the same interval, the second one waits for the next pass.
        /// Cancellation is not checked here; StartFeatureInstallation checks it.
        /// </summary>
        private void FeatureInstallation(object dummy)
        {          
            do
            {
                lock (_featureInstallationSyncObj)
                {
                    // Wait releases _featureInstallationSyncObj while blocked and takes it back
                    // before the dequeue. The queue lock is nested inside it here, while
                    // PrepareFeatureInstallation takes the two locks one after the other and never
                    // nested.
                    Monitor.Wait(_featureInstallationSyncObj, 5000);                 
                    RemoteHostDescriptor desc = null;
                    lock (_featureInstallationQueueLock)
                    {
                        if (_featureInstallationQueue.Count > 0)
                        {
                            desc = _featureInstallationQueue.Dequeue();
                        }
                    }
                    if (desc != null)
                    {
                        ThreadPool.QueueUserWorkItem(StartFeatureInstallation, desc);
                    }
                }
            } while (!_processFinished);
        }
        /// <summary>
        /// Launches the remote feature installer for one host. It records on the descriptor what
        /// the monitor needs: the executor handle, the start time, the share path and the remote
        /// path configuration. It then adds the host to _fimItems. Any exception ends the host
        /// through InstallationFailed.
        /// </summary>
        private void StartFeatureInstallation(object desc)
        {
            var rhd = desc as RemoteHostDescriptor;
            
            Settings st = null;
            lock (_syncObject)
            {
                st = (Settings)_settings.Clone();
            }

            var di = new RemoteCommandExec.DeviceInformation()
            {
                Domain = st.Domain,
                Login = st.Login,
                Password = st.Password
            };

            // InstallingFeature keeps the host short of Finished, so the process monitor keeps
            // waiting while the installer runs.
            rhd.Result = RemoteHostDescriptor.InstallationResult.NotFinished;
            rhd.Status = RemoteHostDescriptor.InstallationStatus.InstallingFeature;

            di.Device = rhd.Address;

            try
            {
                using (GetImpersonator(di, rhd.Address))
                {
                    if (!CancelationPending)
                    {
                        UpdateProgress(new ProcessLogEntry(rhd.Address, ProcessLogStatus.Note, "Service not found, installation started",
                            null, System.Diagnostics.TraceLevel.Verbose));

                        var si = new ServiceInstaller(di, st);
                        string sharePath;
                        Dictionary<string, string> remoteInstallPathsCfg; //reference to remote installation path configuration
                        // With false, InstallServiceFeature returns the executor handle, which is
                        // kept so FeatureInstallationMonitor can poll the remote process and
                        // terminate it.
                        var cmdEx = si.InstallServiceFeature(false, out sharePath, out remoteInstallPathsCfg);
                        rhd.InstallSharePath = sharePath;
                        rhd.ProcessHandle = cmdEx;
                        // Recorded in UTC and compared with RemoteProcessTimeout in
                        // FeatureInstallationMonitor.
                        rhd.FeatureInstallationStartTime = DateTime.UtcNow;
                        // Copied onto the descriptor so the monitor, or
                        // FinishInstallationCorrectly after a cancel, can revert the remote
                        // configuration.
                        foreach (var remoteInstallPathConfiguration in remoteInstallPathsCfg)
                        {
                            rhd.RemoteInstallPathsConfiguration.Add(remoteInstallPathConfiguration.Key, remoteInstallPathConfiguration.Value);
                        }

                        lock (_fimItemsLock)
                        {
                            _fimItems.Add(rhd); //put the item to FIM (FeatureInstallationMonitor) monitoring queue
                        }
                    }
                    else
                    {
                        rhd.Result = RemoteHostDescriptor.InstallationResult.Canceled;
                        rhd.Status = RemoteHostDescriptor.InstallationStatus.Finished;
                        ProcessLogHelper.ProcessCallback(new ProcessLogEntry(rhd.Address, ProcessLogStatus.Canceled, "SNMP enabling process canceled", 
                            null, System.Diagnostics.TraceLevel.Info));
                    }
                }
            }
            catch (Exception ex)
            {
                rhd.FailureInfo = String.Format("Installation failed on {0} remote machine", rhd.Address);
                rhd.FailureInfoException = ex;
                InstallationFailed(rhd, ex);
            }
        }

        /// <summary>
        /// Polls launched installers every 5 seconds, looking only at the first item in _fimItems
        /// on each pass. A finished installer, or one that is still running past the timeout and
        /// whose termination does not succeed, sends the host back to the configuration queue as
        /// FeatureInstalled; a successfully terminated one ends as a failure. Once cancellation is
        /// pending, each pass marks every listed item Canceled and Finished until the run ends.
        /// </summary>
        private void FeatureInstallationMonitor(object dummy)
        {
            Settings st = null;
            lock (_syncObject)
            {
                st = (Settings)_settings.Clone();
            }

            var di = new RemoteCommandExec.DeviceInformation()
            {
                Domain = st.Domain,
                Login = st.Login,
                Password = st.Password
            };

            do
            {            
                if (!CancelationPending)
                {
                    lock (_fimItemsLock)
                    {                    
                        if (_fimItems.Count > 0)
                        {

                            var rhd = _fimItems[0];
                            try
                            {
                                di.Device = rhd.Address;
                                using (GetImpersonator(di, rhd.Address))
                                {
                                    bool isRunning = rhd.ProcessHandle.IsCurrentProcessRunning();
                                    if (isRunning)
                                    {
                                        // The timeout is measured from
                                        // FeatureInstallationStartTime. For example, an installer
                                        // started at time T with RemoteProcessTimeout 600000 is
                                        // terminated on the first check after T plus 10 minutes.
                                        if (rhd.FeatureInstallationStartTime.AddMilliseconds(st.RemoteProcessTimeout) < DateTime.UtcNow)
                                        {
                                            bool succeeded;
                                            rhd.ProcessHandle.TerminateRemoteProcess(out succeeded);
                                            _fimItems.Remove(rhd);
                                            var si = new ServiceInstaller(di, st);
                                            si.RevertRemoteConfiguration(rhd.RemoteInstallPathsConfiguration);

                                            // The pulse is sent while _configQueueLock is still
                                            // held, with _configQueueSyncObj nested inside it.
                                            if (!succeeded)
                                            {
                                                lock (_configQueueLock)
                                                {
                                                    _configQueue.Enqueue(rhd);
                                                    lock (_configQueueSyncObj)
                                                    {
                                                        Monitor.Pulse(_configQueueSyncObj);
                                                    }
                                                }
                                                rhd.Result = RemoteHostDescriptor.InstallationResult.NotFinished;
                                                rhd.Status = RemoteHostDescriptor.InstallationStatus.FeatureInstalled;
                                            }
                                            else
                                            {
                                                InstallationFailed(rhd, null);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The installer has exited, so its remote configuration is
                                        // reverted and the host gets a second configure pass.
                                        // FeatureInstalled makes StartConfigureAndInstallService
                                        // keep that status and makes PrepareFeatureInstallation
                                        // fail the host instead of reinstalling.
                                        _fimItems.Remove(rhd);
                                        //cleanup configuration
                                        var si = new ServiceInstaller(di, st);
                                        si.RevertRemoteConfiguration(rhd.RemoteInstallPathsConfiguration);
                                        rhd.Result = RemoteHostDescriptor.InstallationResult.NotFinished;
                                        rhd.Status = RemoteHostDescriptor.InstallationStatus.FeatureInstalled;
                                        lock (_configQueueLock)
                                        {
                                            _configQueue.Enqueue(rhd);
                                            lock (_configQueueSyncObj)
                                            {
                                                Monitor.Pulse(_configQueueSyncObj);
                                            }
                                        } 
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Removing the item before failing it means the monitor never
                                // retries the same host.
                                _fimItems.Remove(rhd);
                                InstallationFailed(rhd, ex);
                            }                        
                        }
                    }
                    // The sleep is outside _fimItemsLock, so StartFeatureInstallation can add
                    // items during the pause.
                    Thread.Sleep(5000);
                }
                else
                {
                    lock (_fimItemsLock)
                    {
                        //cant do anything to remote servce except wait some time until service finish with it
                        foreach (var fimItem in _fimItems)
                        {
                            fimItem.Result = RemoteHostDescriptor.InstallationResult.Canceled;
                            fimItem.Status = RemoteHostDescriptor.InstallationStatus.Finished;
                        }
                    }
                }

            } while (!_processFinished);
        }

        /// <summary>
        /// Ends the run. Each pass waits up to 5 seconds or for a pulse, then checks under
        /// _allItemsLock whether every descriptor is Finished. When all are, it sets
        /// _processFinished and wakes the configuration and dispatcher loops so they exit. It then
        /// reverts remote changes and reports ProcessFinished. Enumerable.All is true for an empty
        /// list, but Start never queues this loop without hosts.
        /// </summary>
        private void InstallationProcessMonitor(object dummy)
        {
            do 
            {
                lock (_allItemsSyncObj)
                {
                    Monitor.Wait(_allItemsSyncObj, 5000);
                }
                bool finished = true;
                lock (_allItemsLock)
                {
                    //all items have to be finished to finish the process
                    finished = _allItems.All(item => item.Status == RemoteHostDescriptor.InstallationStatus.Finished);
                }
                if (finished)
                {
                    // The flag is set before the pulses, so the woken loops see it when they test
                    // their loop conditions.
                    _processFinished = true;
                    lock (_configQueueSyncObj)
                    {
                        Monitor.Pulse(_configQueueSyncObj);
                    }
                    lock (_featureInstallationSyncObj)
                    {
                        Monitor.Pulse(_featureInstallationSyncObj);
                    }
                }
            } while (!_processFinished);
                        
            FinishInstallationCorrectly();

            // This goes directly to the callback so the final entry is reported even after a
            // cancel, which UpdateProgress would suppress.
            ProcessLogHelper.ProcessCallback(new ProcessLogEntry(ProcessLogStatus.ProcessFinished, "SNMP enabling process finished", 
                null, System.Diagnostics.TraceLevel.Info));
        }

        /// <summary>
        /// Runs once after the run ends. After a cancel, each installer still in _fimItems is
        /// terminated and its remote configuration reverted, with a canceled or revert-failed entry
        /// per host. Then, canceled or not, the remote registry service is stopped on each remote
        /// host whose StopRemoteRegistry flag was set.
        /// </summary>
        private void FinishInstallationCorrectly()
        {
            Settings st = null;
            lock (_syncObject)
            {
                st = (Settings)_settings.Clone();
            }

            var di = new RemoteCommandExec.DeviceInformation()
            {
                Domain = st.Domain,
                Login = st.Login,
                Password = st.Password
            };
        

            if (CancelationPending)
            {//some feature installations may be still running
                foreach (var fimItem in _fimItems)
                {
                    try
                    {
                        using (GetImpersonator(di, fimItem.Address))
                        {
                            di.Device = fimItem.Address;
                            if (fimItem.ProcessHandle != null)
                            { //may occur that FIM was notified by canceling event before even start FI
                                bool succeeded;
                                fimItem.ProcessHandle.TerminateRemoteProcess(out succeeded);
                            }
                            var fsi = new ServiceInstaller(di, st);
                            fsi.RevertRemoteConfiguration(fimItem.RemoteInstallPathsConfiguration);

                            ProcessLogHelper.ProcessCallback(new ProcessLogEntry(fimItem.Address, ProcessLogStatus.Canceled, "SNMP enabling process canceled",
                                null, System.Diagnostics.TraceLevel.Info));
                        }
                    }
                    catch (Exception ex)
                    {
                        ProcessLogHelper.ProcessCallback(new ProcessLogEntry(fimItem.Address, ProcessLogStatus.ConfiguringFailed, "Revert default configuration failed",
                                ex.Message, System.Diagnostics.TraceLevel.Error));
                    }
                }
            }

            // This pass runs for every host, whether the run was canceled or not.
            foreach (var item in _allItems)
            {
                using (GetImpersonator(di, item.Address))
                {
                    if (!IPParser.IsLocalIpAddress(item.Address))
                    {
                        RevertRemoteRegistryService(item.StopRemoteRegistry, item.Address, st.ServiceStartTimeout);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a WMI executor, or a PsExec executor using ExecutorPath for any other type, and
        /// wraps it in a RemoteServiceController for the SNMP service. It enables and starts the
        /// service, applies the configuration and restarts the service if anything changed.
        /// Exceptions are not caught here; they reach the handlers in
        /// StartConfigureAndInstallService.
        /// </summary>
        private bool StartAndConfigureService(Settings settings, RemoteCommandExec.DeviceInformation di)
        {
            // A fixed 2-second pause on every call, before any remote work.
            Thread.Sleep(2000);
            RemoteCommandExec.ICommandExecutor cmdExec = null;
            if (settings.ExecutorType == CommandExecutorType.WMI)
            {
                cmdExec = new RemoteCommandExec.WmiCommandExecutor(di, settings.RemoteProcessTimeout);
            }
            else
            {
                cmdExec = new RemoteCommandExec.PsExecCommandExecutor(di, settings.ExecutorPath, settings.RemoteProcessTimeout);
            }

            var sc = new RemoteServiceController(
                SERVICE_NAME,
                di.Device,
                settings.ServiceStartTimeout, cmdExec);

            bool markedForDeletion;

            sc.EnableSNMPService(out markedForDeletion, _settings);

            // Returning false makes the caller record the host as Finished/Failure with no
            // exception.
            if (markedForDeletion) //service was plugged out and stops to reenable
            {
                UpdateProgress(new ProcessLogEntry(di.Device, ProcessLogStatus.Failed, "SNMP service was marked for deletion", null,
                        System.Diagnostics.TraceLevel.Warning));
                return false;
            }
            //try to start service
            sc.StartService();
            UpdateProgress(new ProcessLogEntry(di.Device, ProcessLogStatus.OK, "SNMP service started", null, System.Diagnostics.TraceLevel.Info));

            var sconf = new ServiceConfigurator();
            var isConfigUpdated = sconf.SetConfiguration(di.Device, settings);

            // The restart happens only when SetConfiguration reports a change, so an
            // already-matching configuration leaves the running service untouched.
            if (isConfigUpdated)
            {//restart service to reload configuration
                sc.RestartService();
            }

            UpdateProgress(new ProcessLogEntry(di.Device, ProcessLogStatus.OK, "SNMP service configured", null, System.Diagnostics.TraceLevel.Info));
            return true;
        }

        /// <summary>
        /// Does nothing when the flag is false, so the remote registry is stopped only for hosts
        /// whose EnsureRemoteRegistryAvailability call set it.
        /// </summary>
        private void RevertRemoteRegistryService(bool stopRemoteRegistry, string host, int startTimeout)
        {
            if (stopRemoteRegistry)
            {
                RemoteServiceController.StopRemoteRegistry(host, startTimeout);
            }
        }

        /// <summary>
        /// Drops every entry once cancellation is pending. Code that must report after a cancel
        /// calls ProcessLogHelper.ProcessCallback directly instead.
        /// </summary>
        private void UpdateProgress(ProcessLogEntry logEntry)
        {
            if (!CancelationPending)
            {
                ProcessLogHelper.ProcessCallback(logEntry);
            }
        }
    }
}
