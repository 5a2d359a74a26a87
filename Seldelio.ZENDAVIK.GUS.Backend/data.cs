/*
 * Small holders that fill boot image fields from an unsigned array and split one 32-bit word into
 * DCD header fields.
 */
using Seldelio.ZENDAVIK.Support;
using System;

namespace Seldelio.ZENDAVIK.GUS.Backend
{
    public class BootData
    {
        public const int NUM_ITEMS = 3;

        public uint ImageStartAddress;
        public uint ImageSize;
        public uint PluginFlag;

        public BootData()
        {

        }
        public void FromArray(uint[] arr)
        {
            // An array shorter than NUM_ITEMS leaves all three fields unchanged, and items past
            // the third are ignored.
            if (arr.Length >= NUM_ITEMS)
            {
                ImageStartAddress = arr[0];
                ImageSize = arr[1];
                PluginFlag = arr[2];
            }
        }
    }

    public class DCDHeader
    {
        public byte Tag;
        public ushort Length;
        public byte Version;
        public DCDHeader()
        {

        }
        /// <summary>
        /// From the byte list ByteStuffing builds from x, byte 0 becomes Tag, bytes 1–2 become
        /// Length and byte 3 becomes Version.
        /// </summary>
        public void FromUInt(uint x)
        {
            var y = ByteStuffing.PrimitiveToBigArray<uint>(x);
            this.Tag = y[0];
            this.Length = (ushort)ByteStuffing.BigArrayToPrimitive(y.GetRange(1, 2), typeof(ushort));
            this.Version = y[3];
        }
    }
}
