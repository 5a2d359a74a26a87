using System;

namespace Seldelio.ZENDAVIK.Support
{
    /// <summary>
    /// Extensions on arrays.
    /// </summary>
    public static class ArrayExtensions
    {
        /// <summary>
        /// Copies length elements starting at index into a new array.
        /// </summary>
        public static T[] SubArray<T>(this T[] data, int index, int length)
        {
            T[] result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }
    }
}
