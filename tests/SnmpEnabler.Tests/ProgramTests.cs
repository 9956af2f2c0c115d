/*
 * Checks helpers on the program side. SerializationHelper is expected to turn collections into
 * text and back without loss. Logging writes to the file named in App.config and drops entries
 * below a static trace level. Settings records when a tab was viewed, with the title compared
 * regardless of case. ResultsFilteringHelper is checked for which ProcessLogStatus values each
 * filter button keeps. The trace level and the tab dates are static state that outlives each test.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SnmpEnabler.ActiveDirectory;
using SnmpEnabler.Controls.Helpers;
using SnmpEnablerEngine;
using Xunit;

namespace SnmpEnabler.Tests
{
    public class SerializationHelperTests
    {
        [Fact]
        public void AcceptedHostsAndInstallationPathsComeBack()
        {
            var hosts = new ObservableCollection<string> { "10.0.0.1", "manager" };
            var paths = new ObservableCollection<InstallationPathOSData>
            {
                new InstallationPathOSData(WindowsVersion.WinXPProf, WindowsServicePackVersion.SP2, @"\\server\xp"),
                new InstallationPathOSData(WindowsVersion.Win2003Standardx64, WindowsServicePackVersion.None, @"D:\w2k3")
            };

            // Each collection goes through its serialized form and back.
            var hostsBack = SerializationHelper.DeserializeObject<ObservableCollection<string>>(SerializationHelper.SerializeObject(hosts));
            var pathsBack = SerializationHelper.DeserializeObject<ObservableCollection<InstallationPathOSData>>(SerializationHelper.SerializeObject(paths));

            Assert.Equal(hosts, hostsBack);
            // The three fields are compared as tuples, so the check does not depend on how
            // InstallationPathOSData defines equality.
            Assert.Equal(paths.Select(p => Tuple.Create(p.OsVersion, p.OSPack, p.InstallPath)),
                pathsBack.Select(p => Tuple.Create(p.OsVersion, p.OSPack, p.InstallPath)));
        }
    }

    public class LoggingTests
    {
        [Fact]
        public void FlushWritesEntriesAtOrAboveTheLevelSet()
        {
            // the test's App.config names the file, as MainWindow.SetLoggingPath does for the program
            string file = ConfigurationManager.AppSettings["LogFilePath"];
            // Any earlier log folder is removed first, so the count of two lines below sees only
            // this test's entries.
            string folder = Path.GetDirectoryName(file);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            // The trace level is static. At Warning, the Info and Debug calls below must leave no
            // line.
            Logging.SetTraceLevel(TraceLevel.Warning);
            try
            {
                var log = new Logging();
                log.Info("ctx", "info entry");
                log.Debug("ctx", "debug entry {0}", 1);
                log.Warning("ctx", "warning entry {0}", 2);
                // This message has braces and no arguments. The expected line keeps it literally,
                // so it must not go through format substitution, which would throw on {braces}.
                log.Error("ctx", "error with {braces} and no args");
                // The file is read only after Flush, when the entries are expected to be on disk.
                log.Flush();

                string[] lines = File.ReadAllLines(file);
                Assert.Equal(2, lines.Length);
                Assert.Contains("Warning [ctx] warning entry 2", lines[0]);
                Assert.Contains("Error [ctx] error with {braces} and no args", lines[1]);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void TabViewedUnderLowercasedTitleAnswersForTitleAsShown()
        {
            DateTime before = DateTime.Now;
            // The tab is marked under a lowercase title and looked up under its shown casing; the
            // lookup must match both.
            Settings.MarkTabAsViewed("what's new");
            DateTime viewed = Settings.DateTabLastViewed("What's New");

            Assert.InRange(viewed, before, DateTime.Now);
            // A title that was never marked gives DateTime.MinValue rather than throwing.
            Assert.Equal(DateTime.MinValue, Settings.DateTabLastViewed("Never viewed"));
        }
    }

    public class ResultsFilteringHelperTests
    {
        /// <summary>
        /// There is one entry per ProcessLogStatus value, in enum order, each with its status name
        /// as the message, so filtered results can be compared as names.
        /// </summary>
        private static readonly ProcessLogEntry[] Entries = Enum.GetValues(typeof(ProcessLogStatus)).Cast<ProcessLogStatus>()
            .Select(status => new ProcessLogEntry("10.0.0.1", status, status.ToString()))
            .ToArray();

        [Theory]
        [InlineData(FilterType.All, "None,OK,Failed,Canceled,NotResponding,LoginFailed,ConfiguringFailed,StartingFailed,ProcessFinished,Note")]
        [InlineData(FilterType.FailedOnly, "Failed,NotResponding,LoginFailed,ConfiguringFailed,StartingFailed")]
        [InlineData(FilterType.NotResponding, "NotResponding")]
        [InlineData(FilterType.LoginFailed, "LoginFailed")]
        [InlineData(FilterType.StarttingFailed, "StartingFailed")]
        [InlineData(FilterType.ConfiguringFailed, "ConfiguringFailed")]
        public void FilterResults_GivesTheEntriesOfEachButton(FilterType filterType, string expected)
        {
            var filtered = ResultsFilteringHelper.FilterResults(Entries, filterType).Select(entry => entry.Message);

            Assert.Equal(expected.Split(','), filtered);
        }

        [Fact]
        public void FilterResultsByCombinedFilter_GivesEntriesOfEitherStatus()
        {
            // The two statuses are combined with | into one flags value. The result keeps enum
            // order, NotResponding before LoginFailed, whatever order the flags were written in.
            var filtered = ResultsFilteringHelper.FilterResultsByCombinedFilter(Entries, ProcessLogStatus.LoginFailed | ProcessLogStatus.NotResponding)
                .Select(entry => entry.Message);

            Assert.Equal(new[] { "NotResponding", "LoginFailed" }, filtered);
        }
    }
}
