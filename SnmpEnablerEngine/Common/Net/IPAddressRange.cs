using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;

namespace ValteMex.Common.Net
{
    /// <summary>
    /// Class of IPAddress range.
    /// </summary>
    public class IPAddressRange
    {
        /// <summary>
        /// Both bounds are inclusive, and every constructor leaves From at or below To byte by
        /// byte.
        /// </summary>
        private IPAddress _from;
        private IPAddress _to;
        /// <summary>
        /// Cached by Count. A value of 0 means not yet computed, because an ordered range always
        /// holds at least one address.
        /// </summary>
        private decimal _count;

        /// <summary>
        /// Create IPAddressRange object with addr and maskOrEnd.
        /// </summary>
        /// <param name="addr">The base of the range.</param>
        /// <param name="maskOrEnd">The mask or end of ths range.</param>
        /// <param name="isMask">Is the maskOrEnd a mask or not.</param>
        /// <exception cref="System.ArgumentNullException">Throws out this exception if addr or maskOrEnd is null.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">Throws out this exception if the addr and the maskOrEnd are not
        /// in the same family.</exception>
        public IPAddressRange(IPAddress addr, IPAddress maskOrEnd, Boolean isMask)
        {
            if (null == addr)
            {
                throw new ArgumentNullException("from");
            }
            if (null == maskOrEnd)
            {
                throw new ArgumentNullException("maskOrEnd");
            }
            // This check runs before the mask and ordering steps, which compare the two byte
            // arrays position by position and need equal lengths.
            if (addr.AddressFamily != maskOrEnd.AddressFamily)
            {
                throw new ArgumentOutOfRangeException("maskOrEnd", "Address families of addr and maskOrEnd must match.");
            }

            if (isMask)
            {
                _from = IPHelper.GetSubnetAddress(addr, maskOrEnd);
                _to = IPHelper.GetBroadcastAddress(addr, maskOrEnd);
            }
            else
            {
                _from = addr;
                _to = maskOrEnd;
                if (!IPHelper.VerifyIncreasingByteArray(_from.GetAddressBytes(), _to.GetAddressBytes()))
                {
                    IPAddress temp = _from;
                    _from = _to;
                    _to = temp;
                }
            }
        }

        /// <summary>
        /// Create IPAddressRange object with addr and CIDR format.
        /// </summary>
        /// <param name="addr">The base of the range.</param>
        /// <param name="cidrMask">The mask or end of ths range in CIDR format.</param>
        public IPAddressRange(IPAddress addr, String cidrMask)
        {
            if (null == addr)
            {
                throw new ArgumentNullException("from");
            }
            if (!VerifyStringNotNullOrEmptyOrBlank(cidrMask))
            {
                throw new ArgumentException("mask is invalid");
            }
            // GetMaskBytes returns null for a non-numeric prefix, and GetSubnetAddress then throws
            // ArgumentNullException. A prefix longer than the family allows gives a full mask.
            // Subnet and broadcast come out already ordered, so no swap is needed.
            Byte[] mask = IPHelper.GetMaskBytes(cidrMask, addr.AddressFamily);
            _from = IPHelper.GetSubnetAddress(addr.GetAddressBytes(), mask);
            _to = IPHelper.GetBroadcastAddress(addr.GetAddressBytes(), mask);
        }

        /// <summary>
        /// Returns an enumerator that iterates through the specific range.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            // foreach binds to this method by pattern, so the class need not implement
            // IEnumerable. Each call returns a fresh indexer, so separate loops over one range do
            // not share a position.
            return new IPAddressIndexer(this);
        }

