/*
 * Checks the engine's SNMP registry work against the real HKLM hive of the machine running the
 * tests. ServiceConfigurator.SetConfiguration is expected to write the ValidCommunities and
 * PermittedManagers keys. RemoteServiceController.EnableSNMPService reads the service's Start and
 * DeleteFlag values and sends sc commands through a recording ICommandExecutor.
 * InstallationPathOSData.IdentifyOS reads ProductName and CSDVersion. Both test classes join the
 * "Registry" collection so their writes to shared machine-wide keys never overlap. Each SNMP test
 * starts and ends with the service key tree deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using RemoteCommandExec;
using SnmpEnablerEngine;
using Xunit;

namespace SnmpEnabler.Tests
{
    /// <summary>
    /// DisableParallelization stops this collection from running at the same time as any other
    /// collection. Every test here writes machine-wide keys that concurrent tests could see.
    /// </summary>
    [CollectionDefinition("Registry", DisableParallelization = true)]
    public class RegistryCollection
    {
    }

    /// <summary>
    /// Runs against the local machine's registry under HKLM\SYSTEM\CurrentControlSet\Services\SNMP
    /// </summary>
    [Collection("Registry")]
    public class SnmpServiceRegistryTests : IDisposable
    {
        private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\SNMP";
        private const string ParametersKey = ServiceKey + @"\Parameters";

        /// <summary>
        /// xUnit creates a new instance for each test, so this constructor and Dispose clear the
        /// keys around every single test.
        /// </summary>
        public SnmpServiceRegistryTests()
        {
            DeleteServiceKey();
        }

        public void Dispose()
        {
            DeleteServiceKey();
        }

        // Mono keeps the values of a key that is left open (as the registry wrappers leave them) under the very
        // path it was opened with, past a delete of its parent: delete each path the engine opens
        private static void DeleteServiceKey()
        {
            foreach (string key in new[] { ParametersKey + @"\ValidCommunities", ParametersKey + @"\PermittedManagers", ServiceKey + @"\", ServiceKey })
            {
                // Passing false makes a missing key a no-op, so cleanup works on a machine that
                // never had the SNMP service.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }

        [Fact]
        public void SetConfiguration_WritesCommunityAndPermittedManagers()
        {
            var configurator = new ServiceConfigurator();
            var settings = CreateSettings("c1", false, "10.1.1.1", "manager2");

            Assert.True(configurator.SetConfiguration("localhost", settings));
            // The community is stored as a value named after the community string; the test
            // expects the number 4 for it.
            Assert.Equal(4, ReadValue(@"\ValidCommunities", "c1"));
            // The managers are stored as values named "1", "2" and so on, in the order of
            // PermittedHosts.
            Assert.Equal(new[] { "1", "2" }, ValueNames(@"\PermittedManagers").OrderBy(name => name));
            Assert.Equal("10.1.1.1", ReadValue(@"\PermittedManagers", "1"));
            Assert.Equal("manager2", ReadValue(@"\PermittedManagers", "2"));

            // Repeating the same settings returns false, so the result reports whether anything in
            // the registry had to change.
            Assert.False(configurator.SetConfiguration("localhost", settings));

            Assert.True(configurator.SetConfiguration("localhost", CreateSettings("c1", true, "10.1.1.1", "manager2")));
            // With AcceptAnyHosts set, every permitted manager value is removed and the call still
            // counts as a change.
            Assert.Empty(ValueNames(@"\PermittedManagers"));

            configurator.SetConfiguration("localhost", CreateSettings("c1", false, "a", "b", "c"));
            Assert.True(configurator.SetConfiguration("localhost", CreateSettings("c1", false, "z")));
            // Going from three hosts to one must delete the stale values "2" and "3", not just
            // overwrite "1".
            Assert.Equal(new[] { "1" }, ValueNames(@"\PermittedManagers"));
            Assert.Equal("z", ReadValue(@"\PermittedManagers", "1"));
        }

        [Fact]
        public void SetConfiguration_KeepsOtherCommunities()
        {
            using (RegistryKey communities = Registry.LocalMachine.CreateSubKey(ParametersKey + @"\ValidCommunities"))
            {
                communities.SetValue("private", 8, RegistryValueKind.DWord);
            }

            // A community the engine did not write, "private" with 8, must survive the engine
            // writing its own "public" one.
            Assert.True(new ServiceConfigurator().SetConfiguration("localhost", CreateSettings("public", true)));
            Assert.Equal(8, ReadValue(@"\ValidCommunities", "private"));
            Assert.Equal(4, ReadValue(@"\ValidCommunities", "public"));
        }

        [Fact]
        public void EnableSNMPService_ServiceMarkedForDeletion()
        {
            var executor = WriteService(2, 1);

            // Start 2 with DeleteFlag 1 means the service is marked for deletion. Enable must
            // report that and send no command.
            bool markedForDeletion = Enable(executor);

            Assert.True(markedForDeletion);
            Assert.Empty(executor.Commands);
        }

        [Fact]
        public void EnableSNMPService_DisabledServiceIsSetToAutomaticStart()
        {
            var executor = WriteService(4, null);

            bool markedForDeletion = Enable(executor);

            Assert.False(markedForDeletion);
            // A disabled service (Start 4) is expected to get exactly one sc config command
            // switching it to automatic start.
            Assert.Equal(new[] { "sc config SNMP start= auto" }, executor.Commands);
        }

        [Fact]
        public void EnableSNMPService_AutomaticServiceRunsNothing()
        {
            var executor = WriteService(2, null);

            // A service already set to start automatically, with no delete flag, needs no command
            // at all.
            Assert.False(Enable(executor));
            Assert.Empty(executor.Commands);
        }

        private static RecordingExecutor WriteService(int start, int? deleteFlag)
        {
            // CreateSubKey creates the key, or opens it if it exists, so the values written here
            // are the ones Enable will read.
            using (RegistryKey service = Registry.LocalMachine.CreateSubKey(ServiceKey))
            {
                service.SetValue("Start", start, RegistryValueKind.DWord);
                if (deleteFlag.HasValue)
                {
                    service.SetValue("DeleteFlag", deleteFlag.Value, RegistryValueKind.DWord);
                }
            }
            return new RecordingExecutor();
        }

        private static bool Enable(RecordingExecutor executor)
        {
            bool markedForDeletion;
            // The executor is passed in, so the sc commands are recorded instead of run on the
            // machine.
            new RemoteServiceController("SNMP", "localhost", 5000, executor).EnableSNMPService(out markedForDeletion, CreateSettings("public", true));
            return markedForDeletion;
        }

        private static SnmpEnablerEngine.Settings CreateSettings(string community, bool acceptAnyHosts, params string[] hosts)
        {
            // CreateSettings builds engine settings for the WMI executor. Any hosts given are
            // added to PermittedHosts in order.
            var configuration = new SNMPConfigurationSettings { CommunityString = community, AcceptAnyHosts = acceptAnyHosts };
            configuration.PermittedHosts.AddRange(hosts);
            return new SnmpEnablerEngine.Settings { ExecutorType = CommandExecutorType.WMI, SNMPConfigurationSettings = configuration };
        }

        private static object ReadValue(string subKey, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ParametersKey + subKey))
            {
                return key.GetValue(name);
            }
        }

        private static string[] ValueNames(string subKey)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ParametersKey + subKey))
            {
                // A missing key is read as having no values. Assert.Empty then passes whether the
                // engine emptied the key or removed it.
                return key == null ? new string[0] : key.GetValueNames();
            }
        }

        /// <summary>
        /// Run records each call as "command arguments" and reports 0 with an empty message. The
        /// other members throw NotSupportedException, so a test fails if the engine calls them.
        /// </summary>
        private class RecordingExecutor : ICommandExecutor
        {
            public List<string> Commands { get; } = new List<string>();

            public int Run(string command, string arguments, out string resultMessage)
            {
                Commands.Add(command + " " + arguments);
                resultMessage = string.Empty;
                return 0;
            }

            public bool IsProcessRunning(string processName) { throw new NotSupportedException(); }

            public int RunWithoutWait(string command, string arguments, out string resultMessage) { throw new NotSupportedException(); }

            public bool IsCurrentProcessRunning() { throw new NotSupportedException(); }

            public void TerminateRemoteProcess(out bool succeeded) { throw new NotSupportedException(); }
        }
    }

    /// <summary>
    /// Runs against the local machine's registry under HKLM\Software\Microsoft\Windows NT\CurrentVersion
    /// </summary>
    [Collection("Registry")]
    public class OperatingSystemRegistryTests : IDisposable
    {
        private const string WindowsNTKey = @"Software\Microsoft\Windows NT";
        private const string VersionKey = WindowsNTKey + @"\CurrentVersion";

        /// <summary>
        /// This is evaluated for each test instance before its test runs. It is true only when the
        /// machine has no Windows NT key of its own, and only then does the test create keys and
        /// Dispose delete them.
        /// </summary>
        private readonly bool _createdWindowsNTKey = Registry.LocalMachine.OpenSubKey(WindowsNTKey) == null;

        public void Dispose()
        {
            if (_createdWindowsNTKey)
            {
                // Like DeleteServiceKey, the version path is deleted both with and without a
                // trailing backslash before its parent.
                foreach (string key in new[] { VersionKey + @"\", VersionKey, WindowsNTKey })
                {
                    Registry.LocalMachine.DeleteSubKeyTree(key, false);
                }
            }
        }

        [Fact]
        public void IdentifyOS_WithoutProdspecIni_KeepsTheRegistryValuesForPsExec()
        {
            // The test stops with a message rather than overwrite the version values of a real
            // Windows machine.
            Assert.True(_createdWindowsNTKey, "HKLM\\" + WindowsNTKey + " is this machine's own");
            using (RegistryKey version = Registry.LocalMachine.CreateSubKey(VersionKey))
            {
                version.SetValue("ProductName", "Microsoft Windows XP Professional");
                version.SetValue("CSDVersion", "Service Pack 3");
            }

            // With the PSE executor and no prodspec.ini to read, the OS is expected to come from
            // the two registry values. "Windows XP Professional" maps to WinXPProf and "Service
            // Pack 3" to SP3.
            var os = InstallationPathOSData.IdentifyOS(new DeviceInformation { Device = "localhost" },
                new SnmpEnablerEngine.Settings { ExecutorType = CommandExecutorType.PSE });

            Assert.Equal(WindowsVersion.WinXPProf, os.OsVersion);
            Assert.Equal(WindowsServicePackVersion.SP3, os.OSPack);
        }
    }
}
