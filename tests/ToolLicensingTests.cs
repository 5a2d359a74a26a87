/*
 * Each test works on the ConfigToolLicenseKey value under the PVSG key, then builds a
 * LicenseHandler and checks what it reports: load result, summary reason, feature list and
 * privilege levels. The first test installs its handler on the static LicenseProvider. The refusal
 * test also reads the registry back to show nothing was stored. The challenge test decodes the
 * generated challenge and checks its XML attributes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;
using Seldelio.ZENDAVIK.Configuration.Tool;
using Seldelio.ZENDAVIK.Tools.Licensing;
using Xunit;

namespace Seldelio.ZENDAVIK.Tests
{
    /// <summary>
    /// The Configuration Tool's licence (016 LicenseHandler on 029 CommonLicense), with Mono's
    /// file-emulated registry moved to a temp folder.
    /// </summary>
    public class ToolLicensingTests
    {
        private const string PvsgKey = @"SOFTWARE\Seldelio\ECD\PVSG";
        private const string ValueName = "ConfigToolLicenseKey";

        /// <summary>
        /// The static constructor runs before any test touches Registry, so the variable is set
        /// before the first registry call. A value already set, such as the one ServiceFixture
        /// sets, is kept. The process id in the folder name keeps separate test processes apart.
        /// </summary>
        static ToolLicensingTests()
        {
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
            {
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "zendavik-registry-" + System.Diagnostics.Process.GetCurrentProcess().Id));
            }
        }

        /// <summary>
        /// The null check covers a missing key, and passing false to DeleteValue means an absent
        /// value does not throw, so this works on a fresh registry.
        /// </summary>
        private static void RemoveStoredKey()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PvsgKey, true))
            {
                key?.DeleteValue(ValueName, false);
            }
        }

        /// <summary>
        /// Returns null when either the key or the value is missing.
        /// </summary>
        private static object StoredKey()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PvsgKey, false))
            {
                return key?.GetValue(ValueName);
            }
        }

        [Fact]
        public void ToolStartsWithoutKeyUnlicensed()
        {
            RemoveStoredKey();

            // The handler is installed on the shared static provider, so any code reading
            // LicenseProvider.License sees this unlicensed state.
            LicenseProvider.License = new LicenseHandler();
            Assert.False(LicenseProvider.License.LoadLicense(null));

            Assert.True(string.IsNullOrEmpty(LicenseProvider.License.LicenseKey));
            Assert.Empty(LicenseProvider.License.GetFeatureList());
            CommonLicense.LicenseSummary summary = LicenseProvider.License.GetSummary();
            Assert.False(summary.IsLicensed);
            Assert.Equal("No licence key is installed.", summary.Reason);
            Assert.Empty(summary.Features);
            // With no key loaded, both features report the enum's default privilege level.
            Assert.Equal(default(CommonLicense.Feature.PrivilegeLevel), LicenseProvider.License.CheckFeature(LicenseHandler.Features.ViewConfig));
            Assert.Equal(default(CommonLicense.Feature.PrivilegeLevel), LicenseProvider.License.CheckFeature(LicenseHandler.Features.EditConfig));
        }

        [Fact]
        public void ChallengeNamesToolMachineAndFeatures()
        {
            string challenge = new LicenseHandler().GenerateChallenge();

            // The challenge is Base64 of UTF-8 XML, so decoding it exposes the tool id, name,
            // machine and features as attributes.
            XElement x = XElement.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(challenge)));
            Assert.Equal(Guid.Parse("77a9a630-e706-408c-8807-f7453453ece0"), (Guid)x.Attribute("Tool"));
            Assert.Equal("PVSG Configuration Tool", (string)x.Attribute("Name"));
            Assert.Equal(Environment.MachineName, (string)x.Attribute("Machine"));
            Assert.Equal(new[] { "View Configuration", "Edit Configuration" }, x.Elements("Feature").Select(f => (string)f.Attribute("Name")));
            Assert.Contains(Guid.Parse("604c90c9-605b-4b87-b3c4-ef80edf4d1dd"), x.Elements("Feature").Select(f => (Guid)f.Attribute("Id")));
        }

        [Fact]
        public void UnverifiableResponseIsRefusedWithReasonAndNotWritten()
        {
            // The key is created first so that the final null check shows no value was written,
            // not merely that the key is absent.
            using (Registry.LocalMachine.CreateSubKey(PvsgKey))
            {
            }
            RemoveStoredKey();
            var handler = new LicenseHandler();

            string body = "<License Tool=\"77a9a630-e706-408c-8807-f7453453ece0\" Holder=\"Anyone\">" +
                "<Feature Id=\"604c90c9-605b-4b87-b3c4-ef80edf4d1dd\" Name=\"Edit Configuration\" Level=\"Full\" /></License>";
            // A Base64 body and a 256-byte Base64 trailer joined by a dot give the shape of a
            // response. The test expects it to be refused with a reason naming the verification
            // key.
            string response = Convert.ToBase64String(Encoding.UTF8.GetBytes(body)) + "." + Convert.ToBase64String(new byte[256]);

            Assert.False(handler.LoadLicense(response));
            Assert.Contains("verification key", handler.GetSummary().Reason);
            Assert.Equal(CommonLicense.Feature.PrivilegeLevel.None, handler.CheckFeature(LicenseHandler.Features.EditConfig));

            // Text without that shape gets a different reason.
            Assert.False(handler.LoadLicense("not a licence"));
            Assert.Equal("The licence key is not a licence.", handler.GetSummary().Reason);

            Assert.Null(StoredKey());
        }
    }
}
