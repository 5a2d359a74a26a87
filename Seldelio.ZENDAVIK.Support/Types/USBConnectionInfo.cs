using System;

namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// The USB device and its driver as the host's device manager describes them.
    /// </summary>
    public class USBConnectionInfo
    {
        public bool IsConnected { get; set; }
        public string DeviceName { get; set; }
        public string Manufacturer { get; set; }
        public string DeviceId { get; set; }
        public DateTime DriverDate { get; set; }
        public string DriverProvider { get; set; }
        public string DriverVersion { get; set; }
        public string Location { get; set; }
        public string SigningAuthority { get; set; }
    }
}
