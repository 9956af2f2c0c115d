/*
 * Checks how the engine turns address text into lists of hosts, and the helpers around that.
 * IPParser.GetIPs expands names, single addresses, dash ranges, CIDR blocks, address-and-mask
 * pairs and wildcards, either from text or from a file. The static IPParser.NotParsedIPs is read
 * right after each call to see which tokens were left over. IPAddressRange counts the addresses
 * between two bounds, and IPHelper parses CIDR strings and computes broadcast addresses.
 * ProcessLogEntry is checked for its export and display text.
 */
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
        /// <summary>
        /// The input mixes every separator at once: commas, semicolons, line breaks, a space
        /// between an address and its mask, and a '#' that hides the rest of its line.
        /// </summary>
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
            // NotParsedIPs is static, so it must be read before the next GetIPs call changes it.
            Assert.Equal(new[] { "foo_bar" }, IPParser.NotParsedIPs);

            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, Input);
                // With true as the second argument, the first argument is taken as a path and the
                // file's text is parsed.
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
            // Wildcards in three octets would stand for about 16.7 million addresses; the parser
            // is expected to give nothing rather than expand them.
            Assert.Empty(IPParser.GetIPs("*.*.*.1", false));
        }

        [Theory]
        [InlineData("fe80::1-1a", 26, "fe80::1", "fe80::1a")] // a short IPv6 dash range fills its last word
        [InlineData("192.168.1.77/26", 64, "192.168.1.64", "192.168.1.127")] // a CIDR prefix that is not a multiple of 8
        [InlineData("10.0.0.1*", 110, "10.0.0.10", "10.0.0.109")] // a digit and a star take the suffixes 00 to 09 too
        [InlineData("fe80:0:0:?", 16, "fe80::", "fe80:0:0:f::")] // an IPv6 wildcard of fewer words ends in zero words
        [InlineData("::1?", 16, "::10", "::1f")] // a double colon at the start of an IPv6 wildcard
        [InlineData("fe80:?::", 16, "fe80::", "fe80:f::")] // a double colon at the end of an IPv6 wildcard
        [InlineData("10.0.0.1?*", 100, "10.0.0.100", "10.0.0.199")] // every entry the first expansion leaves with a wildcard
        public void GetIPs_RangeBounds(string input, int count, string first, string last)
        {
            string[] ips = IPParser.GetIPs(input, false);

            Assert.Equal(count, ips.Length);
            Assert.Equal(first, ips.First());
            Assert.Equal(last, ips.Last());
        }

        [Theory]
        [InlineData("fe80::ffff:ffff:ffff:fffe", "fe80:0:0:1::1", 4)] // an IPv6 range across the low 64 bits
        [InlineData("0.0.0.0", "255.255.255.255", 4294967296)] // the whole IPv4 address space
        public void IPAddressRange_Count(string from, string to, decimal count)
        {
            var range = new IPAddressRange(IPAddress.Parse(from), IPAddress.Parse(to), false);

            Assert.Equal(count, range.Count);
        }

        [Fact]
        public void IPHelper_ParseCIDRMaskString_WithoutSlashLeavesTheOutputsNull()
        {
            IPAddress ip, mask;
            // An input with no slash does not throw; both outputs are expected to stay null.
            IPHelper.ParseCIDRMaskString("10.0.0.1", out ip, out mask);

            Assert.Null(ip);
            Assert.Null(mask);
        }

        [Fact]
        public void IPHelper_GetBroadcastAddress_LeavesTheCallersMaskAsItIs()
        {
            byte[] mask = { 255, 255, 255, 0 };
            // This call's result is thrown away. It is made only so the second call, with the same
            // array, shows the mask was not written over.
            IPHelper.GetBroadcastAddress(new byte[] { 10, 0, 0, 1 }, mask);

            Assert.Equal(IPAddress.Parse("10.0.0.255"), IPHelper.GetBroadcastAddress(new byte[] { 10, 0, 0, 1 }, mask));
        }
    }

    public class ProcessLogEntryTests
    {
        [Fact]
        public void ExportAndDisplayLines()
        {
            // The arguments are host, status, message, detail and trace level. The export line
            // joins them as host #message[detail], while the display line drops the detail.
            var entry = new ProcessLogEntry("10.0.0.1", ProcessLogStatus.StartingFailed, "SNMP service start failed", "Access is denied", System.Diagnostics.TraceLevel.Error);
            var note = new ProcessLogEntry(ProcessLogStatus.Note, "Canceling...");

            Assert.Equal("10.0.0.1 #SNMP service start failed[Access is denied]", entry.ToExportString());
            Assert.Equal("10.0.0.1 -- SNMP service start failed", entry.ToString());
            Assert.Equal("Canceling...", note.ToString());
        }
    }
}
