using System;

namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// What the driver knows of the connected target: identity, versions, configuration file,
    /// operating time and licence state. IsSoftUpdate marks a copy sent for a detail refresh
    /// rather than a real connect or disconnect.
    /// </summary>
    public class TargetInfo
    {
        #region Properties

        public string SerialNumber { get; set; }
        public string SystemPartNumber { get; set; }
        public string SystemVersion { get; set; }
        public string Variant { get; set; }
        public string ConfigurationFileName { get; set; }
        public string ConfigurationLabel { get; set; }
        public string ConfigurationTimestamp { get; set; }
        public string ConfigurationVersion { get; set; }
        public int ConfigurationRuntimeVersion { get; set; }
        public bool IsConfigurationRuntimeModified { get; set; }
        public TimeSpan ElapsedOperatingTime { get; set; }
        public ProductLicenceState LicenceState { get; set; }
        public string LicenceUid { get; set; }
        public bool IsSoftUpdate { get; set; }

        /// <summary>
        /// The build number is the last dot-separated part of SystemVersion, e.g. "2.1.20" gives
        /// 20; 0 when SystemVersion is empty or that part is not a number.
        /// </summary>
        public int SystemBuildNumber
        {
            get
            {
                int build;
                if (string.IsNullOrEmpty(SystemVersion))
                {
                    return 0;
                }
                string[] parts = SystemVersion.Trim().Split('.');
                return int.TryParse(parts[parts.Length - 1], out build) ? build : 0;
            }
        }

        public string LicenceStateText
        {
            get
            {
                switch (LicenceState)
                {
                    case ProductLicenceState.Valid:
                        return "Valid";
                    case ProductLicenceState.Expired:
                        return "Expired";
                    case ProductLicenceState.NotYetValid:
                        return "Not yet valid";
                    default:
                        return "Absent or invalid";
                }
            }
        }

        /// <summary>
        /// LicenceStateText followed by the licence's identifier when one is known (the target
        /// pads the identifier field with NULs).
        /// </summary>
        public string LicenceStateTextFull
        {
            get
            {
                string uid = (LicenceUid ?? string.Empty).Trim('\0', ' ');
                return uid.Length == 0 ? LicenceStateText : LicenceStateText + " (" + uid + ")";
            }
        }

        #endregion

        #region Constructors

        public TargetInfo()
        {
            Empty();
        }

        public TargetInfo(TargetInfo t)
        {
            FromExisting(t);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Clears every field, as when no target is connected.
        /// </summary>
        public void Empty()
        {
            SerialNumber = string.Empty;
            SystemPartNumber = string.Empty;
            SystemVersion = string.Empty;
            Variant = string.Empty;
            ConfigurationFileName = string.Empty;
            ConfigurationLabel = string.Empty;
            ConfigurationTimestamp = string.Empty;
            ConfigurationVersion = string.Empty;
            ConfigurationRuntimeVersion = 0;
            IsConfigurationRuntimeModified = false;
            ElapsedOperatingTime = TimeSpan.Zero;
            LicenceState = ProductLicenceState.AbsentOrInvalid;
            LicenceUid = string.Empty;
            IsSoftUpdate = false;
        }

        /// <summary>
        /// Copies every field of t into this instance, so bindings to it keep their object.
        /// </summary>
        public void FromExisting(TargetInfo t)
        {
            SerialNumber = t.SerialNumber;
            SystemPartNumber = t.SystemPartNumber;
            SystemVersion = t.SystemVersion;
            Variant = t.Variant;
            ConfigurationFileName = t.ConfigurationFileName;
            ConfigurationLabel = t.ConfigurationLabel;
            ConfigurationTimestamp = t.ConfigurationTimestamp;
            ConfigurationVersion = t.ConfigurationVersion;
            ConfigurationRuntimeVersion = t.ConfigurationRuntimeVersion;
            IsConfigurationRuntimeModified = t.IsConfigurationRuntimeModified;
            ElapsedOperatingTime = t.ElapsedOperatingTime;
            LicenceState = t.LicenceState;
            LicenceUid = t.LicenceUid;
            IsSoftUpdate = t.IsSoftUpdate;
        }

        #endregion
    }
}
