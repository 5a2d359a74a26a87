namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// Kinds of traffic a consumer can subscribe to from the driver's USB/network stack.
    /// </summary>
    public enum DataSubscriptionTypes
    {
        Heartbeat = 0,
        RawCAN,
        RawJ1708
    }
}
