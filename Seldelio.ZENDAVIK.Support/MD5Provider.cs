using System.IO;
using System.Security.Cryptography;

namespace Seldelio.ZENDAVIK.Support
{
    /// <summary>
    /// MD5 hashes of files and streams, as sent ahead of a transfer so the receiver can check it.
    /// </summary>
    public static class MD5Provider
    {
        /// <summary>
        /// The 16-byte MD5 hash of a stream, read from its current position to its end.
        /// </summary>
        public static byte[] HashStream(Stream stream)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(stream);
            }
        }

        /// <summary>
        /// The 16-byte MD5 hash of a file's contents.
        /// </summary>
        public static byte[] HashFile(string fileName)
        {
            using (FileStream fs = File.OpenRead(fileName))
            {
                return HashStream(fs);
            }
        }

        /// <summary>
        /// The 16-byte MD5 hash of count bytes of data from offset.
        /// </summary>
        public static byte[] HashBytes(byte[] data, int offset, int count)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(data, offset, count);
            }
        }
    }
}