        /// <summary>
        /// Gets the count of the IPAddresses in this range.
        /// </summary>
        public Decimal Count
        {
            get
            {
                if (0 == _count)
                {
                    Byte[] fromAddrBytes = _from.GetAddressBytes();
                    Byte[] toAddrBytes = _to.GetAddressBytes();

                    // IPv4
                    if (_from.AddressFamily == AddressFamily.InterNetwork)
                    {
                        UInt32 uFrom = 0;
                        UInt32 uTo = 0;
                        foreach (Byte temp in fromAddrBytes)
                        {
                            uFrom = uFrom << 8;
                            uFrom += temp;
                        }
                        foreach (Byte temp in toAddrBytes)
                        {
                            uTo = uTo << 8;
                            uTo += temp;
                        }

                        _count = ((Decimal)uTo - uFrom + 1);
                    }
                    // IPv6
                    else if (_from.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        UInt64 fromLow = 0;
                        UInt64 fromHigh = 0;
                        UInt64 toLow = 0;
                        UInt64 toHigh = 0;
                        // Bytes 0 to 7 form the high 64 bits and bytes 8 to 15 the low 64 bits,
                        // both big-endian.
                        for (Int32 j = 0; j < 16; j++)
                        {
                            if (8 > j)
                            {
                                fromHigh = fromHigh << 8;
                                fromHigh += fromAddrBytes[j];
                            }
                            else
                            {
                                fromLow = fromLow << 8;
                                fromLow += fromAddrBytes[j];
                            }
                        }
                        for (Int32 k = 0; k < 16; k++)
                        {
                            if (8 > k)
                            {
                                toHigh = toHigh << 8;
                                toHigh += toAddrBytes[k];
                            }
                            else
                            {
                                toLow = toLow << 8;
                                toLow += toAddrBytes[k];
                            }
                        }

                        // The count is the high difference times 2^64, plus the low difference,
                        // plus 1. When toLow is not above fromLow, the low part is subtracted as
                        // fromLow - toLow, so no UInt64 subtraction goes negative. Example: from
                        // low 5 to a high one greater with low 2 gives 2^64 - 3 + 1. A 0 returned
                        // here is not cached.
                        if (toHigh < fromHigh)
                            return 0;
                        else if (toLow > fromLow)
                            _count = (toLow - fromLow) + (toHigh - fromHigh) * 18446744073709551616m + 1;
                        else
                            _count = (toHigh - fromHigh) * 18446744073709551616m - (fromLow - toLow) + 1;
                    }
                }
                // For a family other than IPv4 or IPv6, _count stays 0 and is recomputed on every
                // read.
                return _count;
            }
        }

        /// <summary>
        /// False for null, empty or whitespace-only text.
        /// </summary>
        private static Boolean VerifyStringNotNullOrEmptyOrBlank(String strParam)
        {
            if ((null == strParam) || (String.Empty == strParam) || (0 == strParam.Trim().Length))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gets the start of the IPAddress range.
        /// </summary>
        public IPAddress From
        {
            get
            {
                return _from;
            }
        }

        /// <summary>
        /// Gets the end of the IPAddress range.
        /// </summary>
        public IPAddress To
        {
            get
            {
                return _to;
            }
        }
    }

    /// <summary>
    /// Class of IPAddress range iterator.
    /// </summary>
    public class IPAddressIndexer : System.Collections.IEnumerator
    {
        /// <summary>
        /// Null before the first MoveNext and after Reset.
        /// </summary>
        private IPAddress _current;
        private IPAddressRange _range;

        /// <summary>
        /// Create a new instance of IPAdderssIndexer.
        /// </summary>
        public IPAddressIndexer(IPAddressRange range)
        {
            _range = range;
        }

        /// <summary>
        /// Gets the current element in the range.
        /// </summary>
        public Object Current
        {
            get
            {
                // Throws until MoveNext has been called at least once.
                if (null != _current)
                {
                    return _current;
                }
                throw new InvalidOperationException("Iterator not current");
            }
        }

        /// <summary>
        /// Advances the enumerator to next element in the range.
        /// </summary>
        public Boolean MoveNext()
        {
            // The first call yields From itself, and each later call steps one address up.
            if (null != _current)
            {
                _current = IPHelper.GetNextIPAddress(_current);
            }
            else
            {
                _current = _range.From;
            }

            // True while the current address is at or below To, so To itself is visited.
            return IPHelper.VerifyIncreasingByteArray(_current.GetAddressBytes(), _range.To.GetAddressBytes());
        }

        /// <summary>
        /// Reset to where the iterator starts.
        /// </summary>
        public void Reset()
        {
            // The next MoveNext starts again at From.
            _current = null;
        }
    }
}
