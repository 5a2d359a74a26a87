/*
 * Starts the application after recording command-line switches in shared static flags and
 * arranging for missing assemblies to be loaded from directories read from the registry. The
 * static field initializer reads the registry first, then the static constructor hooks
 * AssemblyResolve, so both are in place before Main runs. Later code reads the CommandLineArgs
 * flags, which Main sets before creating App.
 */
using Microsoft.Win32;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility
{
    public static class CommandLineArgs
    {
        internal static Boolean ShowSettingsTab = false;
        internal static Boolean ShowSystemTab = false;
        internal static Boolean OpenMaximized = false;
    }


    public class AppWrapper
    {
        /// <summary>
        /// Search order for dependencies, built once. An absent registry value becomes null, which
        /// the resolver skips.
        /// </summary>
        static List<string> assemblyLookupDirectories = new List<string>
        {
            LookupRegValueData("DriverBinDir") as string,
            LookupRegValueData("CommonBinDir") as string,
            (LookupRegValueData("ConfigToolRoot") as string) + @"\bin",
            (LookupRegValueData("DevToolsRoot") as string) + @"\bin",
        };

        static AppWrapper()
        {
            // The handler is registered here, in the static constructor, so it is active before
            // Main creates App.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveDependency;
        }

        [STAThread]
        public static void Main(string[] args)
        {

            ProcessCommandLineArgs(args);
            var app = new App();
            app.InitializeComponent();
            app.Run();

        }

        /// <summary>
        /// Unknown arguments are ignored, and repeated switches are harmless because each only sets
        /// its flag to true. The result is always true, and Main discards it.
        /// </summary>
        private static Boolean ProcessCommandLineArgs(string[] args)
        {
            if (args != null)
            {
                for (int a = 0; a < args.Length; a++)
                {
                    if (a < args.Length)
                    {
                        switch (args[a])
                        {
                            case "--show-settings-tab":
                                CommandLineArgs.ShowSettingsTab = true;
                                break;
                            case "--show-system-tab":
                                CommandLineArgs.ShowSystemTab = true;
                                break;
                            case "--open-maximized":
                                CommandLineArgs.OpenMaximized = true;
                                break;

                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads a value under the product key in HKLM. The catch swallows every exception,
        /// including GetValue on a null subkey when the key is missing, so any failure yields null.
        /// </summary>
        private static object LookupRegValueData(string value)
        {
            object valueData = null;

            try
            {
                // The explicit view makes a 32-bit process on a 64-bit OS read the native hive.
                if (Environment.Is64BitOperatingSystem)
                {
                    using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        using (RegistryKey pvsgRootKey = localKey.OpenSubKey(@"SOFTWARE\Seldelio\ECD\PVSG", false))
                        {
                            valueData = pvsgRootKey.GetValue(value);
                        }
                    }
                }
                else
                {
                    using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    {
                        using (RegistryKey pvsgRootKey = localKey.OpenSubKey(@"SOFTWARE\Seldelio\ECD\PVSG", false))
                        {
                            valueData = pvsgRootKey.GetValue(value);
                        }
                    }
                }
            }
            catch { }

            return valueData;
        }

        private static Assembly ResolveDependency(object sender, ResolveEventArgs e)
        {
            Assembly asmToRet = null;
            AssemblyName requestedAssembly = new AssemblyName(e.Name);

            string shortName = requestedAssembly.Name;
            if (!shortName.EndsWith(".resources")) // we only want looking for non-resource assemblies, do the default when asked to lookup resources
            {

                foreach (string directory in assemblyLookupDirectories)
                {
                    if (string.IsNullOrEmpty(directory))
                        continue;

                    string pathToAssembly = Path.Combine(directory, shortName + ".dll");

                    if (File.Exists(pathToAssembly))
                    {
                        asmToRet = Assembly.LoadFrom(pathToAssembly);
                        break;
                    }

                    pathToAssembly = Path.Combine(directory, shortName + ".exe");
                    if (File.Exists(pathToAssembly))
                    {
                        asmToRet = Assembly.LoadFrom(pathToAssembly);
                        break;
                    }
                }
            }

            return asmToRet;
        }
    }
}
