using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// Removes a consumer's subscription to a kind of traffic.
    /// </summary>
    public delegate void UnsubscribeDataDelegate(DataSubscriptionTypes type, DataSubscriberIdentifier id);
}
