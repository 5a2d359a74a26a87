// Stand-in for WCF's duplex named-pipe service model: the contract and behaviour attributes this
// suite uses, with their enums. Only the named properties are read by the stand-in.
using System;

namespace System.ServiceModel
{
    /// <summary>
    /// Whether a contract needs a session. Every connection of the stand-in is a session.
    /// </summary>
    public enum SessionMode
    {
        Required
    }

    /// <summary>
    /// How service instances are created; the stand-in serves the instance given to ServiceHost.
    /// </summary>
    public enum InstanceContextMode
    {
        Single
    }

    /// <summary>
    /// Multiple runs each incoming call on its own thread; Single and Reentrant run a session's
    /// calls one after another, in the order they arrived.
    /// </summary>
    public enum ConcurrencyMode
    {
        Single,
        Reentrant,
        Multiple
    }

    /// <summary>
    /// Marks an interface as a service contract.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class, Inherited = false)]
    public sealed class ServiceContractAttribute : Attribute
    {
        public string Namespace { get; set; }
        public Type CallbackContract { get; set; }
        public SessionMode SessionMode { get; set; }
    }

    /// <summary>
    /// Marks a contract method as an operation; every operation waits for its reply.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OperationContractAttribute : Attribute
    {
    }

    /// <summary>
    /// Service-side behaviour: instancing and concurrency.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceBehaviorAttribute : Attribute
    {
        public InstanceContextMode InstanceContextMode { get; set; }
        public ConcurrencyMode ConcurrencyMode { get; set; }
    }

    /// <summary>
    /// Callback-side behaviour. Callbacks never run on a synchronization context in the stand-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CallbackBehaviorAttribute : Attribute
    {
        public ConcurrencyMode ConcurrencyMode { get; set; }
        public bool UseSynchronizationContext { get; set; }
        public bool IncludeExceptionDetailInFaults { get; set; }
    }
}
