/*
 * Turns free-form address text, typed in or read from a file, into a flat list of distinct host
 * names and address strings. Each line is cut at "#", split on commas and semicolons, and every
 * trimmed entry is sorted into one of three lists: single addresses, host names, or ranges
 * (dashed, CIDR, space-separated pairs and wildcards). GetIPs drives the whole pass and then
 * flattens the three lists, expanding each range into its members. Entries that fit no form are
 * collected in the static NotParsedIPs list, which each parse clears at its start. The class also
 * offers DNS helpers that decide whether a host is the local machine and pick one address for a
 * host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using ValteMex.Common.Net;

namespace SnmpEnablerEngine
{
    public class IPParser
	{
        private const string COMMENTS_KEY = "#";
        private const string HOSTNAME_REGEX = @"^(([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\-]*[a-zA-Z0-9])\.)*([A-Za-z0-9]|[A-Za-z0-9][A-Za-z0-9\-]*[A-Za-z0-9])$";
        private const string IP_RANGE_REGEX = @"([0-9]{1,3}\.){3,3}[0-9]{1,3}";

        /// <summary>
        /// Static, so every caller in the process shares one list, and its contents describe only
        /// the most recent parse. It is created lazily by NotParsedIPs, and GetRangeIPs writes to
        /// the field directly, so the getter must have run at least once before then. Each public
        /// parse method does this through its Clear call.
        /// </summary>
        private static List<string> _notParsedIPs;
        public static List<string> NotParsedIPs
        {
            get
            {
                if (_notParsedIPs == null)
                {
                    _notParsedIPs = new List<string>();
                }
                return _notParsedIPs;
            }
        }

        public static string[] GetIPsAsArray(List<string> hosts, 
            List<System.Net.IPAddress> ips, 
            List<IPAddressRange> ranges)
        {
            List<string> result = new List<string>();

            if (hosts != null)
            {
                result.AddRange(hosts);
            }

            if (ips != null)
            {
                foreach (IPAddress ip in ips)
                {
                    result.Add(ip.ToString());
                }
            }

            if (ranges != null)
            {
                foreach (IPAddressRange ipr in ranges)
                {
                    // Each range is enumerated as plain objects, and each member's ToString
                    // becomes one entry.
                    foreach (object ip in ipr)
                    {
                        result.Add(ip.ToString());
                    }
                }
            }

            return result.Distinct().ToArray();
        }

        /// <summary>
        /// Entry point for callers. isFile selects whether ipInput is a path or the text itself. A
        /// missing file gives an empty array and adds nothing to NotParsedIPs. Exceptions from
        /// dashed-range parsing are not caught on the way up and reach the caller of this method.
        /// </summary>
        public static string[] GetIPs(string ipInput, bool isFile)
        {
            NotParsedIPs.Clear();

            List<IPAddress> ips;
            List<IPAddressRange> ranges;
            List<string> hosts;

            if (isFile)
            {
                GetIPsFromFile(ipInput, out hosts, out ips, out ranges);
            }
            else
            {
                GetIPsFromString(ipInput, out hosts, out ips, out ranges);
            }

            return GetIPsAsArray(hosts, ips, ranges);
        }

        /// <summary>
        /// Splits on CR and LF with empty entries dropped, so both Windows and Unix line endings
        /// work. Blank lines never reach GetIPsFromLine. The three out lists are always new, even
        /// when nothing parses.
        /// </summary>
        public static void GetIPsFromString(string inputIPs,
            out List<string> hosts,
            out List<IPAddress> ips, 
            out List<IPAddressRange> ranges)
        {
            NotParsedIPs.Clear();

            ips = new List<IPAddress>();
            ranges = new List<IPAddressRange>();
            hosts = new List<string>();

            char[] ipDelimiters = new char[] { '\r', '\n' };
            List<string> lines = inputIPs.Split(ipDelimiters, StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (string line in lines)
            {
                GetIPsFromLine(line, hosts, ips, ranges);
            }
        }

        /// <summary>
        /// Reads every line of the file when it exists. A missing file returns three empty lists
        /// without an error.
        /// </summary>
        public static void GetIPsFromFile(string filename,
            out List<string> hosts,
            out List<IPAddress> ips, 
            out List<IPAddressRange> ranges)
        {
            NotParsedIPs.Clear();

            ips = new List<IPAddress>();
            ranges = new List<IPAddressRange>();
            hosts = new List<string>();

            if (File.Exists(filename))
            {
                string[] lines = File.ReadAllLines(filename);
                
                foreach (string line in lines)
                {
                    GetIPsFromLine(line, hosts, ips, ranges);
                }
            }
        }

        /// <summary>
        /// Resolves both the given host and this machine's own name. Returns true if any address of
        /// the host is a loopback address or equals one of the local addresses. Any failure, such
        /// as a name that cannot be resolved, is swallowed and gives false.
        /// </summary>
        public static bool IsLocalIpAddress(string host)
        {
            try
            {
                IPAddress[] hostIPs = Dns.GetHostAddresses(host);
                IPAddress[] localIPs = Dns.GetHostAddresses(Dns.GetHostName());

                foreach (IPAddress hostIP in hostIPs)
                {
                    // is localhost
                    if (IPAddress.IsLoopback(hostIP))
                    {
                        return true;
                    }
                    
                    // is local address
                    foreach (IPAddress localIP in localIPs)
                    {
                        if (hostIP.Equals(localIP))
                        {
                            return true;
                        }
                    }
                }
                
            }
            catch { }

            return false;
        }

        public static IPAddress GetIpAddressFromHost(string hostOrIp)
        {
            IPAddress retVal = null;
            IPAddress[] addresses = Dns.GetHostAddresses(hostOrIp);
            
            if (addresses != null && addresses.Length > 0)
            {
                foreach (var address in addresses)
                {
                    if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                    {
                        retVal = address;
                        break;
                    }
                    
                    retVal = address;
                }
            }
            else
            {
                // Used only when DNS returns no addresses. It falls back to reading the text as a
                // literal address, and leaves null when that fails too.
                IPAddress.TryParse(hostOrIp, out retVal);
            }

            return retVal;
        }

        private static void GetIPsFromLine(string line,
            List<string> hosts,
            List<IPAddress> ips,
            List<IPAddressRange> ranges)
        {
            // The line is trimmed before the comment is cut, so whitespace before "#" can remain.
            // The per-entry Trim in the next step removes it.
            line = RemoveComments(line.Trim());
            if (!string.IsNullOrEmpty(line))
            {
                char[] ipDelimiters = new char[] {',', ';'};
                List<string> delimitedCSVs = line.Split(ipDelimiters, StringSplitOptions.RemoveEmptyEntries).ToList();
                delimitedCSVs.ForEach(st => { GetValidIPs(st.Trim(), hosts, ips, ranges); } );
            }
        }

        private static string RemoveComments(string line)
        {
            if (!line.Contains(COMMENTS_KEY))
            {
                return line;
            }

            return line.Substring(0, line.IndexOf(COMMENTS_KEY));            
        }

        /// <summary>
        /// Order matters here. A valid single address wins first. Next comes a host-name shape that
        /// contains no dotted quad. Everything else is treated as a range or listed as not parsed.
        /// </summary>
        private static void GetValidIPs(string delimitedVal,
            List<string> hosts,
            List<IPAddress> ips,
            List<IPAddressRange> ranges)
        {
            IPAddress ip;
            if (IPHelper.Valid_IP(delimitedVal, out ip))
            {
                ips.Add(ip);
            }
            else if (Regex.IsMatch(delimitedVal, HOSTNAME_REGEX) && !Regex.IsMatch(delimitedVal, IP_RANGE_REGEX))
            {
                hosts.Add(delimitedVal);
            }
            else
            {
                GetRangeIPs(delimitedVal, ips, ranges);
            }
        }

        private static void GetIPsFromDashedRange(string rangeString, out IPAddress ip1, out IPAddress ip2)
        {
            if (string.IsNullOrEmpty(rangeString)) throw new ArgumentNullException("rangeString");

            string[] ips = rangeString.Split('-');
            if (ips.Length != 2) throw new ArgumentException("Invalid format.", "rangeString");

            // The first-byte check separates a real end address from a bare number that TryParse
            // also accepts.
            if (IPAddress.TryParse(ips[1], out ip2) && ip2.GetAddressBytes()[0] > 0)
            {
                IPHelper.GetIPsFromDashedRange(rangeString, out ip1, out ip2);
            }
            else
            {
                // numerical value
                IPHelper.GetIPsFromDashedRange(rangeString, out ip1, out ip2);

                byte[] lastToken = ip1.GetAddressBytes();
                // A 16-byte address is IPv6, so the suffix is read as hex and replaces the last
                // one or two bytes. "1f" sets byte 15 to 0x1f. "abc" is padded to "0abc" and sets
                // bytes 14 and 15 to 0x0a and 0xbc. Three or more bytes, or non-hex text, end up
                // as ArgumentException.
                if (lastToken.Length == 16)
                {
                    try
                    {
                        byte[] last = ConvertHexStringToBytes(ips[1]);

                        if (last.Length == 1)
                        {
                            lastToken[15] = last[0];
                        }
                        else if (last.Length == 2)
                        {
                            lastToken[14] = last[0];
                            lastToken[15] = last[1];
                        }
                        else
                        {
                            throw new ArgumentException("Invalid format.");
                        }

                        ip2 = new IPAddress(lastToken);
                    }
                    catch (Exception e)
                    {
                        throw new ArgumentException("Invalid format.", e);
                    }
                }
                else
                {
                    // single digit
                    byte lastDigit;
                    // For IPv4, the suffix must be a decimal 0 to 255. "300" fails and throws.
                    if (byte.TryParse(ips[1], out lastDigit))
                    {
                        lastToken[3] = lastDigit;
                        ip2 = new IPAddress(lastToken);
                    }
                    else
                    {
                        throw new ArgumentException("Invalid format");
                    }
                }
            }
        }

        /// <summary>
        /// Odd lengths get a leading zero so the digits pair up: "abc" gives { 0x0a, 0xbc }. An
        /// empty string gives an empty array, and a non-hex pair throws FormatException.
        /// </summary>
        private static byte[] ConvertHexStringToBytes(string hex)
        {
            int count = hex.Length;

            if (count % 2 == 1)
            {
                hex = "0" + hex;
                count++;
            }

            byte[] bytes = new byte[count / 2];
            for (int i = 0; i < count; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);

            return bytes;
        }

        private static void GetRangeIPs(string rangeString,
            List<IPAddress> ips,
            List<IPAddressRange> ranges)
        {
            if (IPHelper.VerifyStringRangeIsNotOverlyHuge(rangeString) && IPHelper.VerifyStringNotNullOrEmptyOrBlank(rangeString))
            {
                IPAddressRange tmpRange = null;
                IPAddress ipStart = null; IPAddress ipEnd = null;

                if (rangeString.Contains("-"))
                {
                    GetIPsFromDashedRange(rangeString, out ipStart, out ipEnd);

                    if (ipStart != null && ipEnd != null)
                    {
                        ranges.Add(new IPAddressRange(ipStart, ipEnd, false));
                    }
                    else
                    {
                        _notParsedIPs.Add(rangeString);
                    }
                }
                else if (rangeString.Contains("/"))
                {
                    IPHelper.ParseCIDRMaskString(rangeString, out tmpRange);
                    if (tmpRange != null)
                    {
                        ranges.Add(tmpRange);
                    }
                    else
                    {
                        _notParsedIPs.Add(rangeString);
                    }
                }
                else if (rangeString.Contains(" "))
                {
                    // Entries arrive trimmed, so a space here lies between two parts. With two or
                    // more consecutive spaces, part [1] is empty and the entry is recorded as not
                    // parsed.
                    string[] ipAddresses = rangeString.Split(' ');

                    if (IPAddress.TryParse(ipAddresses[0], out ipStart) && IPAddress.TryParse(ipAddresses[1], out ipEnd))
                    {
                        tmpRange = new IPAddressRange(ipStart, ipEnd, true);
                        ranges.Add(tmpRange);
                    }
                    else
                    {
                        _notParsedIPs.Add(rangeString);
                    }
                }
                else if (rangeString.Contains("*") || rangeString.Contains("?"))
                {
                    // Wildcards are expanded into single addresses, not ranges. A null or empty
                    // expansion is recorded as not parsed.
                    List<IPAddress> wildcardIPs = IPHelper.ParseWildcard(rangeString);
                    if (wildcardIPs != null && wildcardIPs.Count > 0)
                    {
                        ips.AddRange(wildcardIPs);
                    }
                    else
                    {
                        _notParsedIPs.Add(rangeString);
                    }
                }
                else
                {
                    _notParsedIPs.Add(rangeString);
                }
            }
        }
        
    }
}
