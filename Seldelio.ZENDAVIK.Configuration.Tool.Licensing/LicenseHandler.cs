using Seldelio.ZENDAVIK.Tools.Licensing;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Seldelio.ZENDAVIK.Configuration.Tool
{
    /// <summary>
    /// Handle all operations related to licensing and verifying the tool key against a license file.
    /// </summary>
    public class LicenseHandler : ILicenceProviderInterface
    {
        /// <summary>
        /// Unique ID for the tool. Generated once, then hardcoded.
        /// </summary>
        private static readonly Guid ToolIdentifier = Guid.Parse("77a9a630-e706-408c-8807-f7453453ece0");

        /// <summary>
        /// Feature definitions for licensing. List our features, and then generate guids for each. These guids must match entries in the license file,
        /// and the guids are permanently baked into the tool, so don't change them once they're defined. Add new features if we add new things.
        /// </summary>
        private static readonly Dictionary<Guid, FeatureData> FeatureLookup = new Dictionary<Guid, FeatureData>()
            {
                { Guid.Parse("e445fcf8-9ff6-4535-8129-66a0535a2301"), new FeatureData() { Feature = Features.ViewConfig, FriendlyName = "View Configuration" } },
                { Guid.Parse("604c90c9-605b-4b87-b3c4-ef80edf4d1dd"), new FeatureData() { Feature = Features.EditConfig, FriendlyName = "Edit Configuration" } },
            };

        /// <summary>
        /// Pairs a licensed feature guid with its enum value and the name used in challenges.
        /// </summary>
        public class FeatureData
        {
            public Features Feature;
            public string FriendlyName;
        }

        public enum Features
        {
            ViewConfig,
            EditConfig
        }

        /// <summary>
        /// Key variable that stores the license and ultimately gets included in the report.
        /// </summary>
        private string licenseKey;

        private const string LICENSE_KEY_NAME = "ConfigToolLicenseKey";

        private CommonLicense license;

        private Dictionary<Features, CommonLicense.Feature.PrivilegeLevel> featureTable;

        public bool ProviderValid()
        {
            // There are no cases when the config tool will cease to function
            return true;
        }

        /// <summary>
        /// Pull the stored license from the machine
        /// </summary>
        /// <returns></returns>
        public bool ReadLicenseKey()
        {
            try
            {
                // The view follows OS bitness, so a 32-bit process on a 64-bit OS still reads the
                // 64-bit registry view rather than the redirected one.
                if (Environment.Is64BitOperatingSystem)
                {
                    using (var keyBase = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                    {
                        // If the subkey is missing, OpenSubKey returns null and GetValue throws.
                        // That lands in the catch, which sets licenseKey to empty and returns
                        // false.
                        using (var key = keyBase.OpenSubKey(@"SOFTWARE\Seldelio\ECD\PVSG", false))
                        {
                            // A missing or non-string value gives a null licenseKey, yet still
                            // returns true.
                            licenseKey = key.GetValue(LICENSE_KEY_NAME) as string;
                            return true;
                        }
                    }
                }
                else
                {
                    using (var keyBase = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                    {
                        using (var key = keyBase.OpenSubKey(@"SOFTWARE\Seldelio\ECD\PVSG", false))
                        {
                            licenseKey = key.GetValue(LICENSE_KEY_NAME) as string;
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // Not reporting this exception to hide it from the user
            }
            licenseKey = string.Empty;
            return false;
        }

        /// <summary>
        /// Write the current license to the registry
        /// </summary>
        /// <returns></returns>
        public bool WriteLicenseKey()
        {
            try
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    using (var keyBase = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                    {
                        // Opening an HKLM subkey for writing usually needs elevated rights. Denial
                        // is caught and returns false.
                        using (var key = keyBase.OpenSubKey(@"SOFTWARE\Seldelio\ECD\PVSG", true))
                        {
                            // A null licenseKey makes SetValue throw, so nothing is written and
                            // the method returns false.
                            key.SetValue(LICENSE_KEY_NAME, licenseKey);
                            return true;
                        }
                    }
                }
                else
                {
                    using (var keyBase = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                    {
                        using (var key = keyBase.OpenSubKey(@"SOFTWARE\Seldelio\ECD\PVSG", true))
                        {
                            key.SetValue(LICENSE_KEY_NAME, licenseKey);
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // Not reporting this exception to hide it from the user
            }
            return false;
        }

        public LicenseHandler()
        {
            Init();
        }

        public void Init()
        {
            // The table is created before anything else so CheckFeature never sees null. Calling
            // Init again drops all loaded privileges until LoadLicense runs.
            this.featureTable = new Dictionary<Features, CommonLicense.Feature.PrivilegeLevel>();

            ReadLicenseKey();
            // The license stays empty until LoadLicense parses the key read above.
            this.license = new CommonLicense(ToolIdentifier);
        }

        public string LicenseKey
        {
            get
            {
                return this.licenseKey;
            }
            set
            {
                this.licenseKey = value;
            }
        }


        /// <summary>
        /// This always returns true, so CheckFeature depends only on featureTable.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return true;
            }
        }

        public bool CheckValid()
        {
            return IsValid;
        }

        public bool ViewConfigAllowed()
        {
            return true;
        }

        public CommonLicense.Feature.PrivilegeLevel CheckFeature(Features feature)
        {
            // This function will only return a value if the feature requested is licensed AND if the license passes all checks
            if (IsValid && featureTable.ContainsKey(feature))
            {
                return featureTable[feature];
            }
            // Unlicensed features get the enum's zero value.
            return default(CommonLicense.Feature.PrivilegeLevel);
        }

        /// <summary>
        /// Generate a challenge to include in a report to request new licensing
        /// </summary>
        /// <returns></returns>
        public string GenerateChallenge()
        {
            // The challenge lists every feature the tool knows, whether or not it is currently
            // licensed.
            var list = new List<CommonLicense.Feature>();
            foreach (var data in FeatureLookup)
            {
                list.Add(new CommonLicense.Feature() { Id = data.Key, Name = data.Value.FriendlyName });
            }
            return license.GenerateChallenge(list, "PVSG Configuration Tool");
        }
        public CommonLicense.LicenseSummary GetSummary()
        {
            return license.GetSummary();
        }

        public List<CommonLicense.Feature> GetFeatureList()
        {
            return license.GetFeatureList();
        }

        /// <summary>
        /// Convert a license key to a license. If no key is given, use the stored one. This function will catch any exception and return false on fail.
        /// </summary>
        /// <param name="key">Key to load from</param>
        /// <returns></returns>
        public bool LoadLicense(string key = null)
        {
            try
            {
                // Use a given key instead of the stored one
                if (key != null)
                {
                    // The new key replaces the stored one before parsing. A failed load still
                    // leaves it in licenseKey, where WriteLicenseKey would persist it.
                    this.licenseKey = key;
                }
                license.FromString(licenseKey);

                // Process the given key
                if (license.Validate())
                {
                    // The table is cleared only after validation passes, so a failed load keeps
                    // the previous privileges.
                    featureTable.Clear();
                    foreach (var feature in license.GetFeatureList())
                    {
                        // License file specifies what features this user has access to so we only store those
                        if (FeatureLookup.ContainsKey(feature.Id))
                        {
                            // A feature appearing twice makes Add throw. The load then returns
                            // false, leaving the table partly filled.
                            featureTable.Add(FeatureLookup[feature.Id].Feature, feature.Level);
                        }
                    }
                    return true;
                }
            }
            catch
            {
                // Not reporting this exception to hide it from the user
            }
            return false;
        }
    }

    /// <summary>
    /// Static governor for the license so that it can be accessed anywhere in the solution.
    /// </summary>
    public static class LicenseProvider
    {
        /// <summary>
        /// Null until assigned elsewhere; the static constructor sets nothing.
        /// </summary>
        public static LicenseHandler License;

        static LicenseProvider()
        {
        }
    }
}
