/*
 * Parses an address range written as a single address, address/mask or address/prefix-length, and
 * tests IPv4 or IPv6 addresses against it. The constructor stores the network address already
 * ANDed with the mask, so matching, equality, hashing and sorting compare bytes directly. A parse
 * failure sets IsValid false rather than throwing, and the other members check that flag before
 * reading the byte arrays, which may be null or only partly filled for an invalid range.
 */
using System.Net;

namespace com.cydalix.pinsafe
{
    public class IPAddressRange : System.IComparable<IPAddressRange>
    {
        private readonly byte[] addressBytes;
        private readonly byte[] maskBytes;

        public IPAddressRange(string range)
        {
            if (string.IsNullOrEmpty(range))
            {
                IsValid = false;
                return;
            }

            IPAddress baseAddress;
            string[] parts = range.Split('/');
            if (!IPAddress.TryParse(parts[0], out baseAddress))
            {
                IsValid = false;
                return;
            }

            addressBytes = baseAddress.GetAddressBytes();
            // With no mask the range is a single host, and because every mask bit is set the
            // address is stored unmasked.
            if (parts.Length == 1)
            {
                // No explicit mask - exact IP match
                maskBytes = new byte[addressBytes.Length];

                // Should set all mask bytes to 0xff
                for (int i = 0; i < maskBytes.Length; i++)
                {
                    maskBytes[i] = 0xff;
                }
            }
            else
            {
                // A dot after the first character, or any colon, marks the suffix as an
                // address-form mask; anything else is read as a prefix length. A mask from a
                // different family than the address is rejected below.
                if (parts[1].IndexOf('.') > 0 || parts[1].IndexOf(':') >= 0)
                {
                    // Explicit mask
                    IPAddress parsedMask;
                    if (!IPAddress.TryParse(parts[1], out parsedMask))
                    {
                        IsValid = false;
                        return;
                    }

                    maskBytes = parsedMask.GetAddressBytes();
                    if (maskBytes.Length != addressBytes.Length)
                    {
                        IsValid = false;
                        return;
                    }
                }
                else
                {
                    // CIDR notation
                    int parsedMask;
                    // Negative prefixes are rejected. A prefix longer than the address, such as
                    // /40 on IPv4, fills every mask byte with 0xff.
                    if (!int.TryParse(parts[1], out parsedMask) || parsedMask < 0)
                    {
                        IsValid = false;
                        return;
                    }

                    // Work out the mask
                    int wholeBits = parsedMask >> 3;
                    int partBits = parsedMask & 0x07;
                    // Worked example: /20 on IPv4 gives wholeBits 2 and partBits 4. Bytes 0 and 1
                    // become 0xff, byte 2 gets its top four bits set (0xf0) and byte 3 stays 0,
                    // giving 255.255.240.0.
                    maskBytes = new byte[baseAddress.GetAddressBytes().Length];
                    for (int i = 0; i < wholeBits && i < maskBytes.Length; i++)
                    {
                        maskBytes[i] = 0xff;
                    }
                    if (wholeBits < maskBytes.Length && partBits != 0)
                    {
                        maskBytes[wholeBits] = 0x00;
                        int bit = 7;
                        while (partBits > 0)
                        {
                            maskBytes[wholeBits] |= (byte)(1 << bit);
                            bit--;
                            partBits--;
                        }
                    }
                    for (int i = wholeBits + 1; i < maskBytes.Length; i++)
                    {
                        maskBytes[i] = 0x00;
                    }
                }

                // Mask off the IP part
                for (int i = 0; i < maskBytes.Length; i++)
                {
                    addressBytes[i] = (byte)(addressBytes[i] & maskBytes[i]);
                }
            }

            IsValid = true;
        }

        public bool IsValid { get; private set; }

        /// <summary>
        /// Masks each candidate byte and compares it with the stored network address. Because a
        /// byte-count mismatch returns false, an IPv4 range never matches an IPv6 address, even an
        /// IPv4-mapped one.
        /// </summary>
        public bool Matches(IPAddress addr)
        {
            if (!IsValid || addr == null)
            {
                return false;
            }

            byte[] testBytes = addr.GetAddressBytes();
            if (testBytes.Length != addressBytes.Length)
            {
                return false;
            }
            for (int i = 0; i < testBytes.Length; i++)
            {
                byte maskedTestByte = (byte)(testBytes[i] & maskBytes[i]);
                if (maskedTestByte != addressBytes[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Unlike the Equals override, a null or invalid range on either side never counts as equal
        /// here.
        /// </summary>
        internal static bool Equals(IPAddressRange oldIP, IPAddressRange newIP)
        {
            if (oldIP == null || newIP == null || !oldIP.IsValid || !newIP.IsValid)
            {
                return false;
            }
            if (oldIP.addressBytes.Length != newIP.addressBytes.Length)
            {
                return false;
            }
            for (int i = 0; i < oldIP.addressBytes.Length; i++)
            {
                if (oldIP.addressBytes[i] != newIP.addressBytes[i] || oldIP.maskBytes[i] != newIP.maskBytes[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sorts invalid ranges first, then IPv4 before IPv6 (4 - 16 gives -12), then by network
        /// address and finally by mask, byte by byte. Past the validity checks the result is a raw
        /// difference, not just -1, 0 or 1.
        /// </summary>
        public int CompareTo(IPAddressRange other)
        {
            // For the sake of sorting, declare nulls as lower than anything else
            if (other == null)
            {
                return 1;
            }

            // Put all invalid ranges first
            if (!IsValid)
            {
                if (!other.IsValid)
                {
                    return 0;
                }
                return -1;
            }

            if (!other.IsValid)
            {
                return 1;
            }

            // Sort by address family first
            if (addressBytes.Length != other.addressBytes.Length)
            {
                return addressBytes.Length - other.addressBytes.Length;
            }

            // Sort by address
            for (int i = 0; i < addressBytes.Length; i++)
            {
                if (addressBytes[i] != other.addressBytes[i])
                {
                    return addressBytes[i] - other.addressBytes[i];
                }
            }

            // Sort by mask
            for (int i = 0; i < maskBytes.Length; i++)
            {
                if (maskBytes[i] != other.maskBytes[i])
                {
                    return maskBytes[i] - other.maskBytes[i];
                }
            }

            return 0;
        }

        /// <summary>
        /// All invalid ranges are equal to one another, which agrees with GetHashCode returning 0
        /// for each of them.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is IPAddressRange))
            {
                return false;
            }

            IPAddressRange other = (IPAddressRange)obj;
            if (!IsValid)
            {
                return !other.IsValid;
            }
            if (!other.IsValid)
            {
                return false;
            }

            if (addressBytes.Length != other.addressBytes.Length)
            {
                return false;
            }

            for (int i = 0; i < addressBytes.Length; i++)
            {
                if (addressBytes[i] != other.addressBytes[i])
                {
                    return false;
                }
                if (maskBytes[i] != other.maskBytes[i])
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            if (!IsValid)
            {
                return 0;
            }

            IPAddress addr = new IPAddress(addressBytes);
            IPAddress mask = new IPAddress(maskBytes);
            return addr.GetHashCode() ^ (mask.GetHashCode() << 2);
        }

        public override string ToString()
        {
            return !IsValid ? "" : new IPAddress(addressBytes) + "/" + new IPAddress(maskBytes);
        }
    }
}
