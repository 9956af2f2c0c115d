/*
 * Static helpers for IPv4 and IPv6 address arithmetic and for parsing address, mask, range and MAC
 * text. A mask comes either as an IPAddress or as prefix text such as "24", which GetMaskBytes
 * turns into a byte array. The byte-level GetSubnetAddress (AND with the mask) and
 * GetBroadcastAddress (OR with the inverted mask) are the core; the Is*, InSubnet and range
 * methods all reach them. Wildcard patterns are expanded per IPv4 octet or IPv6 word into lists of
 * strings, and nested loops then combine those lists into every matching address. The class keeps
 * no state, so methods may be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Net.Sockets;

namespace ValteMex.Common.Net
{
    public class IPHelper
    {
        #region Public Methods

        /// <summary>
        /// Rewrites a MAC address in any separator style as six dot-separated decimal byte values.
        /// For example, "00:1A:2B:3C:4D:5E" becomes "0.26.43.60.77.94".
        /// </summary>
        public static string ConvertMacToOIDFormat(string mac)
        {
            // Null and empty input are returned unchanged rather than raising an error.
            if (string.IsNullOrEmpty(mac))
                return mac;

            string retVal = string.Empty;
            char[] hex = new char[] { 'A', 'B', 'C', 'D', 'E', 'F' };

            // clean it up
            foreach (char c in mac.ToUpper())
            {
                // Only digits and the letters A to F are kept, after upper-casing. Separators and
                // any other character are dropped silently, so "00-1a-2b" and "00:1A:2B" clean to
                // the same text.
                if (char.IsDigit(c))
                    retVal += c;
                else
                {
                    foreach (char x in hex)
                    {
                        if (x == c)
                        {
                            retVal += c;
                            break;
                        }
                    }
                }
            }

            // pad it
            while (retVal.Length < 12)
                retVal = "0" + retVal;

            // The text is left-padded to at least 12 characters, and only the first 12 are read.
            // Any hex characters beyond that are ignored.
            StringBuilder sb = new StringBuilder(48);
            // encode it
            for (int i = 0; i < 6; i++)
            {
                byte bt;
                // Each two-character pair is read as hex and written in decimal, so "1A" becomes
                // 26. A pair that fails to parse is skipped, which leaves fewer than six numbers.
                if (byte.TryParse(retVal.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, null, out bt))
                    sb.Append(bt.ToString() + ".");
            }

            // Removes the dot left after the last number.
            return sb.ToString().TrimEnd(new char[] { '.' });
        }

        public static bool IsSubnetAddress(IPAddress ip, IPAddress mask)
        {
            if (ip == null)
                throw new ArgumentNullException("ip");
            if (mask == null)
                throw new ArgumentNullException("mask");

            //  If the resultant address is the same as the original, then it is a 
            //  subnet address, because it never got modified. 
            IPAddress subNet = GetSubnetAddress(ip, mask);
            return subNet.Equals(ip);
        }

        /// <summary>
        /// cidrMask must hold only the prefix, such as "24" or "/24". If GetMaskBytes cannot read
        /// it, it returns null and GetSubnetAddress throws ArgumentNullException.
        /// </summary>
        public static bool IsSubnetAddress(IPAddress ip, string cidrMask)
        {
            if (ip == null)
                throw new ArgumentNullException("ip");
            if (!VerifyStringNotNullOrEmptyOrBlank(cidrMask))
                throw new ArgumentException("cidrMask is invalid");

            
            //  If the resultant address is the same as the original, then it is a 
            //  subnet address, because it never got modified. 
            IPAddress subNet = GetSubnetAddress(ip, cidrMask);
            return subNet.Equals(ip);
        }

        public static bool IsBroadcastAddress(IPAddress ip, IPAddress mask)
        {
            if (ip == null)
                throw new ArgumentNullException("ip");
            if (mask == null)
                throw new ArgumentNullException("mask");
            
            //  If the resultant address is the same as the original, then it is a 
            //  broadcast address, because it never got modified. 
            IPAddress subNet = GetBroadcastAddress(ip, mask);
            return subNet.Equals(ip);
        }

        /// <summary>
        /// Same test with prefix text. An unreadable prefix gives a null mask, so
        /// GetBroadcastAddress throws ArgumentNullException.
        /// </summary>
        public static bool IsBroadcastAddress(IPAddress ip, string cidrMask)
        {
            if (ip == null)
                throw new ArgumentNullException("ip");
            if (!VerifyStringNotNullOrEmptyOrBlank(cidrMask))
                throw new ArgumentException("cidrMask is invalid");

            //  If the resultant address is the same as the original, then it is a 
            //  broadcast address, because it never got modified. 
            IPAddress subNet = GetBroadcastAddress(ip, cidrMask);
            return subNet.Equals(ip);
        }

        public static void ParseCIDRMaskString(string ipAndMask, out IPAddress ip, out IPAddress mask)
        {
            // Both outputs start as null, so a caller detects a bad part by testing for null
            // instead of catching an exception; only blank input throws.
            ip = null;
            mask = null;
            if (!VerifyStringNotNullOrEmptyOrBlank(ipAndMask))
                throw new ArgumentException("ipAndMask is invalid");

            string workingString = ipAndMask.Trim();

            int index = workingString.IndexOf("/");
            // Text without a slash is not an error: both outputs stay null.
            if (index < 0)
                return;
            string ipStr = workingString.Substring(0, index);
            // If the address part fails to parse, TryParse leaves ip null and mask is never built.
            if (IPAddress.TryParse(ipStr.Trim(), out ip))
            {
                string cidrString = workingString.Substring(index + 1);
                int cidr = 0;
                // A prefix that is not an integer leaves ip set but mask null.
                if (int.TryParse(cidrString, out cidr))
                {
                    // The mask width follows the parsed address family. A prefix larger than the
                    // family's bit count gives an all-ones mask, and a negative one gives all
                    // zeros.
                    byte[] maskBytes = GetMaskBytes(cidrString, ip.AddressFamily);
                    mask = new IPAddress(maskBytes);
                }
            }
        }

        /// <summary>
        /// The "to" variable receives the mask, not an end address. So the range is built from the
        /// address and the mask, with true as its third argument.
        /// </summary>
        public static void ParseCIDRMaskString(string ipAndMask, out IPAddressRange range)
        {
            range = null;
            IPAddress from, to;
            from = to = null;
            ParseCIDRMaskString(ipAndMask, out from, out to);
            // A range is produced only when both the address and the mask were parsed.
            if (from != null && to != null)
                range = new IPAddressRange(from, to, true);
        }

        public static void GetIPsFromDashedRange(string range, out IPAddress from, out IPAddress to)
        {
            from = null;
            to = null;
            if (!VerifyStringNotNullOrEmptyOrBlank(range))
                return;

            if (range.Contains("-"))
            {
                // Parts are taken in order, and blank parts such as those between two dashes are
                // skipped.
                string[] ips = range.Split('-');
                foreach (string ip in ips)
                {
                    if (VerifyStringNotNullOrEmptyOrBlank(ip))
                    {
                        // A part that fails to parse leaves from null, so the next non-blank part
                        // is tried as from instead.
                        if (from == null)
                            IPAddress.TryParse(ip.Trim(), out from);
                        else
                        {
                            // Once to has been set, further parts are ignored. A failed parse of
                            // to lets the next part try again.
                            if (to != null)
                                break;
                            else
                                IPAddress.TryParse(ip.Trim(), out to);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The range is built with false as its third argument. Nothing checks here that from does
        /// not exceed to; VerifyIncreasingRange can test that.
        /// </summary>
        public static void GetIPsFromDashedRange(string dashedIPs, out IPAddressRange range)
        {
            range = null;
            IPAddress from, to;
            from = to = null;
            GetIPsFromDashedRange(dashedIPs, out from, out to);            
            if (from != null && to != null)
                range = new IPAddressRange(from, to, false);            
        }

        /// <summary>
        /// Normalises a MAC to three dotted groups of four upper-case hex characters. mac must not
        /// be null, because its Length is read before anything else.
        /// </summary>
        public static bool TryParseMAC(string mac, out string parsedMac)
        {
            parsedMac = string.Empty;
            // Padding counts separators as well as digits, so input with separators is usually not
            // padded. For example, "1A2B" becomes "000000001A2B" and then "0000.0000.1A2B".
            while (mac.Length < 12)
                mac = "0" + mac;

            string retVal = string.Empty;
            foreach (char c in mac.ToUpper())
            {
                if (char.IsDigit(c))
                {
                    retVal += c;
                }
                else
                {
                    // The separators '-', '.' and ':' are dropped and hex letters are kept. Any
                    // other character returns false at once with parsedMac left empty.
                    switch (c)
                    {
                        case '-':
                        case '.':
                        case ':':
                            break;
                        case 'A':
                        case 'B':
                        case 'C':
                        case 'D':
                        case 'E':
                        case 'F':
                            retVal += c;
                            break;
                        default:
                            return false;
                    }
                }

                // A dot is added when four hex characters are collected, and again at length 9
                // (eight characters plus the first dot). The length moves past each trigger at
                // once, so checking after a separator never doubles a dot.
                switch (retVal.Length)
                {
                    case 4:
                    case 9:
                        retVal += ".";
                        break;
                    default:
                        break;
                }
            }
            // Any number of hex characters is accepted; only the first two groups get a dot after
            // them. For example, "00:1A:2B:3C:4D:5E" gives "001A.2B3C.4D5E".
            parsedMac = retVal;
            return true;
        }

        /// <summary>
        /// Returns the dotted form, or the input unchanged when TryParseMAC rejects a character.
        /// Null input throws from TryParseMAC.
        /// </summary>
        public static string FormatMAC(string mac)
        {
            string retVal = string.Empty; 
            if (TryParseMAC(mac, out retVal))
                return retVal;
            
            return mac;
        }

        public static string CleanMAC(string mac)
        {
            // Removes the dots, so a valid MAC becomes twelve bare hex characters such as
            // "001A2B3C4D5E". Invalid input comes back without any dots it had.
            return FormatMAC(mac).Replace(".", String.Empty);
        }

        /// <summary>
        /// Same validation as the overload below; the parsed address is discarded.
        /// </summary>
        public static bool Valid_IP(string ip)
        {
            IPAddress trashIP;
            return Valid_IP(ip, out trashIP);
        }

        /// Given a string, this method will try to parse it into an IPAddress.  
        /// Contains the resulting IP if parse was successful, or null if the 
        /// parse failed. 
        /// 
        /// For IPv4 the result must match the input string exactly, therefore leading zeros or empty octets are not valid formats.

        public static bool Valid_IP(string ip, out IPAddress ipOut)
        {
            ipOut = null;
            // Null and empty input give false. Whitespace-only input also fails, because it trims
            // to nothing and then fails to parse.
            if (string.IsNullOrEmpty(ip))
                return false;
            ip = ip.Trim();
            IPAddress temp = null;
            bool isParsed = IPAddress.TryParse(ip, out temp);

            // Get the address family of the parsed IP
            if (temp != null && isParsed)
            {
                // Check for IPv4
                if (temp.AddressFamily == AddressFamily.InterNetwork)
                {
                    // Verify that the string representation of the IP
                    // is the same as the input string-- if not, this is
                    // invalid data.
                    if (temp.ToString() == ip)
                    {
                        ipOut = temp;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (temp.ToString().Contains(":"))
                {
                    // IPv6 has no exact-match rule. Any text that parses to an address whose
                    // printed form contains a colon is accepted, compressed forms included.
                    ipOut = temp;
                    return true;
                }
            }
            // Reached when the text does not parse at all.
            return false;
        }

        /// <summary>
        /// True when from is less than or equal to to, read as big-endian numbers; equal addresses
        /// give true. Mixing IPv4 with IPv6 gives false, because the byte lengths differ.
        /// </summary>
        public static bool VerifyIncreasingRange(IPAddress from, IPAddress to)
        {
            if (from == null)
                throw new ArgumentNullException("from"); 
            if (to == null)
                throw new ArgumentNullException("to");

            byte[] ipBytes = from.GetAddressBytes();
            byte[] toBytes = to.GetAddressBytes();
            return VerifyIncreasingByteArray(ipBytes, toBytes);

        }

        public static bool IPAddressInSubnet(IPAddress ip, IPAddress subnetAddress, IPAddress mask)
        {
            if (ip == null)
                throw new ArgumentNullException("IP");
            if (subnetAddress == null)
                throw new ArgumentNullException("subnetAddress");
            if (mask == null)
                throw new ArgumentNullException("mask");

            if (ip.AddressFamily != subnetAddress.AddressFamily || ip.AddressFamily != mask.AddressFamily)
                throw new ArgumentException("All addresses must be from the same address family");

            byte[] maskBytes = mask.GetAddressBytes();
            byte[] ipBytes = ip.GetAddressBytes();
            byte[] subnetBytes = subnetAddress.GetAddressBytes();

            return IPAddressInSubnet(ipBytes, subnetBytes, maskBytes);
        }

        /// <summary>
        /// The mask is built for ip's family. An unreadable prefix gives null mask bytes, which the
        /// private overload rejects with ArgumentNullException.
        /// </summary>
        public static bool IPAddressInSubnet(IPAddress ip, IPAddress subnetAddress, string cidrMask)
        {

            if (ip == null)
                throw new ArgumentNullException("IP");
            if (subnetAddress == null)
                throw new ArgumentNullException("subnetAddress");
            if (!VerifyStringNotNullOrEmptyOrBlank(cidrMask))
                throw new ArgumentException("mask is invalid");
            if (ip.AddressFamily != subnetAddress.AddressFamily)
                throw new ArgumentException("All addresses must be from the same address family");

            byte[] maskBytes = GetMaskBytes(cidrMask, (ip.AddressFamily));
            byte[] ipBytes = ip.GetAddressBytes();
            byte[] subnetBytes = subnetAddress.GetAddressBytes();


            return IPAddressInSubnet(ipBytes, subnetBytes, maskBytes);
        }

        private static bool IPAddressInSubnet(byte[] ipBytes, byte[] subnetBytes, byte[] maskBytes)
        {
            if (ipBytes == null)
                throw new ArgumentNullException("ipBytes");
            if (subnetBytes == null)
                throw new ArgumentNullException("subnetBytes");
            if (maskBytes == null)
                throw new ArgumentNullException("maskBytes");

            if (ipBytes.Length != subnetBytes.Length || ipBytes.Length != maskBytes.Length)
                throw new ArgumentException("byte array lengths must be equal!");

            for (int i = 0; i < maskBytes.Length; i++)
            {
                if ((ipBytes[i] & maskBytes[i]) != (subnetBytes[i] & maskBytes[i]))
                    return false;
            }
            return true;
        }

        public static IPAddress GetSubnetAddress(byte[] ipBytes, byte[] maskBytes)
        {
            if (ipBytes == null)
                throw new ArgumentNullException("ipBytes");
            if (maskBytes == null)
                throw new ArgumentNullException("maskBytes");

            if (ipBytes.Length != maskBytes.Length)
                throw new ArgumentException("Array lengths do not match.");

            byte[] subnetBytes = new byte[maskBytes.Length];
            for (int i = 0; i < maskBytes.Length; i++)
            {
                subnetBytes[i] = (byte)(ipBytes[i] & maskBytes[i]);
            }
            return new IPAddress(subnetBytes);
        }
        
        /// <summary>
        /// Converts the prefix for ip's family and reuses the byte overload.
        /// </summary>
        public static IPAddress GetSubnetAddress(IPAddress ip, string cidrMask)
        {
            if (ip == null)
                throw new ArgumentNullException ("ip");
            if (!VerifyStringNotNullOrEmptyOrBlank(cidrMask))
                throw new ArgumentException("cidrMask is invalid"); 

            byte[] ipBytes = ip.GetAddressBytes();
            byte[] maskBytes = GetMaskBytes(cidrMask, ip.AddressFamily);
            return GetSubnetAddress(ipBytes, maskBytes);
        }

        /// <summary>
        /// Both addresses must share a family, so their byte arrays have equal length.
        /// </summary>
        public static IPAddress GetSubnetAddress(IPAddress ip, IPAddress mask)
        {
            if (ip == null)
                throw new ArgumentNullException("ip");
            if (mask == null)
                throw new ArgumentNullException("mask");
            if (ip.AddressFamily != mask.AddressFamily)
                throw new ArgumentException("IP and mask must be in the same address family");

            byte[] ipBytes = ip.GetAddressBytes();
            byte[] maskBytes = mask.GetAddressBytes();
            return GetSubnetAddress(ipBytes, maskBytes);
        }

        /// <summary>
        /// Same family rule as GetSubnetAddress, then the byte overload does the work.
        /// </summary>
        public static IPAddress GetBroadcastAddress(IPAddress ip, IPAddress mask)
        {
            if (ip == null)
                throw new ArgumentNullException("ip");
            if (mask == null)
                throw new ArgumentNullException("mask");
            if (ip.AddressFamily != mask.AddressFamily)
                throw new ArgumentException("IP and mask must be from same addresd family.");


            byte[] ipBytes = ip.GetAddressBytes();
            byte[] maskBytes = mask.GetAddressBytes();
            return GetBroadcastAddress(ipBytes, maskBytes);
        }

        /// <summary>
        /// An unreadable prefix reaches the byte overload as null and throws ArgumentNullException
        /// there.
        /// </summary>
        public static IPAddress GetBroadcastAddress(IPAddress ip, string cidrMask)
        {
            if (ip == null)
                throw new ArgumentNullException("ip");
            if (!VerifyStringNotNullOrEmptyOrBlank(cidrMask))
                throw new ArgumentException("cidrMask is invalid");

            byte[] ipBytes = ip.GetAddressBytes();
            byte[] maskBytes = GetMaskBytes(cidrMask, ip.AddressFamily);
            return GetBroadcastAddress(ipBytes, maskBytes);
        }

        public static IPAddress GetBroadcastAddress(byte[] ipBytes, byte[] maskBytes)
        {
            if (ipBytes == null)
                throw new ArgumentNullException("ipBytes");
            if (maskBytes == null)
                throw new ArgumentNullException("maskBytes");
            if (ipBytes.Length != maskBytes.Length)
                throw new ArgumentException("Array lengths do not match.");
            
            // set up the negative mask, leaving the caller's array as it is
            maskBytes = (byte[])maskBytes.Clone();
            for (int i = 0; i < maskBytes.Length; i++)
            {
                maskBytes[i] = (byte)~maskBytes[i];
            }

            byte[] broadcastBytes = new byte[maskBytes.Length];
            for (int i = 0; i < maskBytes.Length; i++)
            {
                broadcastBytes[i] = (byte)(ipBytes[i] | maskBytes[i]);
            }
            return new IPAddress(broadcastBytes);
        }

        /// <summary>
        /// ip is not null-checked, so null throws NullReferenceException. Non-IPv4 addresses throw
        /// ArgumentException.
        /// </summary>
        public static AddressClassEnum GetAddressClass(IPAddress ip)
        {
            if (ip.AddressFamily != AddressFamily.InterNetwork) // IPv4 
                throw new ArgumentException("IP address must be IPv4 to determine address class");

            byte[] ipBytes = ip.GetAddressBytes();
            byte firstByte = ipBytes[0];

            //  Test the first byte bitwise to determine the address class. 
            byte temp = (byte)~firstByte;
            // The inverted first byte has its top bit set exactly when the original top bit is
            // clear, which means a first octet of 0 to 127 and class A. The tests that follow
            // match the leading bits 10 (128–191, B), 110 (192–223, C), 1110 (224–239, D) and 1111
            // (240–255, E).
            if ((temp & 0x80) == 0x80)
                return AddressClassEnum.ClassA;
            else if ((firstByte & 0xC0) == 0x80) 
                return AddressClassEnum.ClassB;
            else if ((firstByte & 0xE0) == 0xc0) 
                return AddressClassEnum.ClassC;
            else if ((firstByte & 0xF0) == 0xe0) 
                return AddressClassEnum.ClassD;
            else if ((firstByte & 0xF0) == 0xf0) 
                return AddressClassEnum.ClassE;
            return AddressClassEnum.ClassUnknown;
        }

        /// <summary>
        /// Returns the mask's address bytes; a null mask throws ArgumentNullException.
        /// </summary>
        public static byte[] GetMaskBytes(IPAddress mask)
        {
            if (mask == null)
                throw new ArgumentNullException("Mask");
            return mask.GetAddressBytes();
        }

        /// <summary>
        /// Builds a prefix mask, for example "/20" for IPv4 giving 255.255.240.0. It returns null
        /// instead of throwing for an unreadable prefix or a family other than IPv4 or IPv6.
        /// Callers that pass that null on get ArgumentNullException.
        /// </summary>
        public static byte[] GetMaskBytes(string cidrMask, AddressFamily addressFamily)
        {
            if (!VerifyStringNotNullOrEmptyOrBlank(cidrMask))
                throw new ArgumentException("cidrMask is missing");

            // try to parse it into an int and build the mask...
            string workingMask = cidrMask.Replace("/", " ");
            workingMask = workingMask.Trim();

            int cidr = 0;
            try
            {
                // A FormatException or OverflowException from the conversion is caught, and the
                // method returns null.
                cidr = System.Convert.ToInt32(workingMask);
            }
            catch (Exception)
            {
                return null;
            }

            // return null if the family of the address isn't IPv4 or IPv6
            byte[] maskBytes = null; 
            // New arrays start at all zeros, so bytes the loop never reaches stay 0.
            if (addressFamily == AddressFamily.InterNetwork)
                maskBytes = new Byte[4];
            else if (addressFamily == AddressFamily.InterNetworkV6)
                maskBytes = new Byte[16];
            else
                return null;        

            int count = 0;
            // Stops at the family's bit count, so a prefix of 40 on IPv4 gives 255.255.255.255.
            // Zero or a negative prefix leaves the mask all zeros.
            while (count < cidr && count < (maskBytes.Length * 8)) // don't exceed the arrays indexes
            {
                // When eight or more bits remain, a whole byte is set to 0xFF. count is advanced
                // first, so count/8-1 indexes the byte just completed.
                if ((cidr - count) > 7) // skips divide by 8
                {
                    count = count + 8;
                    maskBytes[count / 8 - 1] = 0xFF;
                }
                else
                {
                    byte temp = 0x00; 
                    // One to seven remaining bits become a left-aligned partial byte. For /20 that
                    // is 20 - 16 = 4, so 0xF0 goes into the third byte.
                    switch (cidr - count)
                    {
                        case (1):
                            temp = 0x80; // 10000000
                            break;
                        case (2):
                            temp = 0xC0; // 11000000
                            break;
                        case (3):
                            temp = 0xE0; // 11100000
                            break;
                        case (4):
                            temp = 0xF0; // 11110000
                            break;
                        case (5):
                            temp = 0xF8; // 11111000
                            break;
                        case (6):
                            temp = 0xFC; // 11111100
                            break;
                        case (7):
                            temp = 0xFE; // 11111110
                            break;
                    }

                    maskBytes[(count / 8)] = temp;
                    // The partial byte is always the last one set, so jumping count to cidr ends
                    // the loop.
                    count = cidr;
                }
            }
            return maskBytes;
        }

        /// <summary>
        /// Classful default masks for A, B and C. Every other value returns IPAddress.None, which
        /// is 255.255.255.255.
        /// </summary>
        public static IPAddress GetMaskForAddressClass(AddressClassEnum addressClass)
        {
            switch (addressClass)
            {
                case AddressClassEnum.ClassA:
                    return IPAddress.Parse("255.0.0.0");
                case AddressClassEnum.ClassB:
                    return IPAddress.Parse("255.255.0.0");
                case AddressClassEnum.ClassC:
                    return IPAddress.Parse("255.255.255.0");
                default:
                    return IPAddress.None;
            }
        }
 
        public static void GetIPsfromAddressAndMask(IPAddress ip, IPAddress mask, out IPAddress from, out IPAddress to)
        {
            if (ip == null)
                throw new ArgumentNullException("ip");
            if (mask == null)
                throw new ArgumentNullException("mask");
            if (ip.AddressFamily != mask.AddressFamily)
                throw new ArgumentException("IP and mask must be in the same address family");

            from = null;
            to = null;
            byte[] ipBytes = ip.GetAddressBytes();
            byte[] maskBytes = mask.GetAddressBytes();

            from = GetSubnetAddress(ipBytes, maskBytes);
            to = GetBroadcastAddress(ipBytes, maskBytes);
        }

        /// <summary>
        /// If GetMaskBytes cannot read the prefix, its null makes GetSubnetAddress throw
        /// ArgumentNullException.
        /// </summary>
        public static void GetIPsfromAddressAndMask(IPAddress ip, string cidrMask, out IPAddress from, out IPAddress to)
        {
            if (ip == null)
                throw new ArgumentNullException("ip");
            if (!VerifyStringNotNullOrEmptyOrBlank(cidrMask))
                throw new ArgumentException("cidrMask is invalid"); 

            from = null;
            to = null;
            byte[] ipBytes = ip.GetAddressBytes();
            byte[] maskBytes = GetMaskBytes(cidrMask, ip.AddressFamily);

            from = GetSubnetAddress(ipBytes, maskBytes);
            to = GetBroadcastAddress(ipBytes, maskBytes);
        }

        /// <summary>
        /// Lexicographic big-endian comparison where the first differing byte decides, and equal
        /// arrays give true. Arrays of different lengths give false. Null arrays are not checked
        /// and throw NullReferenceException.
        /// </summary>
        public static bool VerifyIncreasingByteArray(byte[] from, byte[] to)
        {
            if (from.Length != to.Length)
                return false;

            for (int i = 0; i < from.Length; i++)
            {
                if (from[i] != to[i])
                {
                    return from[i] < to[i];
                }
            }
            return true;
        }

        public static IPAddress GetNextIPAddress(IPAddress ip)
        {
            if (ip == null)
                throw new ArgumentNullException("IP");

            byte[] ipBytes = ip.GetAddressBytes();
            IncrementByteArray(ipBytes);
            return new IPAddress(ipBytes);
        }

        /// <summary>
        /// Adds one to the array in place, treating it as a big-endian number. An empty array is
        /// left as it is.
        /// </summary>
        public static void IncrementByteArray(byte[] array)
        {
            if (array == null)  
                throw new ArgumentNullException("array");

            bool keepOn = true;
            for (int i = (array.Length -1); ((i > -1) && keepOn); i--)
            {
                // A byte that wraps to 0 carries into the byte on its left. For example,
                // [10,0,0,255] becomes [10,0,1,0]; an all-0xFF array becomes all zeros.
                keepOn = (++array[i] == 0);
            }
        }

        /// <summary>
        /// Whitespace-only strings count as blank, as do null and empty ones.
        /// </summary>
        public static bool VerifyStringNotNullOrEmptyOrBlank(string strParam)
        {
            if (strParam == null || strParam == string.Empty)
                return false;
            else
                return (strParam.Trim().Length > 0);
        }

        public static bool VerifyStringRangeIsNotOverlyHuge(string rangeString)
        {
            bool isValid = true;
            
            if (!string.IsNullOrEmpty(rangeString))
            {
                // Rejects patterns with three wildcard octets in a row at either end. For example,
                // "10.*.*.*" and "*.*.*.1" give false, while "10.*.*.1" gives true. '?' wildcards
                // are not considered, and null or empty text gives true.
                isValid = ((rangeString.IndexOf("*.*.*.") > -1) || (rangeString.IndexOf(".*.*.*") > -1));
                isValid = !isValid;
             }

            return isValid;
        }

        /// <summary>
        /// Takes a string that contains a wildcard IP address and returns a
        /// list of the addresses that the wildcard characters represent.
        /// The wildcard characters may be in any octet, for example: 
        ///    192.168.*.1
        ///    
        /// IPv6 addresses are handled as well, for example: 
        ///    FE21:1234:*:*
        ///    
        /// Checking that the wildcards give a reasonable number of 
        /// addresses is not a part of this method.
        /// </summary>
        public static List<IPAddress> ParseWildcard(string data)
        {
            // Returns null for blank text, for text with both ':' and '.', and for text with
            // neither. ParseV6Wildcard itself returns an empty list for bad input, so callers must
            // handle both null and empty.
            if (!VerifyStringNotNullOrEmptyOrBlank(data))
                return null;

            // ':' is tested first, so IPv6 takes priority. Mixed forms that embed dotted IPv4
            // inside IPv6 fall through to null.
            if (data.Contains(":"))
            {
                // we have an IPv6 address
                if (!data.Contains("."))
                    return ParseV6Wildcard(data);
            }
            else if (data.Contains(".")) // this is an ip
                return ParseV4Wildcard(data);
           
            
            return null; // nothing else to do, this isn't a valid Ip.
        }


        /// <summary>
        /// Expands an IPv6 pattern into every concrete address it covers.
        /// </summary>
        private static List<IPAddress> ParseV6Wildcard(string data)
        {
            List<IPAddress> result = new List<IPAddress>();
            if (!VerifyStringNotNullOrEmptyOrBlank(data))
                return result;

            string workingString = data.Trim();
            // "::" is expanded first, so each of the eight positions holds one word and can be
            // expanded on its own.
            if (workingString.Contains("::"))
                workingString = ExpandDoubleColon(workingString);

            List<string>[] words = new List<string>[8];

            string[] octets = workingString.Split(':');
            // More than eight words gives an empty list.
            if (octets.Length > 8)
                return result;

            for (int i = 0; i < 8; i++)
            {
                words[i] = new List<string>();
                if (i >= octets.Length)
                {
                    words[i].Add("0000"); // a pattern of fewer words ends in zero words
                }
                else if (octets[i].Contains("*") || octets[i].Contains("?"))
                {
                    // The word's wildcard expansions replace the single-entry list.
                    words[i] = Parsev6Word(octets[i]);
                }
                else
                {
                    words[i].Add(octets[i]);
                }
            }
            // Every combination of the eight word lists is tried, so the number of candidates is
            // the product of the list sizes. One lone '*' word gives 65,536 addresses, and two
            // give 4,294,967,296 candidate strings.
            foreach (string one in words[0])
            {
                foreach (string two in words[1])
                {
                    foreach (string three in words[2])
                    {
                        foreach (string four in words[3])
                        {
                            foreach (string five in words[4])
                            {
                                foreach (string six in words[5])
                                {
                                    foreach (string seven in words[6])
                                    {
                                        foreach (string eight in words[7])
                                        {
                                            string fullString = string.Format("{0}:{1}:{2}:{3}:{4}:{5}:{6}:{7}",
                                                one, two, three, four, five, six, seven, eight);
                                            IPAddress ip;
                                            // Candidates that do not parse, such as words with
                                            // non-hex characters, are dropped silently.
                                            if (IPAddress.TryParse(fullString, out ip))
                                                result.Add(ip);

                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Rewrites the first "::" as enough ":0000" words to reach eight words. Blank input comes
        /// back unchanged.
        /// </summary>
        public static string ExpandDoubleColon(string IPv6Address)
        {
            if (!VerifyStringNotNullOrEmptyOrBlank(IPv6Address))
                return IPv6Address;

            string v6String = IPv6Address.Trim();

            int index = 0;
            string preDoubleColon = "0000"; // a double colon at the start or end stands for zero words there
            string postDoubleColon = "0000";
            string expandedAddress = "";

            if (v6String.Contains("::"))
            {
                //parse out any characters before the double colons
                index = v6String.IndexOf("::");
                // A "::" at position 0 keeps the "0000" placeholder as the leading part.
                if (index > 0)
                    preDoubleColon = v6String.Substring(0, index);

                // parse out any char's after the double colons
                if (index + 2 < v6String.Length)
                    postDoubleColon = v6String.Substring(index + 2);

                string[] preWords = preDoubleColon.Split(':');
                string[] postWords = postDoubleColon.Split(':');
                int wordCount = preWords.Length + postWords.Length;
                // Words on both sides are counted, and the rest are filled with zeros. For
                // example, "fe80::1" has 1 + 1 words, so six zero words are inserted, giving
                // "fe80:0000:0000:0000:0000:0000:0000:1".
                wordCount = 8 - wordCount;

                // ok, rebuilt the string (4 zeros to each word)
                expandedAddress = preDoubleColon;
                for (int i = 0; i < wordCount; i++)
                {
                    expandedAddress += ":0000";
                }
                expandedAddress = expandedAddress + ":" + postDoubleColon;
            }

            // Without a "::" the result is still empty, so an empty string is returned.
            // ParseV6Wildcard calls this only after finding "::".
            return expandedAddress;
        }

        /// <summary>
        /// Expands one IPv6 word containing '*' or '?' into concrete words. '*' stands for enough
        /// hex digits to fill four characters, and '?' for exactly one hex digit.
        /// </summary>
        public static List<string> Parsev6Word(string word)
        {
            // assume: a word is 4 characters, can have a '/' + 2 characters a the end
            List<string> result = new List<string>();
            if (!VerifyStringNotNullOrEmptyOrBlank(word))
                return result;

            string workingWord = "";
            string stuffAfter = "";
            string addPieces = "";
            int index = 0;
            string wordSoFar = word.Trim();
            if (wordSoFar.Contains("*"))
            {
                // A lone "*" gives all 65,536 values from "0" to "ffff", in lower case and without
                // leading zeros.
                if (wordSoFar.Length == 1) // no spaces previous to it?
                {
                    for (int x = 0; x <= 0xFFFF; x++)
                    {
                        result.Add(x.ToString("x"));
                    }
                }
                
                else  // there must be words around it...
                {
                    // Text before and after the first '*' is kept. For example, "fe*" becomes
                    // "fe??". If the text around '*' already reaches four characters, as in
                    // "abcd*", the '*' is dropped and no '?' is added.
                    index = wordSoFar.IndexOf('*');
                    if (index > 0)
                        workingWord = wordSoFar.Substring(0, index);

                    if (index + 1 < wordSoFar.Length)
                        stuffAfter = wordSoFar.Substring(index + 1);

                    if ((stuffAfter.Length > 0) && (stuffAfter.Contains("%")))
                    {
                        // we're mixed up in the ipv6 "end to encode interface id's"
                        // we must preserve that, so not all is a wildcard.
                        // extract the '%' and everything afterwards
                        index = stuffAfter.IndexOf("%");
                        // A '%' suffix is set aside and appended unchanged to every result. For
                        // example, "*%1" becomes "????%1".
                        addPieces = stuffAfter.Substring(index);
                        stuffAfter = stuffAfter.Substring(0, index);
                    }
                   
                    // The whole word is 4 characters, see how many remains
                    int charactersToFill = 4 - (workingWord.Length + stuffAfter.Length);

                    string last = workingWord; // we will re-build the string
                    for (int i = 0; i < charactersToFill; i++)
                    {
                        last += "?"; // put in the ?
                    }

                    last += stuffAfter;
                    last += addPieces;
                    result.Add(last); // now we should have the substring where they all are.
                }
            }
            else if (wordSoFar.Contains("?"))
            {
                // Only the first '?' is replaced, by each of the 16 hex digits 0 to f; any other
                // '?' is left for the loop below.
                index = wordSoFar.IndexOf('?');
                if (index > 0)
                    workingWord = wordSoFar.Substring(0, index);

                if (index + 1 < wordSoFar.Length)
                    stuffAfter = wordSoFar.Substring(index + 1);


                for (int i = 0; i < 0x10; i++)
                {
                    result.Add(workingWord + i.ToString("x") + stuffAfter);
                }
            }
            else
               result.Add(word); // there's nothing to do, its concrete 
            
            string next = null;
            // Repeatedly expands the first entry that still has a wildcard: the entry is removed,
            // its expansions are appended at the end, and the scan restarts. For example, "fe??"
            // becomes 16 entries and then 256, from "fe00" to "feff".
            do 
            {
                for (int i = 0; i < result.Count; i++)
                {
                    string strCur = result[i];
                    if (strCur.Contains("*") || strCur.Contains("?"))
                    {
                        List<string> temp = Parsev6Word(strCur);
                        if ((temp != null) && (temp.Count > 0))
                        {
                            result.Remove(strCur);
                            result.AddRange(temp);
                        }
                        break;
                    }
                }
           
               // out then back in, we don't want "stuffs" to be added i.e x* was mapped to xy, then it remapped to xy*... duplicates.
                next = result.Find(delegate(string item) { return ((item.Contains("?") || (item.Contains("*")))); });

            } while (!string.IsNullOrEmpty(next) && (next.Length > 0));

            return result;
        }

        /// <summary>
        /// data is not null-checked, so null makes Split throw; ParseWildcard checks it first.
        /// Fewer than four dot-separated parts gives null.
        /// </summary>
        public static List<IPAddress> ParseV4Wildcard(string data)
        {
            List<IPAddress> result = new List<IPAddress>();

            List<string>[] octets = new List<string>[4];

            string[] buildUpIP = data.Split('.');
            if (buildUpIP.Length < 4)
                return null;
            for (int i = 0; i < 4; i++)
            {
                octets[i] = new List<string>();
                if (buildUpIP[i].Contains("*") || buildUpIP[i].Contains("?"))
                {
                    // A wildcard octet is replaced by its list of candidate values, and other
                    // octets stay as written.
                    octets[i] = Parsev4Octet(buildUpIP[i]);
                }
                else
                {
                    octets[i].Add(buildUpIP[i]);
                }
            }

            // Every combination of the four octet lists is tried. For example, "192.168.*.1" gives
            // 256 addresses, and "10.*.*.*" gives 16,777,216.
            foreach (string one in octets[0])
            {
                foreach (string two in octets[1])
                {
                    foreach (string three in octets[2])
                    {
                        foreach (string four in octets[3])
                        {
                            string ip = string.Format("{0}.{1}.{2}.{3}", one, two, three, four);
                            IPAddress temp;
                            // Combinations that fail to parse are dropped silently.
                            if (IPAddress.TryParse(ip, out temp))
                            {
                                result.Add(temp);
                            }
                        }
                    }
                }
            }
            
            return result; 
        }
        /// <summary>
        /// Expands one IPv4 octet pattern into decimal strings from 0 to 255.
        /// </summary>
        public static List<string> Parsev4Octet(string octet)
        {
            //What we have to deal with it `38*`, `*`, `38?`, `??`...
            // we have at most 3, minimum of one character...
            List<string> result = new List<string>();

            if (!VerifyStringNotNullOrEmptyOrBlank(octet))
                return result;

            string parseMe = octet.Trim();
            // An octet longer than three characters gives an empty list, so the whole pattern
            // yields no addresses.
            if (parseMe.Length > 3)
                return result; // for the woodwork

            // rebuild the pattern, we don't want **

            while (parseMe.Contains("**"))
            {
                // Collapsing repeated '*' means, for example, "2**" is handled as "2*".
                parseMe = parseMe.Replace("**", "*");
            }

            if (parseMe == "*")
            {
                // short circuit, build from all possibilities
                CreateByteSeries("", "", 0, 255, result);
            }

            else
            {
                if (parseMe.Contains("*"))
                {
                    int index = parseMe.IndexOf('*');
                    // lastIndex is used only to tell "*x*" apart from "*xy".
                    int lastIndex = parseMe.LastIndexOf('*'); // find out what index the last one is..

                    switch (index)
                    {
                        case 0:
                            // ends in one of 26 sets
                            if (parseMe.Length == 2)
                            {
                                string start = parseMe.Substring(index + 1);
                                // For "*x", the prefixes 0 to 26 are tried. For example, "*5"
                                // gives "05", "15", ..., "255", and "265" fails the range filter.
                                CreateByteSeries("", start, 0, 26, result);
                            }
                            else if ((parseMe.Length == 3) && (lastIndex == 2))// 1 or 2 interior, start and end set lengths
                            {
                                // get a list of all items that are less than 255
                                List<string> allCases = new List<string>();
                                CreateByteSeries("", "", 0, 255, allCases);
                                string filterValue = parseMe.Substring(1, 1);
                                // For "*x*", every value from 0 to 255 whose decimal text contains
                                // x is kept. For example, "*5*" gives 5, 15, 50 to 59, and so on.
                                result = allCases.FindAll(delegate(string item) { return item.Contains(filterValue); });
                            }
                            else // start sets are 3 characters long
                            {
                                string interior = parseMe.Substring(index + 1);
                                // For "*xy", the prefixes 0, 1 and 2 are tried. For example, "*55"
                                // gives "055", "155" and "255".
                                CreateByteSeries("", interior, 0, 2, result);
                            }
                            break;

                        // For "x*y", the middle digit runs from 0 to 9. For example, "1*5" gives
                        // 105 to 195.
                        case 1:
                            // can have 12 different types
                            if (parseMe.Length == 3)
                                //pre + *x & * + * & post
                                CreateByteSeries(parseMe.Substring(0, 1), parseMe.Substring(2), 0, 9, result);
                            else
                            {
                                // For "x*", the first call gives two-digit x0 to x9 and
                                // three-digit x10 to x99, and the second call adds x00 to x09. For
                                // example, "2*" gives 20–29, 210–255 and 200–209.
                                CreateByteSeries(parseMe.Substring(0, 1), "", 0, 99, result);
                                CreateByteSeries(parseMe.Substring(0, 1) + "0", "", 0, 9, result); // the suffixes 00 to 09
                            }
                            break;

                        // For "xy*", the last digit runs from 0 to 9 and the range filter trims
                        // the result. For example, "25*" gives 250 to 255.
                        case 2:
                            // 10 sets, just use prepend the value as this will be the only spot this can be in a 3 char len word
                            CreateByteSeries(parseMe.Substring(0, 2), "", 0, 9, result);
                            break;
                        default:
                            break;
                    }
                }
                else if (parseMe.Contains("?"))
                {
                    // can have 10 sets, of things
                    int index = parseMe.IndexOf("?");
                    string pre = "";
                    string post = "";
                    // The first '?' becomes each digit 0 to 9. For example, "1?5" gives 105 to
                    // 195. "??" first gives "0?" to "9?", which the loop below expands.
                    switch (index)
                    {
                        case 0:
                            if (parseMe.Length > 1)
                                post = parseMe.Substring(1);
                            break;
                        case 1:
                            pre = parseMe.Substring(0, 1);

                            if (parseMe.Length > 2)
                                post = parseMe.Substring(2);
                            break;
                        case 2:
                            pre = parseMe.Substring(0, 2);
                            break;
                    }

                    CreateByteSeries(pre, post, 0, 9, result);
                }
            }
            // check if the resulting string contained a ? or * and parse it again.
            for (int i = 0; i < result.Count; i++)
            {
                string strCur = result[i];
                // Entries that still hold a wildcard are replaced by their own expansion, appended
                // at the end. i is stepped back so the entry that moved into this slot is checked.
                // For example, "??" ends as "00" to "99".
                if (strCur.Contains("*") || strCur.Contains("?"))
                {
                    result.Remove(strCur);
                    List<string> temp = Parsev4Octet(strCur);
                    result.AddRange(temp);
                    i--;
                }
            }
                    
            return result;
        }

        /// <summary>
        /// Builds pre+i+post for each i from start to stop inclusive. Strings that still hold a
        /// wildcard are kept unfiltered for later expansion. Others are kept only when they parse
        /// as 0 to 255, and their text stays as built, so "05" keeps its leading zero.
        /// </summary>
        private static void CreateByteSeries(string pre, string post, int start, int stop, List<string> list)
        {
            if (list == null)
                throw new ArgumentNullException("list");

            for (int i = start; i <= stop; i++)
            {
                string temp = pre + i.ToString() + post;
                if (temp.Contains("*") || (temp.Contains("?")))
                {
                    list.Add(temp); // short circuit cause its already canonical
                }
                else
                {
                    // Non-digit text in pre or post, as in the pattern "a*", makes int.Parse throw
                    // FormatException.
                    int byteValue = int.Parse(temp);
                    if ((byteValue <= 255) && (byteValue >= 0))
                        list.Add(temp);
                }
            }
        }

        #endregion
    }
}
