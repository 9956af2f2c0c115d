/*
 * Holds a Windows edition and service pack pair and detects that pair on a target host. IdentifyOS
 * reads ProductName and CSDVersion from the CurrentVersion key, through RegistryHelper for local
 * or IPv6 hosts and through a remote registry connection otherwise. It also looks for prodspec.ini
 * on the host's C$ or admin$ share. If either value is empty or no ini lines were read,
 * GetOSAlternate may overwrite both values from WMI Win32_OperatingSystem. GetOS then matches
 * keywords in the product text to a WindowsVersion, and GetSP maps the service pack text; the
 * static name helpers turn these enums back into display strings.
 */
using System.Management;
using System.Xml.Serialization;
using System;
using System.IO;
using System.Net.Sockets;
using System.Linq;
using Microsoft.Win32;
using SnmpEnablerEngine.Helpers;
using RemoteCommandExec;
using System.Globalization;

namespace SnmpEnablerEngine
{
  /// <summary>
  /// Serializable, with a public parameterless constructor and read-write properties, so
  /// serializers can rebuild instances.
  /// </summary>
  [Serializable]
  public class InstallationPathOSData
  {
    #region Consructors

    public InstallationPathOSData()
    {
    }
    public InstallationPathOSData(WindowsVersion osVersion, WindowsServicePackVersion oSPack, string installPath)
    {
      this._osVersion = osVersion;
      this._oSPack = oSPack;
      this._installPath = installPath;
    }

    #endregion

    #region Properties

    private WindowsVersion _osVersion;
    public WindowsVersion OsVersion
    {
      get { return _osVersion; }
      set { _osVersion = value; }
    }

    private WindowsServicePackVersion _oSPack;
    public WindowsServicePackVersion OSPack
    {
      get { return _oSPack; }
      set { _oSPack = value; }
    }

    /// <summary>
    /// Defaults to empty rather than null. IdentifyOS never sets it, so detected instances keep
    /// this default.
    /// </summary>
    private string _installPath = string.Empty;
    public string InstallPath
    {
      get { return _installPath; }
      set { _installPath = value; }
    }


    /// <summary>
    /// Returns the same text as ToString, exposed as a property.
    /// </summary>
    public string FriendlyName
    {
      get
      {
        return ToString();
      }
    }


    #endregion

    #region Methods

    public override string ToString()
    {
      // Example: Win2003Standard with SP2 gives "Windows 2003 Standard Edition SP2", while with
      // None the pack part is left off.
      if (this._oSPack != WindowsServicePackVersion.None)
      {
        return GetOSFriendlyName(this._osVersion) + " " + GetOSServicePackFriendlyName(this._oSPack);
      }
      else
        return GetOSFriendlyName(this._osVersion);
    }

