// Stand-in for WCF's duplex named-pipe service model: the context of the call being served.
using System;

namespace System.ServiceModel
{
    /// <summary>
    /// Set on the thread that runs a service operation; gives the session and its callback proxy.
    /// </summary>
    public sealed class OperationContext
    {
        [ThreadStatic]
        private static OperationContext current;

        private readonly PipeSession session;

        internal OperationContext(PipeSession session)
        {
            this.session = session;
        }

        /// <summary>
        /// The context of the operation running on this thread, or null outside one.
        /// </summary>
        public static OperationContext Current
        {
            get { return current; }
            internal set { current = value; }
        }

        /// <summary>
        /// A proxy that calls the client of this session through its callback contract. The proxy
        /// also implements ICommunicationObject and faults with the session.
        /// </summary>
        public T GetCallbackChannel<T>()
        {
            return (T)session.GetProxy(typeof(T));
        }
    }
}
