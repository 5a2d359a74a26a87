using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// Subscribes a consumer to a kind of traffic.
    /// </summary>
    public delegate void SubscribeDataDelegate(DataSubscriptionTypes type, DataSubscriberIdentifier id);
}
