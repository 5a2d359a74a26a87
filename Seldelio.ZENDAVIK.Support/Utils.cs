using System;
using System.Collections.Generic;
using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support
{
    /// <summary>
    /// Small helpers shared by the suite: checksums, bus numbering and time conversion.
    /// </summary>
    public static partial class Utils
    {
        #region Checksums

        /// <summary>
        /// CRC-16/CCITT (polynomial 0x1021, initial value 0xFFFF) over count bytes of data from
        /// offset.
        /// </summary>
        public static ushort crc16(List<byte> data, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = ((crc & 0x8000) != 0) ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }

        #endregion

        #region Bus numbering

        /// <summary>
        /// The 1-based bus number of a single bus: bit n of the bus flags is bus n + 1. Returns
        /// false for Unknown or for a value that names more than one bus.
        /// </summary>
        public static bool TargetCANBusToBusNum(TargetCANBus bus, out int busNum)
        {
            busNum = 0;
            int mask = (int)bus;
            if (mask == 0 || (mask & (mask - 1)) != 0)
            {
                return false;
            }
            while (mask != 0)
            {
                busNum++;
                mask >>= 1;
            }
            return true;
        }

        /// <summary>
        /// The 1-based bus number of a single bus, or 0 when the value names no single bus.
        /// </summary>
        public static int TargetCANBusToBusNum(TargetCANBus bus)
        {
            int busNum;
            return TargetCANBusToBusNum(bus, out busNum) ? busNum : 0;
        }

        /// <summary>
        /// The bus for a 1-based bus number. Returns false, with Unknown, for a number that names
        /// no defined bus.
        /// </summary>
        public static bool BusNumToTargetCANBus(int busNum, out TargetCANBus bus)
        {
            bus = TargetCANBus.Unknown;
            if (busNum < 1 || busNum > 31 || !Enum.IsDefined(typeof(TargetCANBus), 1 << (busNum - 1)))
            {
                return false;
            }
            bus = (TargetCANBus)(1 << (busNum - 1));
            return true;
        }

        #endregion

        #region Time

        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The UTC time of a count of seconds since 1970-01-01.
        /// </summary>
        public static DateTime ConvertFromUnixTimestamp(ulong timestamp)
        {
            return UnixEpoch.AddSeconds(timestamp);
        }

        /// <summary>
        /// The count of whole seconds since 1970-01-01 UTC.
        /// </summary>
        public static ulong ConvertToUnixTimestamp(DateTime date)
        {
            return (ulong)Math.Floor((date.ToUniversalTime() - UnixEpoch).TotalSeconds);
        }

        #endregion
    }
}
