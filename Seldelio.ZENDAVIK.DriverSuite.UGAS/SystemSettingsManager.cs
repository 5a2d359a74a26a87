/*
 * Keeps the system settings in memory and stores them as string values under one
 * HKEY_LOCAL_MACHINE key. ReadSettings loads the theme and the J1939 BAM inter-packet spacing
 * through ReadElement and falls back to defaults on bad data, while WriteSettings stores both
 * through WriteElement. Callers get a fresh SystemSettings from GetSettings and pass changes in
 * through SetSettings, which can store them at once. Registry errors are caught inside the two
 * element helpers and appear only as false results or empty values.
 */
using Microsoft.Win32;

using System;
using System.Collections.Generic;

using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.Support.Types;


namespace Seldelio.ZENDAVIK.DriverSuite.UGAS
{
    // Constructor(s), Destructor, assignment operator.
    internal partial class SystemSettingsManager
    {
        /// <summary>
        /// Path below HKEY_LOCAL_MACHINE that holds both values; it must already exist, because
        /// neither helper creates it.
        /// </summary>
        private const string ROOT_KEY = @"SOFTWARE\Seldelio\CALROLIN\BRIROTIX";

        #region Fields

        private SystemSettings systemSettings;

        #endregion



        // Constructor 1.
        public SystemSettingsManager ()
        {
            systemSettings = new SystemSettings();
        }   // end, constructor 1


        private enum Setting
        {
            VisualTheme,
            J1939TPBAMInterPacketSpace
        }   // end, enum

        /// <summary>
        /// Maps each setting to the registry value name it is stored under.
        /// </summary>
        private static Dictionary<Setting, string> SettingLookupTable = new Dictionary<Setting, string>
        {
            { Setting.VisualTheme, "VisualTheme" },
            { Setting.J1939TPBAMInterPacketSpace, "J1939TPBAMInterPacketSpace" }
        };      // end, lookup table
    }   // end, outer class


    // Private methods.
    internal partial class SystemSettingsManager
    {
        #region Private Methods

        /// <summary>
        /// The registry view follows the operating system, so a 32-bit process on 64-bit Windows
        /// reads the 64-bit view rather than the redirected one. An absent or non-string value
        /// gives null, while a missing key makes OpenSubKey return null and the resulting exception
        /// gives string.Empty.
        /// </summary>
        private string ReadElement (string value)
        {
            try
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    using (var hklm64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var ugasKey = hklm64.OpenSubKey(ROOT_KEY, false))
                    {
                        return (ugasKey.GetValue(value) as string);
                    }
                }
                else
                {
                    using (var hklm32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    using (var ugasKey = hklm32.OpenSubKey(ROOT_KEY, false))
                    {
                        return (ugasKey.GetValue(value) as string);
                    }
                }
            }
            catch
            {
                // We don't need to handle the error. This is most likely to occur if the registry
                // key does not exist.
            }

            return string.Empty;
        }   // end, Method

        /// <summary>
        /// Opens the key writable in the same view as ReadElement; a missing key, denied access or
        /// any other exception returns false.
        /// </summary>
        private bool WriteElement (string value, string data)
        {
            try
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    using (var hklm64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var ugasKey = hklm64.OpenSubKey(ROOT_KEY, true))
                    {
                        ugasKey.SetValue(value, data);
                        return true;
                    }
                }
                else
                {
                    using (var hklm32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    using (var ugasKey = hklm32.OpenSubKey(ROOT_KEY, true))
                    {
                        ugasKey.SetValue(value, data);
                        return true;
                    }
                }
            }
            catch
            {
                // We don't need to handle the error. This is most likely to occur if the registry
                // key does not exist.
            }

            return false;
        }   // end, Method

        #endregion
    }   // end, outer class


    // Public methods.
    internal partial class SystemSettingsManager
    {
        #region Public Methods

        /// <summary>
        /// Returns false when a stored value is unusable, but the in-memory settings are still left
        /// with usable values.
        /// </summary>
        public bool ReadSettings ()
        {
            bool success = true;

            string visualTheme = ReadElement(SettingLookupTable[Setting.VisualTheme]);

            // A null or empty theme leaves the current theme unchanged; matching is
            // case-sensitive, and any other text selects Dark and reports failure.
            if (!string.IsNullOrEmpty(visualTheme))
            {
                switch (visualTheme)
                {
                    case "Dark":
                        systemSettings.Theme = VisualTheme.Dark;
                        break;
                    case "Light":
                        systemSettings.Theme = VisualTheme.Light;
                        break;
                    default:
                        systemSettings.Theme = VisualTheme.Dark;
                        success = false;
                        break;
                }
            }


            try
            {
                // Values are clamped to 10..200, so "250" gives 200 and "5" gives 10. A null read
                // converts to 0 and becomes 10 with no failure, while an empty or non-numeric
                // string throws, also gives 10, and reports failure.
                int j1939TPBAMInterPacketSpace = Convert.ToInt32(ReadElement(SettingLookupTable[Setting.J1939TPBAMInterPacketSpace]));
                if (j1939TPBAMInterPacketSpace >= 10 && j1939TPBAMInterPacketSpace <= 200)
                {
                    systemSettings.J1939TPBAMInterPacketSpace = j1939TPBAMInterPacketSpace;
                }
                else if (j1939TPBAMInterPacketSpace < 10)
                {
                    systemSettings.J1939TPBAMInterPacketSpace = 10;
                }
                else if (j1939TPBAMInterPacketSpace > 200)
                {
                    systemSettings.J1939TPBAMInterPacketSpace = 200;
                }
            }
            catch
            {
                systemSettings.J1939TPBAMInterPacketSpace = 10;
                success = false;
            }

            return success;
        }   // end, Method

        /// <summary>
        /// Tries both writes even if the first fails; the theme is stored by its enum name, which
        /// ReadSettings matches for Dark and Light.
        /// </summary>
        public bool WriteSettings ()
        {
            bool success = true;

            if (!WriteElement(SettingLookupTable[Setting.VisualTheme], systemSettings.Theme.ToString()))
            {
                success = false;
            }

            if (!WriteElement(SettingLookupTable[Setting.J1939TPBAMInterPacketSpace], systemSettings.J1939TPBAMInterPacketSpace.ToString()))
            {
                success = false;
            }

            return success;
        }   // end, Method

        /// <summary>
        /// Returns a new object built from the held settings instead of the held instance.
        /// </summary>
        public SystemSettings GetSettings ()
        {
            return (new SystemSettings(systemSettings));
        }   // end, Method

        /// <summary>
        /// With writeImmediately false, the change stays in memory and true is returned without
        /// touching the registry.
        /// </summary>
        public bool SetSettings (SystemSettings s, bool writeImmediately)
        {
            systemSettings.UpdateFrom(s);
            return (writeImmediately ? WriteSettings() : true);
        }   // end, Method

        #endregion
    }   // end, outer class
}   // end, namespace
