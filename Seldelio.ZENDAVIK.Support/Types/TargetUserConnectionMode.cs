namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// How users connect to the target through the driver.
    /// </summary>
    public enum TargetUserConnectionMode
    {
        BackwardCompatible = 0
    }
}
