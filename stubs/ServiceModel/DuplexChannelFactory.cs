// Stand-in for WCF's duplex named-pipe service model: the client side of a duplex contract.
using System;
using System.Reflection;

namespace System.ServiceModel
{
    /// <summary>
    /// Makes client proxies for a duplex contract.
    /// </summary>
    public static class DuplexChannelFactory<TChannel>
    {
        /// <summary>
        /// A proxy for TChannel at the address; calls from the service on the contract's callback
        /// contract run on callbackObject. The proxy also implements IClientChannel; it opens on its
        /// first call, or by Open().
        /// </summary>
        public static TChannel CreateChannel(object callbackObject, NetNamedPipeBinding binding, EndpointAddress endpointAddress)
        {
            ServiceContractAttribute sc = typeof(TChannel).GetCustomAttribute<ServiceContractAttribute>();
            PipeSession session = new PipeSession(binding, endpointAddress.Uri, callbackObject, sc?.CallbackContract);
            return (TChannel)session.GetProxy(typeof(TChannel));
        }
    }
}
