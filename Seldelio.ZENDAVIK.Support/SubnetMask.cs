using System.Net;
using System.Net.Sockets;

namespace Seldelio.ZENDAVIK.Support
{
    /// <summary>
    /// IPv4 subnet masks and their host bit counts.
    /// </summary>
    public static class SubnetMask
    {
        /// <summary>
        /// True when mask is an IPv4 mask of contiguous one bits followed by zero bits.
        /// hostBitLength is the number of zero (host) bits, e.g. 8 for 255.255.255.0.
        /// </summary>
        public static bool Validate(IPAddress mask, out int hostBitLength)
        {
            hostBitLength = 0;
            if (mask == null || mask.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }
            uint value = IPAddressExtensions.ToUInt32(mask);
            while (hostBitLength < 32 && ((value >> hostBitLength) & 0x01) == 0)
            {
                hostBitLength++;
            }
            // Every bit above the host bits has to be set.
            for (int bit = hostBitLength; bit < 32; bit++)
            {
                if (((value >> bit) & 0x01) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The mask with hostBitLength zero bits at the bottom, e.g. 8 gives 255.255.255.0.
        /// </summary>
        public static IPAddress CreateByHostBitLength(int hostBitLength)
        {
            uint value = hostBitLength >= 32 ? 0 : (0xFFFFFFFF << hostBitLength);
            return IPAddressExtensions.FromUInt32(value);
        }
    }
}
