using System;
using Microsoft.Win32;

namespace Seldelio.ZENDAVIK.Support
{
    /// <summary>
    /// Values under the suite's HKLM key (SOFTWARE\Seldelio\ECD\PVSG), read from the 64-bit view
    /// on a 64-bit OS and from the 32-bit view otherwise.
    /// </summary>
    public static class PVSGRegistry
    {
        private const string ROOT_KEY = @"SOFTWARE\Seldelio\ECD\PVSG";

        /// <summary>
        /// The data of the named value, or null when the key or the value is missing or the
        /// registry cannot be read.
        /// </summary>
        public static object LookupRegValueData(string value)
        {
            object o = null;
            try
            {
                RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    using (RegistryKey key = hklm.OpenSubKey(ROOT_KEY, false))
                    {
                        if (key != null)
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
    }
}
