/*
 * Builds combined packages from PackageFixture's package and checks both outcomes. One test checks
 * refusal when the signing key file is missing or the source package fails verification. The other
 * reads a built package back and compares its files, id, version, password and config.xml with
 * what went in. OpenBehindSignature skips the file's first 128 bytes, decrypts the rest with the
 * fixture's AES key and loads it, and ConfigText reads config.xml out of the result.
 */
using System.IO;
using System.Linq;
using System.Text;
using Seldelio.ZENDAVIK.Config;
using Seldelio.ZENDAVIK.Secure;
using Seldelio.ZENDAVIK.Software.Secure;
using Seldelio.ZENDAVIK.Suppkg;
using Seldelio.ZENDAVIK.Support.Delegates;
using Xunit;

namespace Seldelio.ZENDAVIK.Tests
{
    /// <summary>
    /// Suppkg's combined package builder over PackageFixture's package (test keys, a $configFile
    /// step that transfers the configuration to config.xml).
    /// </summary>
    public class CombinedPackageTests : IClassFixture<PackageFixture>
    {
        private readonly PackageFixture fixture;

        public CombinedPackageTests(PackageFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Passed as the password callback: it sets present to false and returns null, so the build
        /// gets no password.
        /// </summary>
        private static string NoPassword(VerifyPasswordDelegate verify, out bool present)
        {
            present = false;
            return null;
        }

        private TargetSoftwarePackage OpenBehindSignature(string file)
        {
            MemoryStream zip;
            using (var fs = File.OpenRead(file))
            {
                // The first 128 bytes precede the encrypted body; decryption starts after them and
                // yields the package as an in-memory stream.
                fs.Seek(128, SeekOrigin.Begin);
                SymmetricCipher.DecryptFromStream(fs, out zip, fixture.AesKey);
            }
            var package = new TargetSoftwarePackage();
            // A failed load fails the test here rather than at a later file lookup.
            Assert.True(package.LoadPackageStream(zip));
            Assert.True(package.LoadConfiguration());
            return package;
        }

        private static string ConfigText(TargetSoftwarePackage package)
        {
            return Encoding.UTF8.GetString(((MemoryStream)package.FileFromPackage("config.xml", out long size)).ToArray());
        }

        [Fact]
        public void BuildIsRefusedWithoutSigningKeyOrVerifiablePackage()
        {
            string output = Path.Combine(fixture.Dir, "refused.pvsgx");
            string signingKey = Path.Combine(fixture.Dir, CombinedPackageBuilder.SIGNING_KEY_FILE);
            string reason;

            // No signing key file exists in fixture.Dir yet, so the refusal reason names that
            // file.
            Assert.False(CombinedPackageBuilder.BuildCombinedPackage(fixture.PackageFile, true, output, new TargetConfiguration(), NoPassword, out reason));
            Assert.Contains(CombinedPackageBuilder.SIGNING_KEY_FILE, reason);

            // Writes the signer's key including private parameters as the signing key file; the
            // finally deletes it so the other test never sees it.
            File.WriteAllText(signingKey, fixture.Signer.ToXmlString(true));
            try
            {
                // With the key present, the build still fails on the source package's signature
                // and leaves no output file.
                Assert.False(CombinedPackageBuilder.BuildCombinedPackage(fixture.PackageFile, true, output, new TargetConfiguration(), NoPassword, out reason));
                Assert.Contains("signature could not be verified", reason);
                Assert.False(File.Exists(output));
            }
            finally
            {
                File.Delete(signingKey);
            }
        }

        [Fact]
        public void CombinedPackageCarriesFilesAndConfiguration()
        {
            string first = Path.Combine(fixture.Dir, "first.pvsgx");
            string second = Path.Combine(fixture.Dir, "second.pvsgx");
            string key = fixture.Signer.ToXmlString(true);
            var config = new TargetConfiguration();
            config.GenerateTargetConfigurationFile(out MemoryStream expected);
            string reason;

            // MakeCombinedPackage takes a package the fixture has already opened and the key text
            // itself; reason is passed as the failure message.
            Assert.True(CombinedPackageBuilder.MakeCombinedPackage(fixture.OpenBehindSignature(), false, first, config, key, out reason), reason);
            TargetSoftwarePackage combined = OpenBehindSignature(first);
            // Sorting makes the check independent of the order in which the package lists its
            // files.
            Assert.Equal(new[] { "board.dtb", "config.xml", "rootfs.img", "u-boot.imx" }, combined.GetPackageFileNames().OrderBy(x => x));
            Assert.Equal(fixture.Files["rootfs.img"], ((MemoryStream)combined.FileFromPackage("rootfs.img", out long size)).ToArray());
            Assert.Equal(Encoding.UTF8.GetString(expected.ToArray()), ConfigText(combined));
            Assert.Equal("PVSG-CORE", combined.GetPackageId());
            Assert.Equal("2.4.1", combined.GetPackageVersionString());
            // The password check rejects a value that differs by one trailing character.
            Assert.True(combined.ValidatePackagePassword("open sesame"));
            Assert.False(combined.ValidatePackagePassword("open sesame!"));

            // A package that already holds the configuration keeps it unless overwriting is asked for.
            config.targetConfig.variantManager = new TargetConfiguration.ConfigurationTypes.VariantManager { lastSelectedVariant = "variant-42" };
            // combined already holds config.xml, so with overwriting off the build is refused, the
            // reason names that file, and no output is written.
            Assert.False(CombinedPackageBuilder.MakeCombinedPackage(combined, false, second, config, key, out reason));
            Assert.Contains("config.xml", reason);
            Assert.False(File.Exists(second));
            Assert.True(CombinedPackageBuilder.MakeCombinedPackage(combined, true, second, config, key, out reason), reason);
            TargetSoftwarePackage replaced = OpenBehindSignature(second);
            // Still four files after overwriting, so config.xml is replaced rather than added
            // twice, and it carries the new variant.
            Assert.Equal(4, replaced.GetPackageFileNames().Count);
            Assert.Contains("variant-42", ConfigText(replaced));
        }
    }
}
