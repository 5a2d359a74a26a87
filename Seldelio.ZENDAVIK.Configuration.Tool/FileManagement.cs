/*
 * Encrypts a stream to a file, and decrypts such a file back, with AES in CBC mode and PKCS7
 * padding. The file holds the random 16-byte IV in plain form followed by the ciphertext. Both
 * methods must be given the same key, and it must be a valid AES key size.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using Seldelio.ZENDAVIK.Config;

namespace Seldelio.ZENDAVIK.Configuration.Tool
{
    static class FileManagement
    {
        const int IV_SIZE = 16;
        internal static void EncryptToFile( Stream input, byte[] key, string path )
        {
#region internal static void EncryptToFile( Stream input, byte[] key, string path )===
            using( AesCryptoServiceProvider sa = new AesCryptoServiceProvider() )
            {
                sa.Key = key;
                sa.Mode = CipherMode.CBC;
                sa.Padding = PaddingMode.PKCS7;

                // A fresh IV for each file makes equal inputs encrypt differently. The IV need not
                // be secret, so it is stored in the clear.
                sa.GenerateIV();
                using( ICryptoTransform ct = sa.CreateEncryptor( sa.Key, sa.IV ) )
                using( FileStream fs = File.Create( path ) )
                using( CryptoStream cs = new CryptoStream( fs, ct, CryptoStreamMode.Write ) )
                {
                    int totalRead = 0;
                    int bytesRead = 0;

                    // Written straight to the file stream before any data passes through cs, so
                    // the IV precedes the ciphertext, as DecryptFromFile expects.
                    fs.Write( sa.IV, 0, IV_SIZE ); // Write out the IV
                    byte[] buffer;
                    do
                    {
                        buffer = new byte[4 * 1024];
                        bytesRead = input.Read( buffer, 0, 4 * 1024 );
                        cs.Write( buffer, 0, bytesRead );
                        totalRead += bytesRead;
                    } while( bytesRead > 0 );
                    // Adds the padding. For example, 100 bytes of input give a 16-byte IV plus 112
                    // bytes of ciphertext, and empty input still gives one 16-byte block.
                    cs.FlushFinalBlock();
                }
            }
#endregion
        }
        internal static void DecryptFromFile( string inputFile, out MemoryStream cipherStream, byte[] key )
        {
#region internal static void DecryptFromFile( string inputFile, out MemoryStream cipherStream, byte[] key )===
            using( FileStream fs = File.OpenRead( inputFile ) )
            using( AesCryptoServiceProvider sa = new AesCryptoServiceProvider() )
            {
                sa.Key = key;
                sa.Mode = CipherMode.CBC;
                sa.Padding = PaddingMode.PKCS7;

                // Get the IV from the stream
                byte[] IV = new byte[IV_SIZE];
                fs.Read( IV, 0, IV_SIZE );

                cipherStream = new MemoryStream();
                // cs and bw are not disposed, because disposing them would also close
                // cipherStream. The caller receives the decrypted bytes with the stream positioned
                // at the end, so it must rewind before reading.
                CryptoStream cs = new CryptoStream( cipherStream, sa.CreateDecryptor( sa.Key, IV ), CryptoStreamMode.Write );
                BinaryWriter bw = new BinaryWriter( cs );

                int totalRead = 0;
                int bytesRead = 0;

                byte[] buffer;
                do
                {
                    buffer = new byte[4 * 1024];
                    bytesRead = fs.Read( buffer, 0, 4 * 1024 );
                    bw.Write( buffer, 0, bytesRead );
                    totalRead += bytesRead;
                } while( bytesRead > 0 );
                // Removes the padding. A wrong key or a damaged file usually fails here with a
                // CryptographicException.
                cs.FlushFinalBlock();
            }
#endregion
        }
    }
}
