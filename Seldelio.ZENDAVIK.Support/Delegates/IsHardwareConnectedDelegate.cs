namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// True while the adapter hardware is connected.
    /// </summary>
    public delegate bool IsHardwareConnectedDelegate();
}
