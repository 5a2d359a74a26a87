/*
 * Reads install-time paths, such as driver and common binary folders, tools, a help file, a
 * restart script and example files, from a fixed key under HKEY_LOCAL_MACHINE, and caches them in
 * static fields. Init must run before the properties are read; until then, and for any value that
 * is missing or not a string, each property returns null. Init can be called again to refresh the
 * cached values.
 */
using System;
using Microsoft.Win32;


namespace Seldelio.ZENDAVIK.DriverSuite.XAPI.Common
{
    public static class XAPISystemInfo
    {
        /// <summary>
        /// These constants are the registry value names looked up under the fixed subkey, not the
        /// paths themselves.
        /// </summary>
        private const string DRIVER_BIN_DIR = "DriverBinDir";
        private const string COMMON_BIN_DIR = "CommonBinDir";
        private const string CONFIG_TOOL_ROOT_DIR = "ConfigToolRoot";
        private const string CONFIG_TOOL = "ConfigTool";
        private const string UPDATE_TOOL = "UpdateTool";
        private const string HELP_FILE = "HelpFile";
        private const string SVC_RESTART_SCRIPT = "ServiceRestartScript";
        private const string CAN_FILTER_EXAMPLE = "CANFilterExample";
        private const string FAULT_LOG_EXAMPLE = "FaultLogExample";

        private static string driverBinDir;
        private static string commonBinDir;
        private static string configToolRootDir;
        private static string configTool;
        private static string updateTool;
        private static string helpFile;
        private static string serviceRestartScript;
        private static string canFilterExample;
        private static string faultLogExample;
        /// <summary>
        /// Opens the registry view that matches the OS: the 64-bit view on a 64-bit OS, so a 32-bit
        /// process is not redirected to WOW6432Node, and the 32-bit view otherwise. The subkey is
        /// opened read-only.
        /// </summary>
        private static Object LookupRegValueData(string value)
        {
            Object o = null;

            try
            {
                if (Environment.Is64BitOperatingSystem == true)
                {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        using (RegistryKey key = hklm.OpenSubKey("SOFTWARE\\Seldelio\\CALROLIN\\BRIROTIX", false))
                        {
                            // If the subkey is absent, OpenSubKey returns null and this call
                            // throws; the catch below swallows that and any access error, so the
                            // method returns null.
                            o = key.GetValue(value);
                        }
                    }
                }
                else
                {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    {
                        using (RegistryKey key = hklm.OpenSubKey("SOFTWARE\\Seldelio\\CALROLIN\\BRIROTIX", false))
                        {
                            o = key.GetValue(value);
                        }
                    }
                }
            }
            catch
            {
            }

            return o;
        }

        /// <summary>
        /// Each result goes through "as string", so a value stored as a non-string type, such as a
        /// DWORD, becomes null rather than throwing.
        /// </summary>
        public static void Init()
        {
            try
            {
                driverBinDir = LookupRegValueData(DRIVER_BIN_DIR) as string;
                commonBinDir = LookupRegValueData(COMMON_BIN_DIR) as string;
                configToolRootDir = LookupRegValueData(CONFIG_TOOL_ROOT_DIR) as string;
                configTool = LookupRegValueData(CONFIG_TOOL) as string;
                updateTool = LookupRegValueData(UPDATE_TOOL) as string;
                helpFile = LookupRegValueData(HELP_FILE) as string;
                serviceRestartScript = LookupRegValueData(SVC_RESTART_SCRIPT) as string;
                canFilterExample = LookupRegValueData(CAN_FILTER_EXAMPLE) as string;
                faultLogExample = LookupRegValueData(FAULT_LOG_EXAMPLE) as string;
            }
            catch
            {
            }
        }


        /// <summary>
        /// Returns the value cached by the last Init call and does not read the registry itself.
        /// </summary>
        public static string DriverBinDir
        {
            get { return driverBinDir; }
        }

        public static string CommonBinDir
        {
            get { return commonBinDir; }
        }

        public static string ConfigToolRootDir
        {
            get { return configToolRootDir; }
        }

        public static string ConfigTool
        {
            get { return configTool; }
        }

        public static string UpdateTool
        {
            get { return updateTool; }
        }
        
        public static string HelpFile
        {
            get { return helpFile; }
        }

        public static string ServiceRestartScript
        {
            get { return serviceRestartScript; }
        }

        public static string CANFilterExample
        {
            get { return canFilterExample; }
        }

        public static string FaultLogExample
        {
            get { return faultLogExample; }
        }
    }
}
