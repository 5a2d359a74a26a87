namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// How the driver reaches the target: over the USB bridge or the network (TCP/IP) link.
    /// NoInterface is reported while no target is connected.
    /// </summary>
    public enum TargetConnectionMode
    {
        NoInterface = 0,
        Usb,
        Network
    }
}
