using System;
using System.Collections.Generic;
using RemoteCommandExec;

namespace SnmpEnablerEngine
{
  /// <summary>
  /// State of one host during an enabling run: progress, outcome, failure details and the executor
  /// used.
  /// </summary>
  public class RemoteHostDescriptor
  {
    #region InstallationStatus enum

    public enum InstallationStatus
    {
      Ready,
      InitialCheck,
      QueuedForFeatureInstall,
      InstallingFeature,
      FeatureInstalled,
      Configuring,
      Finished
    }

    #endregion

    #region InstallationResult enum

    public enum InstallationResult
    {
      /// <summary>
      /// This is the default value, so a new descriptor starts as NotFinished, just as Status
      /// starts as Ready.
      /// </summary>
      NotFinished,
      Success,
      Failure,
      Canceled
    }

    #endregion

    private Dictionary<string, string> _remoteInstallPathConfig;

    public string Address { get; set; }
    public string FailureInfo { get; set; }
    public Exception FailureInfoException { get; set; }
    public ICommandExecutor ProcessHandle { get; set; }
    public InstallationStatus Status { get; set; }
    public InstallationResult Result { get; set; }
    public DateTime FeatureInstallationStartTime { get; set; }

    public Dictionary<string, string> RemoteInstallPathsConfiguration
    {
      get
      {
        // Created on first access, so this property never returns null.
        if (_remoteInstallPathConfig == null)
        {
          _remoteInstallPathConfig = new Dictionary<string, string>();
        }
        return _remoteInstallPathConfig;
      }
    }

    /// <summary>
    /// The UNC path of the local file share that SNMPAutoEnabler creates for the temporary copy of the installation files
    /// </summary>
    public string InstallSharePath { get; set; }

    /// <summary>
    /// This flag indicates if remote registry service needs to be stopped after enabling/disabling of the SNMP Service
    /// </summary>
    public bool StopRemoteRegistry { get; set; }


  }
}
