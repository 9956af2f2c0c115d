using System.IO;
using System.Linq;
using System.Net;
using SnmpEnablerEngine;
using ValteMex.Common.Net;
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

        [Theory]
        [InlineData("fe80::1-1a", 26, "fe80::1", "fe80::1a")] // a short IPv6 dash range fills its last word
        [InlineData("192.168.1.77/26", 64, "192.168.1.64", "192.168.1.127")] // a CIDR prefix that is not a multiple of 8
        [InlineData("10.0.0.1*", 110, "10.0.0.10", "10.0.0.109")] // a digit and a star take the suffixes 00 to 09 too
        [InlineData("fe80:0:0:?", 16, "fe80::", "fe80:0:0:f::")] // an IPv6 wildcard of fewer words ends in zero words
        public void GetIPs_RangeBounds(string input, int count, string first, string last)
        {
            string[] ips = IPParser.GetIPs(input, false);

            Assert.Equal(count, ips.Length);
            Assert.Equal(first, ips.First());
            Assert.Equal(last, ips.Last());
        }

        [Fact]
        public void IPAddressRange_CountsAnIPv6RangeAcrossTheLow64Bits()
        {
            var range = new IPAddressRange(IPAddress.Parse("fe80::ffff:ffff:ffff:fffe"), IPAddress.Parse("fe80:0:0:1::1"), false);

            Assert.Equal(4m, range.Count);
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
