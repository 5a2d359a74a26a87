namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// Identifies a data subscriber, so each one is counted once per subscription type.
    /// </summary>
    public enum DataSubscriberIdentifier
    {
        XAPI = 0
    }
}
