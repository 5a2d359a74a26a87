namespace Seldelio.ZENDAVIK.Software.Secure {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;
    using System.IO.Compression;

    using System.Security.Cryptography;
    using System.Reflection;
    using Seldelio.ZENDAVIK.Secure;

    /// <summary>
    /// Provides static methods to generate and
    /// open encrypted zip archives. The encryption
    /// key is added separately.
    /// </summary>
    public static class ArchivePackager {


        public const string KEY_FILE_EXTENSION = "pvsgkey";

        /// <summary>
        /// An RSA signature is as long as the key modulus, so 128 bytes matches a 1024-bit signing
        /// key. A shorter signature makes the Write at the end throw.
        /// </summary>
        const int SIGNATURE_LENGTH = 128;

        /// <summary>
        /// Builds an encrypted archive for distribution of target software
        /// </summary>
        /// <param name="package"></param>
        /// <param name="sourceFiles"></param>
        /// <param name="configFile"></param>
        /// <param name="secureSymmetricKeyFile"></param>
        /// <param name="protectingPublicKeyFile"></param>
        /// <param name="outputFile"></param>
        /// <param name="signingKey"></param>
        /// <returns></returns>
        public static bool MakePackage(TargetSoftwarePackage package, List<string> sourceFiles, string configFile, string secureSymmetricKeyFile, string   protectingPublicKeyFile, string outputFile, string signingKey){

            using (var ms = new MemoryStream()) {
                // first build the zip archive; 
                // the zip archive is built in a memory stream before being
                // encrypted.
                using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Create, true)) {
                    // build the entries
                    // add the additional files
                    foreach (string fileName in sourceFiles) {
                        // Missing source files are skipped silently. Entries keep only the file
                        // name, so two sources with the same name become two entries with the same
                        // name.
                        if(!File.Exists(fileName)){
                            continue;
                        }
                        ZipArchiveEntry entry = archive.CreateEntry(Path.GetFileName(fileName));
                        using (Stream cs = entry.Open()) {
                            using (BinaryWriter cw = new BinaryWriter(cs)) {
                                cw.Write(File.ReadAllBytes(fileName));
                            }
                        }
                    }
                    // the configuration file
                    if (File.Exists(configFile)) {
                        // The dotted entry names are fixed; whatever reads the package looks them
                        // up by these exact names.
                        ZipArchiveEntry config = archive.CreateEntry(".configuration");
                        using (Stream cs = config.Open()) {
                            using (BinaryWriter cw = new BinaryWriter(cs)) {
                                cw.Write(File.ReadAllBytes(configFile));
                            }
                        }
                    }

                    // the password hash
                    if (package.PackageSecurity != TargetSoftwarePackage.PackageSecurityTypes.None) {
                        switch (package.PackageSecurity) {
                            case TargetSoftwarePackage.PackageSecurityTypes.PasswordProtected:
                                ZipArchiveEntry pw = archive.CreateEntry(".password");
                                using (Stream cs = pw.Open()) {
                                    using (TextWriter cw = new StreamWriter(cs)) {
                                        cw.WriteLine(package.GetPasswordHash());
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }

                    // the version
                    ZipArchiveEntry  version = archive.CreateEntry(".version");
                    using (Stream cs = version.Open()) {
                        using (TextWriter cw = new StreamWriter(cs)) {
                            cw.WriteLine(package.GetPackageVersionString());
                        }
                    }
                }
                // encrypt the file
                using(FileStream fs = File.Open(outputFile, FileMode.Create, FileAccess.ReadWrite)){
                    ms.Seek(0, SeekOrigin.Begin);
                    // leave enough room for the signature verification which is added
                    // at the start of the file
                    fs.Seek(SIGNATURE_LENGTH,SeekOrigin.Begin);
                    SymmetricCipher.EncryptToStream(ms,DeriveSymmetricKey(secureSymmetricKeyFile,protectingPublicKeyFile),fs);
                    // sign the output file
                    System.Security.Cryptography.RSACryptoServiceProvider cryptoServiceProvider = new RSACryptoServiceProvider();
                    cryptoServiceProvider.FromXmlString(signingKey);
                    // After encrypting, the position is at the end of the file, so it must return
                    // to 128. The hash then covers exactly the IV and the ciphertext, which is the
                    // same range VerifySignatureFile hashes.
                    fs.Seek(SIGNATURE_LENGTH, SeekOrigin.Begin);
                    byte[] sig = SignData(cryptoServiceProvider, fs, "SHA512");
                    fs.Seek(0, SeekOrigin.Begin);
                    // The signature goes in the reserved header last, because it depends on every
                    // byte after it.
                    fs.Write(sig, 0, SIGNATURE_LENGTH);
                }
            }


            // This always returns true; failures surface as exceptions instead.
            return true;
        }


        #region Security Code

        /// <summary>
        /// Signs a stream using the key provided. 
        /// </summary>
        /// <param name="rsaEncryptor"></param>
        /// <param name="stream"></param>
        /// <param name="halg"></param>
        /// <returns></returns>
        private static byte[] SignData(System.Security.Cryptography.RSACryptoServiceProvider rsaEncryptor, Stream stream, object halg) {
            // Compute a hash of the data in the specified stream,
            // then compile the hash as a signature using the supplied RSA key pair (with public and private keys). 
            System.Security.Cryptography.HashAlgorithm hashAlgorithm = (System.Security.Cryptography.HashAlgorithm)System.Security.Cryptography.CryptoConfig.CreateFromName((string)halg);
            // ComputeHash reads from the current position to the end, so the caller sets the
            // position first.
            byte[] hash = hashAlgorithm.ComputeHash(stream);
            return rsaEncryptor.SignHash(hash, System.Security.Cryptography.CryptoConfig.MapNameToOID((string)halg));
        }

        /// <summary>
        /// Uses the public key provided to check a signature provided 
        /// with an encrypted file
        /// </summary>
        /// <param name="rsaEncryptor"></param>
        /// <param name="stream"></param>
        /// <param name="halg"></param>
        /// <param name="signature"></param>
        /// <returns></returns>
        private static bool VerifyData(System.Security.Cryptography.RSACryptoServiceProvider rsaEncryptor, Stream stream, object halg, byte[] signature) {
            System.Security.Cryptography.HashAlgorithm hashAlgorithm = (System.Security.Cryptography.HashAlgorithm)System.Security.Cryptography.CryptoConfig.CreateFromName((string)halg);
            byte[] hash = hashAlgorithm.ComputeHash(stream);
            return rsaEncryptor.VerifyHash(hash, System.Security.Cryptography.CryptoConfig.MapNameToOID((string)halg), signature);
        }

        /// <summary>
        /// Checks the signature at the start of the encrypted file
        /// using the embedded public key
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static bool VerifySignatureFile(string fileName) {
            using (Stream pubStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Seldelio.ZENDAVIK.Software.Secure.Resources.Secure.secure_signing_public_key.txt")) {
                using (StreamReader t = new StreamReader(pubStream)) {
                    using (FileStream s = File.OpenRead(fileName)) {
                        byte[] sig = new byte[SIGNATURE_LENGTH];
                        // After this read the stream is at offset 128, so only the IV and the
                        // ciphertext are hashed. A file shorter than 128 bytes leaves the rest of
                        // sig zeroed, and verification then fails.
                        int rv = s.Read(sig, 0, SIGNATURE_LENGTH);
                        System.Security.Cryptography.RSACryptoServiceProvider cryptoServiceProvider = new RSACryptoServiceProvider();
                        cryptoServiceProvider.FromXmlString(t.ReadToEnd());
                        return VerifyData(cryptoServiceProvider, s, "SHA512", sig);
                    }
                }
            }
        }


        public static void Test() {
            byte[] k = new byte[32];
            byte[] plainText = { 1, 2, 3, 4, 5, 6, 7, 8 };
            byte[] cipher = SymmetricCipher.Encrypt(plainText, k);
            byte[] plainText2 = SymmetricCipher.Decrypt(cipher, k);
            bool same = plainText.SequenceEqual(plainText2);
        }

        #endregion

        #region Package open methods

        public static bool OpenPackage(string packageFile, string secureSymmetricKeyFile,
            string protectingPublicKeyFile, out System.IO.MemoryStream  packageStream,out int packageStreamDataStart) {

            string keyStoreDir = GetKeyStoreDir();
            //derive the path from the names provided
            secureSymmetricKeyFile = Path.Combine(keyStoreDir, secureSymmetricKeyFile);
            // Path.Combine returns the second path unchanged when it is rooted. So
            // DeriveSymmetricKey can combine these already-combined paths again and get the same
            // result, as long as the KeyStore value is an absolute path.
            protectingPublicKeyFile = Path.Combine(keyStoreDir, protectingPublicKeyFile);
            bool success = false;
            // do the signature verification first
            if (File.Exists(packageFile) && File.Exists(secureSymmetricKeyFile)
                && File.Exists(protectingPublicKeyFile) && VerifySignatureFile(packageFile)) {
                using (FileStream fs = File.OpenRead(packageFile)) {
                    fs.Seek(SIGNATURE_LENGTH, SeekOrigin.Begin);
                    // Decryption starts at offset 128, just past the signature, where the IV is.
                    SymmetricCipher.DecryptFromStream(fs, out packageStream,DeriveSymmetricKey(secureSymmetricKeyFile, protectingPublicKeyFile));
                    fs.Seek(0, SeekOrigin.Begin);
                    // This is always 0: the returned stream holds only the decrypted zip bytes,
                    // with no header in front.
                    packageStreamDataStart = 0;
                    success = true;
                }
            } else {
                // The out parameters must be assigned on every path, so a failure returns an empty
                // stream together with false.
                packageStream = new MemoryStream();
                packageStreamDataStart = 0;
            }
            return success;  
        }

        private static string GetKeyStoreDir() {
            return Support.PVSGRegistry.LookupRegValueData("KeyStore") as string;
        }


        private static byte[] DeriveSymmetricKey(string secureSymmetricKeyFile, string protectingKeyFile) {
            byte[] key = new byte[0];
            string keyStoreDir  = GetKeyStoreDir();
            //derive the path from the names provided
            secureSymmetricKeyFile = Path.Combine(keyStoreDir,secureSymmetricKeyFile);
            protectingKeyFile = Path.Combine(keyStoreDir, protectingKeyFile);
            if (File.Exists(secureSymmetricKeyFile) && File.Exists(protectingKeyFile)) {
                RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider();
                rsaCryptoServiceProvider.FromXmlString(File.ReadAllText(protectingKeyFile));
                // The key file holds the RSA-encrypted symmetric key as Base64. false selects
                // PKCS#1 v1.5 padding, so the protecting key XML must include the private part.
                key = rsaCryptoServiceProvider.Decrypt(Convert.FromBase64String(File.ReadAllText(secureSymmetricKeyFile)),false);

            }
            // This returns an empty array when either file is missing, and the cipher then throws
            // when it sets the key.
            return key;
        }
        #endregion
    }
}
