// Stand-in for WCF's duplex named-pipe service model: the transparent proxy through which a contract
// is called on the peer. Contract calls go over the session; ICommunicationObject/IClientChannel
// members are answered by the session itself.
using System;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace System.ServiceModel
{
    internal sealed class ChannelProxy : RealProxy, IRemotingTypeInfo
    {
        private readonly Type contract;
        private readonly PipeSession session;

        internal ChannelProxy(Type contract, PipeSession session) : base(contract)
        {
            this.contract = contract;
            this.session = session;
        }

        public string TypeName
        {
            get { return contract.FullName; }
            set { }
        }

        /// <summary>
        /// The proxy can be cast to the contract and to the channel interfaces.
        /// </summary>
        public bool CanCastTo(Type fromType, object o)
        {
            return fromType.IsAssignableFrom(contract) || fromType.IsAssignableFrom(typeof(PipeSession));
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            MethodInfo method = (MethodInfo)call.MethodBase;
            object[] args = call.Args;
            try
            {
                object result;
                if (method.DeclaringType.IsAssignableFrom(typeof(PipeSession)))
                {
                    // ICommunicationObject, IClientChannel, IDisposable and object members.
                    result = method.Invoke(session, args);
                }
                else
                {
                    result = session.Call(method, args);
                }
                return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException e)
            {
                return new ReturnMessage(e.InnerException, call);
            }
            catch (Exception e)
            {
                return new ReturnMessage(e, call);
            }
        }
    }
}
