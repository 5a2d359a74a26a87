// Stand-in for WCF's duplex named-pipe service model: the communication exceptions its channels throw.
using System;

namespace System.ServiceModel
{
    /// <summary>
    /// A call could not be carried, or the peer went away.
    /// </summary>
    [Serializable]
    public class CommunicationException : Exception
    {
        public CommunicationException() { }
        public CommunicationException(string message) : base(message) { }
        public CommunicationException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// The channel was closed or aborted while, or before, the call was made.
    /// </summary>
    [Serializable]
    public class CommunicationObjectAbortedException : CommunicationException
    {
        public CommunicationObjectAbortedException(string message) : base(message) { }
        public CommunicationObjectAbortedException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// The channel is faulted and cannot be used any more.
    /// </summary>
    [Serializable]
    public class CommunicationObjectFaultedException : CommunicationException
    {
        public CommunicationObjectFaultedException(string message) : base(message) { }
    }

    /// <summary>
    /// Nothing listens at the endpoint address.
    /// </summary>
    [Serializable]
    public class EndpointNotFoundException : CommunicationException
    {
        public EndpointNotFoundException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Another host already serves the address.
    /// </summary>
    [Serializable]
    public class AddressAlreadyInUseException : CommunicationException
    {
        public AddressAlreadyInUseException(string message) : base(message) { }
    }

    /// <summary>
    /// The operation on the other side threw; the message carries its exception's type and text.
    /// </summary>
    [Serializable]
    public class FaultException : CommunicationException
    {
        public FaultException(string reason) : base(reason) { }
    }
}
