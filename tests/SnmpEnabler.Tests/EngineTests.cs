using System.IO;
using System.Linq;
using SnmpEnablerEngine;
using Xunit;

namespace SnmpEnabler.Tests
{
    public class IPParserTests
    {
        private const string Input =
            "printer1, 10.0.0.1; 10.0.0.2-10.0.0.4\r\n" +
            "10.0.1.1-3; 10.0.2.0/30, 10.0.3.0 255.255.255.252\r\n" +
            "10.0.4.1?, foo_bar # 10.9.9.9 is commented out";

        private static readonly string[] Expected = new[] { "printer1", "10.0.0.1" }
            .Concat(Enumerable.Range(10, 10).Select(i => "10.0.4." + i))
            .Concat(new[] { "10.0.0.2", "10.0.0.3", "10.0.0.4", "10.0.1.1", "10.0.1.2", "10.0.1.3" })
            .Concat(new[] { "10.0.2.0", "10.0.2.1", "10.0.2.2", "10.0.2.3", "10.0.3.0", "10.0.3.1", "10.0.3.2", "10.0.3.3" })
            .ToArray();

        [Fact]
        public void GetIPs_ExpandsEveryInputForm_FromTextAndFromFile()
        {
            Assert.Equal(Expected, IPParser.GetIPs(Input, false));
            Assert.Equal(new[] { "foo_bar" }, IPParser.NotParsedIPs);

            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, Input);
                Assert.Equal(Expected, IPParser.GetIPs(file, true));
                Assert.Equal(new[] { "foo_bar" }, IPParser.NotParsedIPs);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void GetIPs_RefusesWildcardOverThreeOctets()
        {
            Assert.Empty(IPParser.GetIPs("*.*.*.1", false));
        }

        [Fact]
        public void GetIPs_ShortIPv6DashRangeFillsLastWord()
        {
            string[] ips = IPParser.GetIPs("fe80::1-1a", false);

            Assert.Equal(26, ips.Length);
            Assert.Equal("fe80::1", ips.First());
            Assert.Equal("fe80::1a", ips.Last());
        }

        [Fact]
        public void GetIPs_CidrPrefixNotMultipleOfEight()
        {
            string[] ips = IPParser.GetIPs("192.168.1.77/26", false);

            Assert.Equal(64, ips.Length);
            Assert.Equal("192.168.1.64", ips.First());
            Assert.Equal("192.168.1.127", ips.Last());
        }
    }

    public class ProcessLogEntryTests
    {
        [Fact]
        public void ExportAndDisplayLines()
        {
            var entry = new ProcessLogEntry("10.0.0.1", ProcessLogStatus.StartingFailed, "SNMP service start failed", "Access is denied", System.Diagnostics.TraceLevel.Error);
            var note = new ProcessLogEntry(ProcessLogStatus.Note, "Canceling...");

            Assert.Equal("10.0.0.1 #SNMP service start failed[Access is denied]", entry.ToExportString());
            Assert.Equal("10.0.0.1 -- SNMP service start failed", entry.ToString());
            Assert.Equal("Canceling...", note.ToString());
        }
    }
}