    /// <summary>
    /// Any version without a case here, including Undefined, maps to the text Undefined.
    /// </summary>
    public static string GetOSFriendlyName(WindowsVersion osVersion)
    {
      string retVal = string.Empty;
      switch (osVersion)
      {
        case WindowsVersion.Win2003Datacenter:
          retVal = "Windows 2003 Datacenter Edition";
          break;
        case WindowsVersion.Win2003Datacenterx64:
          retVal = "Windows 2003x64 Datacenter Edition";
          break;
        case WindowsVersion.Win2003Enterprise:
          retVal = "Windows 2003 Enterpise Edition";
          break;
        case WindowsVersion.Win2003Enterprisex64:
          retVal = "Windows 2003x64 Enterpise Edition";
          break;
        case WindowsVersion.Win2003Standard:
          retVal = "Windows 2003 Standard Edition";
          break;
        case WindowsVersion.Win2003Standardx64:
          retVal = "Windows 2003x64 Standard Edition";
          break;
        case WindowsVersion.Win2003WebEdition:
          retVal = "Windows 2003 Web Edition";
          break;
        case WindowsVersion.Win2003R2Standard:
          retVal = "Windows 2003 R2 Standard Edition";
          break;
        case WindowsVersion.Win2003R2Standardx64:
          retVal = "Windows 2003x64 R2 Standard Edition";
          break;
        case WindowsVersion.Win2003R2Enterprise:
          retVal = "Windows 2003 R2 Enterpise Edition";
          break;
        case WindowsVersion.Win2003R2Enterprisex64:
          retVal = "Windows 2003x64 R2 Enterpise Edition";
          break;
        case WindowsVersion.Win2003R2Datacenter:
          retVal = "Windows 2003 R2 Datacenter Edition";
          break;
        case WindowsVersion.Win2003R2Datacenterx64:
          retVal = "Windows 2003x64 R2 Datacenter Edition";
          break;
        case WindowsVersion.WinXPHome:
          retVal = "Windows XP Home Edition";
          break;
        case WindowsVersion.WinXPProf:
          retVal = "Windows XP Professional Edition";
          break;
        case WindowsVersion.WinXPProfx64:
          retVal = "Windows XPx64 Professional Edition";
          break;
        default:
          retVal = "Undefined";
          break;
      }
      return retVal;
    }
    public static string GetOSServicePackFriendlyName(WindowsServicePackVersion oSPack)
    {
      string retVal = string.Empty;
      switch (oSPack)
      {
        case WindowsServicePackVersion.SP1:
          retVal = "SP1";
          break;
        case WindowsServicePackVersion.SP2:
          retVal = "SP2";
          break;
        case WindowsServicePackVersion.SP3:
          retVal = "SP3";
          break;
        case WindowsServicePackVersion.None:
          retVal = "None";
          break;
        default:
          retVal = "Undefined";
          break;
      }
      return retVal;
    }
    /// <summary>
    /// Returns the packs valid for a version, combined with bitwise OR, rather than a single pack.
    /// Example: WinXPProf gives None | SP1 | SP2 | SP3, and a version not listed gives None alone.
    /// </summary>
    public static WindowsServicePackVersion GetServicePackFromOS(WindowsVersion osVersion)
    {
      WindowsServicePackVersion retVal;
      switch (osVersion)
      {
        case WindowsVersion.WinXPProfx64:
        case WindowsVersion.Win2003WebEdition:
        case WindowsVersion.Win2003Standard:
        case WindowsVersion.Win2003Standardx64:
        case WindowsVersion.Win2003Enterprise:
        case WindowsVersion.Win2003Datacenter:
        case WindowsVersion.Win2003Enterprisex64:
        case WindowsVersion.Win2003Datacenterx64:
        case WindowsVersion.Win2003R2Enterprise:
        case WindowsVersion.Win2003R2Standard:
        case WindowsVersion.Win2003R2Datacenter:
        case WindowsVersion.Win2003R2Enterprisex64:
        case WindowsVersion.Win2003R2Standardx64:
        case WindowsVersion.Win2003R2Datacenterx64:
          retVal = WindowsServicePackVersion.None | WindowsServicePackVersion.SP1 | WindowsServicePackVersion.SP2;
          break;
        case WindowsVersion.WinXPHome:
        case WindowsVersion.WinXPProf:
          retVal = WindowsServicePackVersion.None | WindowsServicePackVersion.SP1 | WindowsServicePackVersion.SP2 | WindowsServicePackVersion.SP3;
          break;
        default:
          retVal = WindowsServicePackVersion.None;
          break;
      }
      return retVal;
    }


