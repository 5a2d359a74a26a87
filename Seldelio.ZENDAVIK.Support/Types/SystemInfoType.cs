namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// Keys of the system information the target reports (system version, serial number,
    /// variant, configuration file name, label, timestamp and version, operating time), each
    /// carried as a string value.
    /// </summary>
    public enum SystemInfoType
    {
        SystemVersion = 0,
        SerialNumber,
        ConfigurationFinalVariant,
        ElapsedTargetOperatingTime,
        ConfigurationFileName,
        ConfigurationFileLabel,
        ConfigurationFileTimestamp,
        ConfigurationFileVersion
    }
}
