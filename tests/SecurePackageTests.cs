/*
 * Builds one encrypted, signed software package in a temporary directory from keys the test
 * generates itself. It points the registry key store value at that directory and then tests the
 * package from two sides. Through the normal loader the package must be refused, because the
 * signing key is not one the loader accepts. Through OpenBehindSignature, which skips the
 * signature and decrypts with the fixture's own key, its configuration, files, sequences, password
 * and lock properties can be read. The fixture is built once for the test class, and its Dispose
 * restores the previous registry value and deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Seldelio.ZENDAVIK.Secure;
using Seldelio.ZENDAVIK.Software.Secure;
using Seldelio.ZENDAVIK.Support.Types;
using Xunit;
using Sequence = Seldelio.ZENDAVIK.Software.Secure.TargetSoftwarePackage.UpdateSequence;

namespace Seldelio.ZENDAVIK.Tests
{
    /// <summary>
    /// A package made by ArchivePackager.MakePackage with the test's own keys in a key store the
    /// registry points at. The package's signing key is the test's, not the product's, so the
    /// package cannot be verified and must not open.
    /// </summary>
    public sealed class PackageFixture : IDisposable
    {
        /// <summary>
        /// Lists two LockProperty entries under the same name, with values 1001 and 1002. The
        /// Update stage holds six elements, and the third one is a conditional Command with its own
        /// return code, wait time and timeout.
        /// </summary>
        public const string CONFIGURATION =
            "<TargetSoftwarePackage Id=\"PVSG-CORE\">" +
            "<LockProperties><LockProperty Name=\"FinalSAPNumber\" Value=\"1001\" /><LockProperty Name=\"FinalSAPNumber\" Value=\"1002\" /></LockProperties>" +
            "<Bootstrap>" +
            "<Element Action=\"Bootloader\" LocalFile=\"u-boot.imx\" Percentage=\"10\" />" +
            "<Element Action=\"DeviceTree\" LocalFile=\"board.dtb\" PhysicalAddress=\"0x83000000\" Percentage=\"5\" />" +
            "<Element Action=\"Flash\" Percentage=\"5\" />" +
            "</Bootstrap>" +
            "<Update>" +
            "<Element Action=\"WaitForUpdateDevice\" Timeout=\"20000\" Percentage=\"5\" />" +
            "<Element Action=\"ChangeDirectory\" Directory=\"/tmp\" Timeout=\"1000\" />" +
            "<Element Action=\"Command\" Command=\"flash-all\" ConditionProperty=\"KeepData\" ConditionCommand=\"flash-core\" ExpectedReturnCode=\"3\" PreWaitTime=\"250\" Timeout=\"60000\" Percentage=\"50\" />" +
            "<Element Action=\"FileTransfer\" LocalFile=\"$configFile\" TargetDirectory=\"/etc\" TargetFileName=\"config.xml\" />" +
            "<Element Action=\"PipeFile\" LocalFile=\"rootfs.img\" Command=\"dd of=/dev/mmcblk0p2\" Percentage=\"25\" />" +
            "<Element Action=\"ResetToRun\" />" +
            "</Update>" +
            "</TargetSoftwarePackage>";

        public readonly string Dir;
        public readonly string PackageFile;
        /// <summary>
        /// Fixed at 32 bytes and filled from a seeded generator, so every run uses the same
        /// symmetric key.
        /// </summary>
        public readonly byte[] AesKey = new byte[32];
        public readonly RSACryptoServiceProvider Signer = new RSACryptoServiceProvider(1024);
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Holds any KeyStore value that was present before, so Dispose can put it back.
        /// </summary>
        private readonly string previousKeyStore;

        public PackageFixture()
        {
            Dir = Path.Combine(Path.GetTempPath(), "pkgtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);

            // The key store: the symmetric key, RSA-encrypted with the protecting key.
            new Random(7).NextBytes(AesKey);
            using (var protecting = new RSACryptoServiceProvider(1024))
            {
                File.WriteAllText(Path.Combine(Dir, TargetSoftwarePackage.PROTECTING_KEY_FILE), protecting.ToXmlString(true));
                // Encrypt with false uses PKCS#1 v1.5 padding; the encrypted key is stored as
                // Base64 text next to the private protecting key.
                File.WriteAllText(Path.Combine(Dir, TargetSoftwarePackage.SECURE_SYMMETRIC_KEY_FILE), Convert.ToBase64String(protecting.Encrypt(AesKey, false)));
            }
            // Mono keeps HKLM in files shared by every process on the machine; a private store
            // keeps parallel runs apart (it takes effect when nothing read HKLM before).
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "pkgtest-registry-" + Guid.NewGuid().ToString("N")));
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Seldelio\ECD\PVSG"))
            {
                previousKeyStore = key.GetValue("KeyStore") as string;
                key.SetValue("KeyStore", Dir);
            }

            var rnd = new Random(11);
            foreach (var name in new[] { "u-boot.imx", "board.dtb", "rootfs.img" })
            {
                // Sizes differ by the name's length: "u-boot.imx" gives 3010 bytes and "board.dtb"
                // gives 3009.
                var data = new byte[3000 + name.Length];
                rnd.NextBytes(data);
                Files[name] = data;
                File.WriteAllBytes(Path.Combine(Dir, name), data);
            }
            string config = Path.Combine(Dir, "package.xml");
            File.WriteAllText(config, CONFIGURATION);

            var package = new TargetSoftwarePackage { PackageVersion = "2.4.1" };
            // The maker's tooling protects packages; here the hash goes straight into the package.
            package.PackageSecurity = TargetSoftwarePackage.PackageSecurityTypes.PasswordProtected;
            // The stored hash is the Base64 text of SHA-256 over the UTF-8 bytes of "open sesame";
            // it is set through reflection because the field is not public.
            using (var sha = SHA256.Create())
                typeof(TargetSoftwarePackage).GetField("passwordHash", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .SetValue(package, Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes("open sesame"))));
            PackageFile = Path.Combine(Dir, "core.pkg");
            // The package is signed with Signer's private key, which is what leaves it
            // unverifiable for the normal loader.
            ArchivePackager.MakePackage(package, Files.Keys.Select(n => Path.Combine(Dir, n)).ToList(), config,
                TargetSoftwarePackage.SECURE_SYMMETRIC_KEY_FILE, TargetSoftwarePackage.PROTECTING_KEY_FILE, PackageFile, Signer.ToXmlString(true));
        }

        public void Dispose()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Seldelio\ECD\PVSG"))
            {
                // DeleteValue with false does not throw when the value is missing.
                if (previousKeyStore != null)
                    key.SetValue("KeyStore", previousKeyStore);
                else
                    key.DeleteValue("KeyStore", false);
            }
            // Errors while deleting are ignored, so that leftover files do not make the fixture
            // fail.
            try { Directory.Delete(Dir, true); } catch { }
        }

        /// <summary>
        /// The layer behind the signature check: the package decrypted from offset 128 the way
        /// OpenPackage does it, with the test's own copy of the symmetric key.
        /// </summary>
        public TargetSoftwarePackage OpenBehindSignature()
        {
            MemoryStream zip;
            using (var fs = File.OpenRead(PackageFile))
            {
                // The first 128 bytes hold the signature, the size of one signature from a
                // 1024-bit RSA key, and the cipher text starts after them.
                fs.Seek(128, SeekOrigin.Begin);
                SymmetricCipher.DecryptFromStream(fs, out zip, AesKey);
            }
            var package = new TargetSoftwarePackage();
            // Both loads are asserted so that a test fails here, and not later on a null package.
            Assert.True(package.LoadPackageStream(zip));
            Assert.True(package.LoadConfiguration());
            return package;
        }
    }

    public class SecurePackageTests : IClassFixture<PackageFixture>
    {
        private readonly PackageFixture fixture;

        public SecurePackageTests(PackageFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void UnverifiablePackageIsRefused()
        {
            // Everything OpenPackage needs is present except a way to verify the signature.
            Assert.Equal(fixture.Dir, Support.PVSGRegistry.LookupRegValueData("KeyStore"));
            // Checks that the key store and the file are in place, so a refusal below can only
            // come from the signature check.
            Assert.True(File.Exists(fixture.PackageFile));

            var package = new TargetSoftwarePackage();
            Assert.False(package.LoadSoftwarePackage(fixture.PackageFile));
            Assert.False(package.LoadConfiguration());
            // After a refused load, no configuration loads and no file can be read from the
            // package.
            Assert.Null(package.FileFromPackage("u-boot.imx", out long size));
        }

        [Fact]
        public void MadePackageIsSignedOverItsCipherText()
        {
            byte[] file = File.ReadAllBytes(fixture.PackageFile);
            // The signature covers SHA-512 over everything after the first 128 bytes, that is,
            // over the cipher text only.
            byte[] hash = SHA512.Create().ComputeHash(file, 128, file.Length - 128);
            Assert.True(fixture.Signer.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA512"), file.Take(128).ToArray()));
        }

        [Fact]
        public void PackageBehindSignatureGivesItsContents()
        {
            TargetSoftwarePackage package = fixture.OpenBehindSignature();

            Assert.Equal("PVSG-CORE", package.GetPackageId());
            Assert.Equal("2.4.1", package.GetPackageVersionString());
            Assert.Equal(TargetSoftwarePackage.PackageSecurityTypes.PasswordProtected, package.PackageSecurity);
            // Password matching is exact: a trailing character or null is rejected.
            Assert.False(package.ValidatePackagePassword("open sesame!"));
            Assert.False(package.ValidatePackagePassword(null));
            Assert.True(package.ValidatePackagePassword("open sesame"));

            Stream rootfs = package.FileFromPackage("rootfs.img", out long size);
            Assert.Equal(fixture.Files["rootfs.img"].Length, size);
            // The file's data must come back byte for byte, and its reported size must equal the
            // source length.
            Assert.Equal(fixture.Files["rootfs.img"], ((MemoryStream)rootfs).ToArray());
            Assert.Null(package.FileFromPackage("missing.bin", out size));

            var boot = package.GetUpdateSequence(Sequence.Stage.Bootstrap);
            Assert.Equal("Bootloader DeviceTree Flash", string.Join(" ", boot.Select(e => e.BootstrapAction)));
            // The hexadecimal attribute text is parsed into the numeric value 0x83000000.
            Assert.Equal(0x83000000u, boot[1].PhysicalAddress);

            var update = package.GetUpdateSequence(Sequence.Stage.Update);
            // All six Update elements are present and in document order, so the conditional
            // Command is at index 2.
            Assert.Equal(6, update.Count);
            var command = update[2];
            Assert.Equal(Sequence.SequenceElement.ActionUpdate.Command, command.UpdateAction);
            Assert.True(command.IsCommandConditional);
            Assert.Equal("flash-core", command.ConditionCommand);
            Assert.Equal(3, command.ExpectedReturnCode);
            Assert.Equal(250u, command.PreWaitTime);
            Assert.Equal(60000u, command.Timeout);
            // The ChangeDirectory element has no ConditionProperty, so it is not conditional.
            Assert.False(update[1].IsCommandConditional);
        }

        [Fact]
        public void LockPropertiesAcceptOnlyListedTargets()
        {
            TargetSoftwarePackage package = fixture.OpenBehindSignature();

            // Any one of the listed values is accepted: 1002 passes although 1001 is listed first.
            Assert.True(package.ValidatePackageLockProperties(new ProductIdData { FinalSAPNumber = "1002" }));
            Assert.False(package.ValidatePackageLockProperties(new ProductIdData { FinalSAPNumber = "1003" }));
            Assert.False(package.ValidatePackageLockProperties(null));
        }

        [Fact]
        public void DecryptFromFileGivesAReadableStream()
        {
            byte[] plain = Encoding.ASCII.GetBytes("the quick brown fox jumps over the lazy dog");
            string path = Path.Combine(fixture.Dir, "cipher.bin");
            File.WriteAllBytes(path, SymmetricCipher.Encrypt(plain, fixture.AesKey));

            SymmetricCipher.DecryptFromFile(path, out MemoryStream result, fixture.AesKey);
            Assert.True(result.CanRead);
            // The phrase is 43 bytes, so ReadBytes(100) returns exactly the plaintext only if the
            // stream starts at position 0 and ends with it.
            Assert.Equal(plain, new BinaryReader(result).ReadBytes(100));
        }
    }
}