    /// <summary>
    /// Equality compares only OsVersion and OSPack; InstallPath is not part of it.
    /// </summary>
    public override bool Equals(object obj)
    {
      InstallationPathOSData osData = obj as InstallationPathOSData;
      if (osData == null)
        return false;
      return osData.OsVersion == OsVersion && osData.OSPack == OSPack;
    }
    public static InstallationPathOSData IdentifyOS(DeviceInformation di, Settings settings)
    {
      try
      {
        # region reading registry
        // These two lookups choose the registry route, matching RegistryHelper's rule that it
        // accepts only local or IPv6 hosts.
        var isLocalIp = IPParser.IsLocalIpAddress(di.Device);
        var ip = IPParser.GetIpAddressFromHost(di.Device);
        var csdValue = "";
        var productNameValue = "";
      
        if (isLocalIp || (ip != null && ip.AddressFamily == AddressFamily.InterNetworkV6))
        {
          var helper = new RegistryHelper(di.Login, di.Password, di.Domain, di.Device, settings);
          // The key ends in a backslash, which the PsExec backend trims before building REG
          // commands.
          csdValue = helper.GetValue(RegistryHive.LocalMachine, @"Software\Microsoft\Windows NT\CurrentVersion\", "CSDVersion",
                                     RegistryValueKind.String);
          productNameValue = helper.GetValue(RegistryHive.LocalMachine, @"Software\Microsoft\Windows NT\CurrentVersion\", "ProductName",
                                     RegistryValueKind.String);
          
        }
        else
        {

          // Non-local hosts that are not IPv6, including unresolved ones, use
          // RegistryKey.OpenRemoteBaseKey. If the subkey cannot be opened, OpenSubKey returns
          // null, the reads below throw, and the outer catch wraps the error.
          using (var remoteRegKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, di.Device))
          {
            using (var localSubKey = remoteRegKey.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\"))
            {
              // Convert.ToString turns a missing (null) value into an empty string, which triggers
              // the fallback below.
              csdValue = Convert.ToString(localSubKey.GetValue("CSDVersion"), CultureInfo.InvariantCulture);
              productNameValue = Convert.ToString(localSubKey.GetValue("ProductName"), CultureInfo.InvariantCulture);
            }
          }
        }
        #endregion

        string[] lines = null;
        // The C$ share is tried first and admin$ second. When the file exists on neither, lines
        // stays null.
        if (File.Exists(string.Format(@"\\{0}\C$\Windows\system32\prodspec.ini", di.Device)))
        {
          lines = File.ReadAllLines(string.Format(@"\\{0}\C$\Windows\system32\prodspec.ini", di.Device));
        }
        else
        {
          if (File.Exists(string.Format(@"\\{0}\admin$\system32\prodspec.ini", di.Device)))
          {
            lines = File.ReadAllLines(string.Format(@"\\{0}\admin$\system32\prodspec.ini", di.Device));
          }
        }
        // An empty value, or an absent or empty ini file, runs the fallback, so a host without
        // prodspec.ini always reaches it.
        if (string.IsNullOrEmpty(csdValue) || string.IsNullOrEmpty(productNameValue) || (lines == null || lines.Length <= 0))
        {
          GetOSAlternate(di, settings.ExecutorPath, settings.ExecutorType, ref productNameValue,
                         ref csdValue);
        }

        var os = GetOS(productNameValue, lines);
        var sp = GetSP(csdValue);
        return new InstallationPathOSData { OsVersion = os, OSPack = sp };
      }
      catch(Exception ex)
      {
        // Every failure, whether from registry, file share or WMI access, is wrapped with the same
        // message and the original as the inner exception.
        throw new Exception("Can't identify remote OS version", ex);
      }

      
    }

    /// <summary>
    /// Only exact, case-insensitive matches for Service Pack 1 to 3 are recognised. Empty, null or
    /// any other text gives None.
    /// </summary>
    private static WindowsServicePackVersion GetSP(string servicePack)
    {
      if (!string.IsNullOrEmpty(servicePack))
      {
        if (servicePack.Equals("Service Pack 1", StringComparison.InvariantCultureIgnoreCase))
          return WindowsServicePackVersion.SP1;

        if (servicePack.Equals("Service Pack 2", StringComparison.InvariantCultureIgnoreCase))
          return WindowsServicePackVersion.SP2;

        if (servicePack.Equals("Service Pack 3", StringComparison.InvariantCultureIgnoreCase))
          return WindowsServicePackVersion.SP3;
      }
      return WindowsServicePackVersion.None;
    }

