using System;
using System.Collections.Generic;
using System.Linq;

namespace Seldelio.ZENDAVIK.Support
{
    /// <summary>
    /// Packs primitive values into byte lists and back, in little- or big-endian order, whatever
    /// the byte order of the host.
    /// </summary>
    public static class ByteStuffing
    {
        #region Types

        /// <summary>
        /// Byte order of a packed value.
        /// </summary>
        public enum Endian
        {
            LittleEndian,
            BigEndian
        }

        #endregion

        #region Primitive to bytes

        /// <summary>
        /// Packs a primitive value into its bytes, least significant byte first.
        /// </summary>
        public static List<byte> PrimitiveToLittleArray<T>(T value) where T : struct
        {
            List<byte> bytes = HostBytes(value);
            if (!BitConverter.IsLittleEndian)
            {
                bytes.Reverse();
            }
            return bytes;
        }

        /// <summary>
        /// Packs a primitive value into its bytes, most significant byte first.
        /// </summary>
        public static List<byte> PrimitiveToBigArray<T>(T value) where T : struct
        {
            List<byte> bytes = HostBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                bytes.Reverse();
            }
            return bytes;
        }

        #endregion

        #region Bytes to primitive

        /// <summary>
        /// Reads a primitive value of the given type from bytes stored least significant byte
        /// first.
        /// </summary>
        public static dynamic LittleArrayToPrimitive(this IEnumerable<byte> bytes, Type type)
        {
            byte[] arr = bytes.ToArray();
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(arr);
            }
            return FromHostBytes(arr, type);
        }

        /// <summary>
        /// Reads a primitive value of the given type from bytes stored most significant byte first.
        /// </summary>
        public static dynamic BigArrayToPrimitive(this IEnumerable<byte> bytes, Type type)
        {
            byte[] arr = bytes.ToArray();
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(arr);
            }
            return FromHostBytes(arr, type);
        }

        #endregion

        #region Word arrays

        /// <summary>
        /// Swaps the byte order of a 32-bit word.
        /// </summary>
        public static uint UIntEndianSwap(uint value)
        {
            return ((value & 0x000000FF) << 24) | ((value & 0x0000FF00) << 8) | ((value & 0x00FF0000) >> 8) | ((value & 0xFF000000) >> 24);
        }

        /// <summary>
        /// Reads a byte array as 32-bit words in the given byte order. A trailing part word is
        /// padded with zeros. Returns 0 on success, -1 when there is nothing to convert.
        /// </summary>
        public static int ByteArrayToUIntArray(ref byte[] source, ref uint[] destination, Endian endian)
        {
            if (source == null)
            {
                return -1;
            }

            destination = new uint[(source.Length + 3) / 4];
            for (int i = 0; i < destination.Length; i++)
            {
                byte[] word = new byte[4];
                Array.Copy(source, i * 4, word, 0, Math.Min(4, source.Length - (i * 4)));
                destination[i] = (endian == Endian.LittleEndian) ? LittleArrayToPrimitive(word, typeof(uint)) : BigArrayToPrimitive(word, typeof(uint));
            }
            return 0;
        }

        /// <summary>
        /// Writes 32-bit words into a byte array in the given byte order. Returns 0 on success, -1
        /// when there is nothing to convert.
        /// </summary>
        public static int UIntArrayToByteArray(ref uint[] source, ref byte[] destination, Endian endian)
        {
            if (source == null)
            {
                return -1;
            }

            List<byte> bytes = new List<byte>(source.Length * 4);
            foreach (uint word in source)
            {
                bytes.AddRange((endian == Endian.LittleEndian) ? PrimitiveToLittleArray(word) : PrimitiveToBigArray(word));
            }
            destination = bytes.ToArray();
            return 0;
        }

        #endregion

        #region Helpers

        private static List<byte> HostBytes<T>(T value) where T : struct
        {
            object o = value;
            switch (o)
            {
                case byte b: return new List<byte> { b };
                case sbyte sb: return new List<byte> { (byte)sb };
                case bool bl: return new List<byte> { (byte)(bl ? 1 : 0) };
                case short s: return BitConverter.GetBytes(s).ToList();
                case ushort us: return BitConverter.GetBytes(us).ToList();
                case int i: return BitConverter.GetBytes(i).ToList();
                case uint ui: return BitConverter.GetBytes(ui).ToList();
                case long l: return BitConverter.GetBytes(l).ToList();
                case ulong ul: return BitConverter.GetBytes(ul).ToList();
                case float f: return BitConverter.GetBytes(f).ToList();
                case double d: return BitConverter.GetBytes(d).ToList();
                case char c: return BitConverter.GetBytes(c).ToList();
                default: throw new ArgumentException("Not a primitive type: " + typeof(T).Name);
            }
        }

        private static dynamic FromHostBytes(byte[] arr, Type type)
        {
            if (type == typeof(byte)) return arr[0];
            if (type == typeof(sbyte)) return (sbyte)arr[0];
            if (type == typeof(bool)) return arr[0] != 0;
            if (type == typeof(short)) return BitConverter.ToInt16(arr, 0);
            if (type == typeof(ushort)) return BitConverter.ToUInt16(arr, 0);
            if (type == typeof(int)) return BitConverter.ToInt32(arr, 0);
            if (type == typeof(uint)) return BitConverter.ToUInt32(arr, 0);
            if (type == typeof(long)) return BitConverter.ToInt64(arr, 0);
            if (type == typeof(ulong)) return BitConverter.ToUInt64(arr, 0);
            if (type == typeof(float)) return BitConverter.ToSingle(arr, 0);
            if (type == typeof(double)) return BitConverter.ToDouble(arr, 0);
            if (type == typeof(char)) return BitConverter.ToChar(arr, 0);
            throw new ArgumentException("Not a primitive type: " + type.Name);
        }

        #endregion
    }
}
