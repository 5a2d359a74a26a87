namespace Seldelio.ZENDAVIK.Secure {
    using System;
    using System.IO;
    using System.Security.Cryptography;

    internal static class SymmetricCipher {

        private const int IV_SIZE = 16;

        #region Block encryption private methods


        /// <summary>
        /// Encrypts a byte array using a Symmetric Algorithm (Rijndael) CBC mode
        /// Adds the 16 byte initialization vector at the start of stream
        /// </summary>
        /// <param name="plainText">Byte array that represents the plain text input</param>
        /// <param name="key">Secret symmetric key</param>
        /// <returns>Byte array that contains the cipher text string</returns>
        internal static byte[] Encrypt(byte[] plainText, byte[] key) {
            // Key must be 16, 24 or 32 bytes; any other length makes this setter throw
            // CryptographicException, and so does the empty array that DeriveSymmetricKey returns
            // when its files are missing.
            using (var aes = new AesCryptoServiceProvider()) {
                aes.Key = key;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                // A fresh random IV for every call means the same input never gives the same
                // output, so the IV has to travel with the ciphertext.
                aes.GenerateIV();

                using (ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV)) {
                    // declare of crypto and memory streams
                    // crypto strean is used for data streaming
                    // memory is used to hold the result
                    using (var ms = new MemoryStream()) {
                        // The CryptoStream writes nothing to ms until data arrives, so the IV
                        // written straight to ms below lands in front of all cipher bytes.
                        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write)) {
                            using (var bw = new BinaryWriter(cs)) {
                                // add the IV to the stream first
                                ms.Write(aes.IV, 0, IV_SIZE);
                                // Create CryptoStream object to encrypt data using 
                                // the specific transform
                                bw.Write(plainText);
                                // Complete the encryption process
                                cs.FlushFinalBlock();
                                // Output is the 16-byte IV plus the input padded up to the next
                                // whole block, and PKCS7 always adds padding: 8 bytes in gives 16
                                // + 16 = 32 out, and 16 bytes in gives 16 + 32 = 48 out.
                                return ms.ToArray();
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Encrypts the file and writes the output to a file,
        /// introduces an Initialization vector at the beginning
        /// of the outputfile
        /// </summary>
        /// <param name="input"></param>
        /// <param name="key"></param>
        /// <param name="path"></param>
        internal static void EncryptToFile(Stream input, byte[] key, string path) {

            using (var aes = new AesCryptoServiceProvider()) {
                aes.Key = key;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                // The layout is the same as Encrypt: a plain 16-byte IV, then the CBC ciphertext.
                aes.GenerateIV();

                using (ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV)) {
                    // declare of crypto and file streams
                    // crypto strean is used for data streaming
                    // file is used to hold the result
                    using (var fs = File.Create(path)) {
                        using (var cs = new CryptoStream(fs, encryptor, CryptoStreamMode.Write)) {
                            int cnt = 0;
                            int num = 0;
                            /** First, write the IV to the output file (unencrypted) */
                            fs.Write(aes.IV, 0, IV_SIZE);
                            /** Iterate through input stream, encrypting it and writing it to the disk at the same time */
                            do {
                                byte[] buffer = new Byte[4096];
                                num = input.Read(buffer, 0, 4096);
                                // The final pass reads 0 bytes and writes 0 bytes, which changes
                                // nothing. The loop ends only when Read returns 0, so input must
                                // have an end.
                                cs.Write(buffer, 0, num);
                                cnt += num;
                            } while (num > 0);
                            // Complete the encryption process
                            cs.FlushFinalBlock();
                        }
                    }
                }
            }

        }


        /// <summary>
        /// The output layout matches EncryptToFile, but the bytes go at output's current position.
        /// The caller owns output, and it must be writable.
        /// </summary>
        internal static void EncryptToStream(Stream input, byte[] key, Stream output) {
            using (var aes = new AesCryptoServiceProvider()) {
                aes.Key = key;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.GenerateIV();

                using (ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV)) {
                    // crypto strean is used for data streaming,
                    // the output stream is left open for the caller
                    var cs = new CryptoStream(output, encryptor, CryptoStreamMode.Write);
                    int cnt = 0;
                    int num = 0;
                    /** First, write the IV to the output stream (unencrypted) */
                    output.Write(aes.IV, 0, IV_SIZE);
                    /** Iterate through input stream, encrypting it and writing it to the output at the same time */
                    do {
                        byte[] buffer = new Byte[4096];
                        num = input.Read(buffer, 0, 4096);
                        cs.Write(buffer, 0, num);
                        cnt += num;
                    } while (num > 0);
                    // Complete the encryption process
                    cs.FlushFinalBlock();
                }
            }
        }

        /// <summary>
        /// Decrypts a byte array using a Symmetric Algorithm (Rijndael) CBC mode
        /// </summary>
        /// <param name="cipherText">Byte array that represents the cipher text input</param>
        /// <param name="key">Secret symmetric key</param>
        /// <returns>Byte array that contains the plain text string</returns>
        internal static byte[] Decrypt(byte[] cipherText, byte[] key) {
            using (var aes = new AesCryptoServiceProvider()) {
                aes.Key = key;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                // Initialization vector
                var iv = new byte[IV_SIZE];
                // cipherText must hold at least 16 bytes, or BlockCopy throws. The first 16 bytes
                // are the IV written by the Encrypt methods.
                Buffer.BlockCopy(cipherText, 0, iv, 0, IV_SIZE);
                // Declare the crypto and memory streams
                using (var ms = new MemoryStream()) {
                    using (var cs = new CryptoStream(ms, aes.CreateDecryptor(aes.Key, iv), CryptoStreamMode.Write)) {
                        using (var bw = new BinaryWriter(cs)) {
                            // Write everything after the IV through the decryptor
                            bw.Write(cipherText, IV_SIZE, cipherText.Length - IV_SIZE);
                        }
                    }
                    // Disposing cs above flushes the final block and strips the padding, so
                    // ToArray must come after the using block ends. A wrong key or corrupt data
                    // shows up there as a CryptographicException. ToArray still works on a closed
                    // MemoryStream.
                    return ms.ToArray();
                }
            }
        }

        internal static void DecryptFromFile(string inputFile, out MemoryStream cipherStream, byte[] key) {

            using (FileStream fs2 = File.OpenRead(inputFile)) {
                using (var aes = new AesCryptoServiceProvider()) {
                    aes.Key = key;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    // Initialization vector
                    var iv = new byte[IV_SIZE];
                    // This reads the IV from the start of the file, so the file must begin with
                    // the IV itself and no header before it.
                    fs2.Read(iv, 0, IV_SIZE);
                    // Declare the crypto and memory streams
                    using (MemoryStream ms = cipherStream = new MemoryStream()) {
                        using (var cs = new CryptoStream(ms, aes.CreateDecryptor(aes.Key, iv), CryptoStreamMode.Write)) {
                            using (var bw = new BinaryWriter(cs)) {
                                int cnt = 0;
                                int num = 0;
                                /** Iterate through input stream, decrypting it and writing it to memory at the same time */
                                do {
                                    byte[] buffer = new Byte[4096];
                                    num = fs2.Read(buffer, 0, 4096);
                                    bw.Write(buffer, 0, num);
                                    cnt += num;
                                } while (num > 0);
                            }
                        }
                    }
                    // Disposing the streams above closed ms, so the caller gets a readable copy.
                    cipherStream = new MemoryStream(cipherStream.ToArray());
                }
            }
        }


        /// <summary>
        /// input must be positioned on the IV. The result stays open and positioned at its end, so
        /// a caller must seek to 0 before reading.
        /// </summary>
        internal static void DecryptFromStream(Stream input, out MemoryStream cipherStream, byte[] key) {
            using (var aes = new AesCryptoServiceProvider()) {
                aes.Key = key;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                // Initialization vector
                var iv = new byte[IV_SIZE];
                input.Read(iv, 0, IV_SIZE);
                // Declare the crypto and memory streams,
                // the memory stream is left open for the caller
                cipherStream = new MemoryStream();
                // cs and bw are not disposed, because disposing them would close cipherStream,
                // which is handed back to the caller.
                var cs = new CryptoStream(cipherStream, aes.CreateDecryptor(aes.Key, iv), CryptoStreamMode.Write);
                var bw = new BinaryWriter(cs);
                int cnt = 0;
                int num = 0;
                /** Iterate through input stream, decrypting it and writing it to memory at the same time */
                do {
                    byte[] buffer = new Byte[4096];
                    num = input.Read(buffer, 0, 4096);
                    bw.Write(buffer, 0, num);
                    cnt += num;
                } while (num > 0);
                // Complete the decryption process
                cs.FlushFinalBlock();
            }
        }
        #endregion

    }
}
