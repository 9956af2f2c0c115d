using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SnmpEnabler.Properties;

namespace SnmpEnabler
{
    /// <summary>
    /// The program's settings, kept in the user settings of AppSettings
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// Set once the stored settings are reloaded, so later calls do not use Reload to throw
        /// away values changed in memory but not yet saved.
        /// </summary>
        private static bool _loaded;

        public static bool RestoreWindowLoc
        {
            get { return AppSettings.Default.RestoreWindowLoc; }
            set { AppSettings.Default.RestoreWindowLoc = value; }
        }

        public static int WindowX
        {
            get { return AppSettings.Default.WindowX; }
            set { AppSettings.Default.WindowX = value; }
        }

        public static int WindowY
        {
            get { return AppSettings.Default.WindowY; }
            set { AppSettings.Default.WindowY = value; }
        }

        public static int LoggingLevel
        {
            get { return AppSettings.Default.LoggingLevel; }
            set { AppSettings.Default.LoggingLevel = value; }
        }

        public static string LastUsedDevices
        {
            get { return AppSettings.Default.LastUsedDevices; }
            set { AppSettings.Default.LastUsedDevices = value; }
        }

        public static bool AllowSNMPFromAnyHost
        {
            get { return AppSettings.Default.AllowSNMPFromAnyHost; }
            set { AppSettings.Default.AllowSNMPFromAnyHost = value; }
        }

        public static string AllowedHosts
        {
            get { return AppSettings.Default.AllowedHosts; }
            set { AppSettings.Default.AllowedHosts = value; }
        }

        public static bool SoftwareGraphicsOverride
        {
            get { return AppSettings.Default.SoftwareGraphicsOverride; }
            set { AppSettings.Default.SoftwareGraphicsOverride = value; }
        }

        public static bool ShowWizard
        {
            get { return AppSettings.Default.ShowWizard; }
            set { AppSettings.Default.ShowWizard = value; }
        }

        public static bool UsePsExec
        {
            get { return AppSettings.Default.UsePsExec; }
            set { AppSettings.Default.UsePsExec = value; }
        }

        public static string PsExecPath
        {
            get { return AppSettings.Default.PsExecPath; }
            set { AppSettings.Default.PsExecPath = value; }
        }

        public static int ConnectionTimeOut
        {
            get { return AppSettings.Default.ConnectionTimeOut; }
            set { AppSettings.Default.ConnectionTimeOut = value; }
        }

        public static string OsInstallationPathes
        {
            get { return AppSettings.Default.OsInstallationPathes; }
            set { AppSettings.Default.OsInstallationPathes = value; }
        }

        public static bool ShowDebugWindowOnError
        {
            get { return AppSettings.Default.ShowDebugWindowOnError; }
            set { AppSettings.Default.ShowDebugWindowOnError = value; }
        }

        public static bool PsExecEulaAccepted
        {
            get { return AppSettings.Default.PsExecEulaAccepted; }
            set { AppSettings.Default.PsExecEulaAccepted = value; }
        }

        /// <summary>
        /// Writes every user setting at once. This includes TabDates, which MarkTabAsViewed only
        /// changes in memory.
        /// </summary>
        public static void SaveSettings()
        {
            AppSettings.Default.Save();
        }

        /// <summary>
        /// Loads the stored user settings on the first call only, so later calls keep what is in memory
        /// </summary>
        public static void CheckLoadSettings()
        {
            if (!_loaded)
            {
                AppSettings.Default.Reload();
                _loaded = true;
            }
        }

        /// <summary>
        /// When the tab was last viewed; DateTime.MinValue for a tab never viewed
        /// </summary>
        public static DateTime DateTabLastViewed(string tab)
        {
            DateTime viewed;
            // The map ignores case, so a title that differs only in case finds the same date.
            return GetTabDates().TryGetValue(tab, out viewed) ? viewed : DateTime.MinValue;
        }

        public static void MarkTabAsViewed(string tab)
        {
            Dictionary<string, DateTime> tabDates = GetTabDates();
            // Local time: the "o" format writes it with its offset, and RoundtripKind parsing
            // gives back the same instant.
            tabDates[tab] = DateTime.Now;
            // The whole setting is rewritten each time, with one line per tab joined by newlines.
            AppSettings.Default.TabDates = string.Join("\n",
                tabDates.Select(entry => entry.Value.ToString("o", CultureInfo.InvariantCulture) + " " + entry.Key).ToArray());
        }

        // TabDates holds a line for each tab: the round-trip time, a space and the tab's title
        private static Dictionary<string, DateTime> GetTabDates()
        {
            var tabDates = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            // A null or empty setting gives an empty map. RemoveEmptyEntries drops blank lines,
            // such as one after a trailing newline.
            foreach (string line in (AppSettings.Default.TabDates ?? string.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first space splits the line, so a title may contain spaces: a line
                // "<time> My Tab" gives the key "My Tab".
                int separator = line.IndexOf(' ');
                // A later line with the same title, ignoring case, overwrites the earlier one.
                tabDates[line.Substring(separator + 1)] = DateTime.Parse(line.Substring(0, separator), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            return tabDates;
        }
    }
}