    /// <summary>
    /// The first ini line containing PRODUCT= is appended to the registry product name, and the
    /// keyword tests run on the upper-cased result. If the file has lines but none contains
    /// PRODUCT=, First throws and IdentifyOS reports the failure.
    /// </summary>
    private static WindowsVersion GetOS(string version, string[] lines)
    {
      var os = version;
      if (lines != null && lines.Length > 0)
      {
        os += lines.First(st => st.ToUpperInvariant().Contains("PRODUCT="));
      }
      if (!string.IsNullOrEmpty(os))
      {
        var linesText = os.ToUpperInvariant();
        // Order matters here: for XP, 64 is tested before the edition names, so any XP text
        // containing 64 maps to WinXPProfx64.
        if (linesText.Contains("XP"))
        {
          if (linesText.Contains("64"))
          {
            return WindowsVersion.WinXPProfx64;
          }
          if (linesText.Contains("PROFESSIONAL"))
          {
            return WindowsVersion.WinXPProf;
          }
          if (linesText.Contains("HOME"))
          {
            return WindowsVersion.WinXPHome;
          }
        }
        else if (linesText.Contains("2003"))
        {
          // Within 2003, the 64 test comes first, and R2 editions are tested before plain ones.
          // Example: text containing 2003, R2 and STANDARD but not 64 gives Win2003R2Standard.
          if (linesText.Contains("64"))
          {
            if (linesText.Contains("R2"))
            {
              if (linesText.Contains("ENTERPRISE"))
              {
                return WindowsVersion.Win2003R2Enterprisex64;
              }
              if (linesText.Contains("STANDARD"))
              {
                return WindowsVersion.Win2003R2Standardx64;
              }
              if (linesText.Contains("DATACENTER"))
              {
                return WindowsVersion.Win2003R2Datacenterx64;
              }
            }
            if (linesText.Contains("ENTERPRISE"))
            {
              return WindowsVersion.Win2003Enterprisex64;
            }
            if (linesText.Contains("STANDARD"))
            {
              return WindowsVersion.Win2003Standardx64;
            }
            if (linesText.Contains("DATACENTER"))
            {
              return WindowsVersion.Win2003Datacenterx64;
            }
          }
          else
          {
            if (linesText.Contains("R2"))
            {
              if (linesText.Contains("ENTERPRISE"))
              {
                return WindowsVersion.Win2003R2Enterprise;
              }
              if (linesText.Contains("STANDARD"))
              {
                return WindowsVersion.Win2003R2Standard;
              }
              if (linesText.Contains("DATACENTER"))
              {
                return WindowsVersion.Win2003R2Datacenter;
              }
            }
            if (linesText.Contains("ENTERPRISE"))
            {
              return WindowsVersion.Win2003Enterprise;
            }
            if (linesText.Contains("STANDARD"))
            {
              return WindowsVersion.Win2003Standard;
            }
            if (linesText.Contains("DATACENTER"))
            {
              return WindowsVersion.Win2003Datacenter;
            }
            // WEB is checked only in the branch without 64, and only after the other editions.
            if (linesText.Contains("WEB"))
            {
              return WindowsVersion.Win2003WebEdition;
            }
          }
        }
      }
      // Empty text, or text containing neither XP nor 2003, or with no recognised edition, gives
      // Undefined.
      return WindowsVersion.Undefined;
    }
    /// <summary>
    /// Only the WMI executor type does anything here. For any other type, both ref values come back
    /// unchanged.
    /// </summary>
    private static void GetOSAlternate(DeviceInformation di, string psExecPath, CommandExecutorType commandExecutorType, ref string productNameValue, ref string csdValue)
    {
      if (commandExecutorType == CommandExecutorType.WMI)
      {
        ConnectionOptions co = new ConnectionOptions();
        co.Impersonation = System.Management.ImpersonationLevel.Impersonate;
        co.EnablePrivileges = true;

        ManagementScope ms = null;
        // Credentials are set only for remote hosts; the local namespace is opened with the
        // current identity.
        if (!IPParser.IsLocalIpAddress(di.Device))
        {
          co.Username = di.FullLogin;
          co.Password = di.Password;
          ms = new ManagementScope(string.Format("\\\\{0}\\ROOT\\CIMV2", di.Device), co);
        }
        else
        {
          ms = new ManagementScope(@"\\.\ROOT\CIMV2", co);
        }

        // Connect throws if the connection fails, and IdentifyOS wraps that error.
        ms.Connect();
        ObjectQuery oq = new ObjectQuery("select * from Win32_OperatingSystem");
        using ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms, oq);
        using ManagementObjectCollection mcol = searcher.Get();
        // Caption replaces the product name and CSDVersion replaces the service pack text. If
        // several instances are returned, the last one's values are kept.
        foreach(ManagementObject mo in mcol)
        {
          productNameValue = Convert.ToString(mo["Caption"], CultureInfo.InvariantCulture);
          csdValue = Convert.ToString(mo["CSDVersion"], CultureInfo.InvariantCulture);
          mo.Dispose();
        }
      }
    }
    #endregion
  }
}
