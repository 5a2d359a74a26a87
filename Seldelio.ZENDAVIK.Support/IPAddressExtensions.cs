using System.Net;

namespace Seldelio.ZENDAVIK.Support
{
    /// <summary>
    /// IPv4 address arithmetic.
    /// </summary>
    public static class IPAddressExtensions
    {
        /// <summary>
        /// The IPv4 address as a number, first octet most significant.
        /// </summary>
        public static uint ToUInt32(IPAddress address)
        {
            byte[] b = address.GetAddressBytes();
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }

        /// <summary>
        /// The IPv4 address of a number, first octet most significant.
        /// </summary>
        public static IPAddress FromUInt32(uint value)
        {
            return new IPAddress(new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }

        /// <summary>
        /// -1 when a comes before b, 0 when they are equal, 1 when a comes after b.
        /// </summary>
        public static int Compare(IPAddress a, IPAddress b)
        {
            return ToUInt32(a).CompareTo(ToUInt32(b));
        }

        /// <summary>
        /// The network address of address under mask.
        /// </summary>
        public static IPAddress GetNetworkAddress(IPAddress address, IPAddress mask)
        {
            return FromUInt32(ToUInt32(address) & ToUInt32(mask));
        }

        /// <summary>
        /// True when a and b have the same network address under mask.
        /// </summary>
        public static bool IsInSameSubnet(IPAddress a, IPAddress b, IPAddress mask)
        {
            return GetNetworkAddress(a, mask).Equals(GetNetworkAddress(b, mask));
        }
    }
}
