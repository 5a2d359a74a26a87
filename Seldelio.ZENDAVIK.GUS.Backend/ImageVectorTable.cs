/*
 * Mirrors an eight-word image vector table. FromArray loads the fields from a word array, and
 * UpdateParent writes them back over 32 bytes of a containing image at a given byte offset, each
 * field converted with PrimitiveToLittleArray. InitialBootstrap uses it to read the table, clear
 * its DCD pointer and write the table back into the image.
 */
using Seldelio.ZENDAVIK.Support;

namespace Seldelio.ZENDAVIK.GUS.Backend
{
    public class ImageVectorTable
    {
        public const int NUM_ELEMENTS = 8;
        public uint IvtHeader;
        public uint ImageStartAddr;
        public uint Reserved1;
        public uint DcdAddress;
        public uint BootData;
        public uint SelfAddr;
        public uint CommandSequenceFileAddr;
        public uint Reserved2;

        /// <summary>
        /// Arrays shorter than eight words are ignored and leave every field unchanged. Words
        /// beyond index 7 are never read.
        /// </summary>
        public void FromArray(uint[] arr)
        {
            if (arr.Length >= ImageVectorTable.NUM_ELEMENTS)
            {
                this.IvtHeader = arr[0];
                this.ImageStartAddr = arr[1];
                this.Reserved1 = arr[2];
                this.DcdAddress = arr[3];
                this.BootData = arr[4];
                this.SelfAddr = arr[5];
                this.CommandSequenceFileAddr = arr[NUM_ELEMENTS - 2];
                this.Reserved2 = arr[NUM_ELEMENTS - 1];
            }
        }

        /// <summary>
        /// Produces 32 bytes, four per field, in declaration order.
        /// </summary>
        private byte[] ToByteArray()
        {
            System.Collections.Generic.List<byte> bytes = new System.Collections.Generic.List<byte>();
            bytes.AddRange(ByteStuffing.PrimitiveToLittleArray(this.IvtHeader));
            bytes.AddRange(ByteStuffing.PrimitiveToLittleArray(this.ImageStartAddr));
            bytes.AddRange(ByteStuffing.PrimitiveToLittleArray(this.Reserved1));
            bytes.AddRange(ByteStuffing.PrimitiveToLittleArray(this.DcdAddress));
            bytes.AddRange(ByteStuffing.PrimitiveToLittleArray(this.BootData));
            bytes.AddRange(ByteStuffing.PrimitiveToLittleArray(this.SelfAddr));
            bytes.AddRange(ByteStuffing.PrimitiveToLittleArray(this.CommandSequenceFileAddr));
            bytes.AddRange(ByteStuffing.PrimitiveToLittleArray(this.Reserved2));
            return bytes.ToArray();
        }

        /// <summary>
        /// Overwrites arr in place from offset, and the reference itself is never reassigned. If
        /// fewer than 32 bytes remain, nothing is written and no error is reported.
        /// </summary>
        public void UpdateParent(ref byte[] arr, int offset)
        {
            // The table is written only when 32 bytes remain after offset.
            if (arr.Length - offset >= 8 * 4 /* NUM_ELEMENTS*sizeof(uint)*/)
            {
                foreach (byte b in this.ToByteArray())
                {
                    arr[offset++] = b;
                }
            }
        }
    }
}
