using System;
using System.Reflection;

namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// The host PC the suite runs on: its name, operating system and the version of the running
    /// program, read when the instance is made.
    /// </summary>
    public class HostInfo
    {
        public string HostName { get; set; }
        public string OS { get; set; }
        public string CorePCSoftwareVersion { get; set; }

        public HostInfo()
        {
            HostName = Environment.MachineName;
            OS = Environment.OSVersion.VersionString;
            Assembly entry = Assembly.GetEntryAssembly();
            CorePCSoftwareVersion = (entry != null) ? entry.GetName().Version.ToString() : string.Empty;
        }
    }
}
