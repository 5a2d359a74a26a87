using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace Seldelio.ZENDAVIK.DriverClient.Support
{
    /// <summary>
    /// The class <c>DependencyResolver</c> locates dependent assemblies in the driver installation directory and the common
    /// binaries directory, based on Vehicle System Gateway driver installation information in the Windows registry.
    /// </summary>
    /// <example>
    /// To run the dependency resolver, add the following C# code to your existing, otherwise complete project:
    /// <code>
    /// DependencyResolver resolver = new DependencyResolver();
    /// </code>
    /// </example>
    public class DependencyResolver
    {
        private const string DRIVER_BIN_DIR_REG_KEY = "DriverBinDir";
        private const string COMMON_BIN_DIR_REG_KEY = "CommonBinDir";

        private string driverBinDir;
        private string commonBinDir;

        /// <summary>
        /// Acquires path values for the driver installation, and the common installation binaries directory. It also
        /// hooks into the CurrentDomain assembly resolution event.
        /// </summary>
        public DependencyResolver()
        {
            // An unreadable or missing registry value yields an empty directory, and probing then
            // uses paths relative to the current directory.
            driverBinDir = RegistryLookup.LookupRegValueData(DRIVER_BIN_DIR_REG_KEY);
            commonBinDir = RegistryLookup.LookupRegValueData(COMMON_BIN_DIR_REG_KEY);
            // The handler stays registered for the life of the domain and holds this instance
            // alive.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveDependency);
        }

        private Assembly ResolveDependency(object sender, ResolveEventArgs e)
        {
            Assembly resolvedAssembly = null;

            string assemblyName = new AssemblyName(e.Name).Name;
            // Satellite resource assemblies are never probed here, so resource lookups fall back
            // to the neutral culture.
            if (!assemblyName.EndsWith(".resources"))
            {
                // The driver directory is searched before the common directory, so a file present
                // in both loads from the driver directory.
                string filepath = Path.Combine(driverBinDir, assemblyName + ".dll");
                if (File.Exists(filepath))
                {
                    resolvedAssembly = Assembly.LoadFrom(filepath);
                }
                else
                {
                    filepath = Path.Combine(commonBinDir, assemblyName + ".dll");
                    if (File.Exists(filepath))
                    {
                        resolvedAssembly = Assembly.LoadFrom(filepath);
                    }
                }
            }

            // Returning null lets the runtime continue resolution and report the load failure as
            // usual.
            return resolvedAssembly;
        }

        private static class RegistryLookup
        {
            internal static string LookupRegValueData(string value)
            {
                string regValueData = string.Empty;

                try
                {
                    // The view follows the operating system's bitness rather than the process's,
                    // so a 32-bit process on 64-bit Windows still reads the 64-bit view.
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                    {
                        if (baseKey != null)
                        {
                            using (RegistryKey capiKey = baseKey.OpenSubKey(@"SOFTWARE\Seldelio\ECD\Vehicle System Gateway", false))
                            {
                                if (capiKey != null)
                                {
                                    // A value that is missing or is not a string comes back as an
                                    // empty string, so callers never receive null.
                                    regValueData = capiKey.GetValue(value) as string ?? string.Empty;
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                return regValueData;
            }
        }
    }
}
