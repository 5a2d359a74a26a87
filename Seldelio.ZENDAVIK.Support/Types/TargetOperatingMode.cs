namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// Operating mode the target reports in its keep-alive (mode byte 0 to 3). Unknown is the
    /// value before any keep-alive arrives or for an unrecognised mode byte.
    /// </summary>
    public enum TargetOperatingMode
    {
        Unknown = 0,
        Inactive,
        Run,
        Programming,
        StartingUp
    }
}
