// Stand-in for WCF's duplex named-pipe service model: one session over one System.IO.Pipes pipe.
// Both ends run the same code: each sends calls on the peer's contract and serves calls on its own
// (the service contract on the host side, the callback contract on the client side).
//
// Frame: int32 length, then the message: kind byte, int32 call id, and for a call the operation
// name and its in-arguments; for a reply the return value and the out/ref values; for a fault the
// text. Every value is written by a DataContractSerializer for its declared type, in binary XML.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml;

namespace System.ServiceModel
{
    internal sealed class PipeSession : CommunicationObject, IClientChannel
    {
        #region Message kinds

        private const byte KindRequest = 1;
        private const byte KindReply = 3;
        private const byte KindFault = 4;
        private const byte KindClose = 5;

        #endregion

        /// <summary>
        /// WCF finds a missing pipe at once; the stand-in waits at most this long for one.
        /// </summary>
        private const int MaxConnectWait_ms = 2000;

        /// <summary>
        /// How long a call waits for its reply, as WCF's default send timeout.
        /// </summary>
        private static readonly TimeSpan CallTimeout = TimeSpan.FromMinutes(1);

        #region Fields

        private static readonly ConcurrentDictionary<Type, DataContractSerializer> serializers = new ConcurrentDictionary<Type, DataContractSerializer>();
        private static readonly ConcurrentDictionary<Type, Dictionary<string, MethodInfo>> operations = new ConcurrentDictionary<Type, Dictionary<string, MethodInfo>>();

        private readonly NetNamedPipeBinding binding;
        private readonly Uri address;
        private readonly object localInstance;
        private readonly Type localContract;
        private readonly bool concurrentDispatch;
        private readonly object writeLock = new object();
        private readonly ConcurrentDictionary<int, PendingCall> pendingCalls = new ConcurrentDictionary<int, PendingCall>();
        private readonly Dictionary<Type, object> proxies = new Dictionary<Type, object>();
        private readonly BlockingCollection<Action> orderedDispatch = new BlockingCollection<Action>();

        private PipeStream pipe;
        private int nextCallId;
        private long lastReceivedTicks;
        private Timer receiveTimer;

        #endregion

        #region Construction

        /// <summary>
        /// Client end: connects to the address on Open (or on the first call).
        /// </summary>
        internal PipeSession(NetNamedPipeBinding binding, Uri address, object localInstance, Type localContract)
            : this(binding, localInstance, localContract)
        {
            this.address = address;
        }

        /// <summary>
        /// Host end: the pipe is already connected.
        /// </summary>
        internal PipeSession(NetNamedPipeBinding binding, PipeStream connectedPipe, object localInstance, Type localContract)
            : this(binding, localInstance, localContract)
        {
            this.pipe = connectedPipe;
        }

        private PipeSession(NetNamedPipeBinding binding, object localInstance, Type localContract)
        {
            this.binding = binding;
            this.localInstance = localInstance;
            this.localContract = localContract;

            // Multiple runs every incoming call on its own thread; otherwise calls run one after
            // another in arrival order, which keeps begin/chunk/complete notifications in order.
            ConcurrencyMode mode = ConcurrencyMode.Single;
            if (localInstance != null)
            {
                ServiceBehaviorAttribute sb = localInstance.GetType().GetCustomAttribute<ServiceBehaviorAttribute>(true);
                CallbackBehaviorAttribute cb = localInstance.GetType().GetCustomAttribute<CallbackBehaviorAttribute>(true);
                mode = sb != null ? sb.ConcurrencyMode : (cb != null ? cb.ConcurrencyMode : ConcurrencyMode.Single);
            }
            this.concurrentDispatch = mode == ConcurrencyMode.Multiple;
        }

        #endregion

        /// <summary>
        /// The proxy on this session for the peer's contract (one per contract type).
        /// </summary>
        internal object GetProxy(Type contract)
        {
            lock (proxies)
            {
                object proxy;
                if (!proxies.TryGetValue(contract, out proxy))
                {
                    proxy = new ChannelProxy(contract, this).GetTransparentProxy();
                    proxies[contract] = proxy;
                }
                return proxy;
            }
        }

        #region Open/close

        protected override void OnOpen()
        {
            if (pipe == null)
            {
                NamedPipeClientStream client = new NamedPipeClientStream(".", EndpointAddress.PipeNameOf(address), PipeDirection.InOut);
                try
                {
                    client.Connect(MaxConnectWait_ms);
                }
                catch (Exception e)
                {
                    client.Dispose();
                    throw new EndpointNotFoundException("There was no endpoint listening at " + address + ".", e);
                }
                pipe = client;
            }

            Interlocked.Exchange(ref lastReceivedTicks, DateTime.UtcNow.Ticks);
            new Thread(ReadLoop) { IsBackground = true, Name = "ServiceModel pipe reader" }.Start();
            if (!concurrentDispatch)
            {
                new Thread(() =>
                {
                    foreach (Action a in orderedDispatch.GetConsumingEnumerable())
                    {
                        a();
                    }
                }) { IsBackground = true, Name = "ServiceModel dispatcher" }.Start();
            }
            if (binding.ReceiveTimeout < TimeSpan.MaxValue)
            {
                receiveTimer = new Timer(CheckReceiveTimeout, null, 1000, 1000);
            }
        }

        /// <summary>
        /// Tells the peer the session ends (when still open), then frees the pipe and fails the calls
        /// that wait for replies.
        /// </summary>
        protected override void OnClose()
        {
            PipeStream p = pipe;
            if (p != null)
            {
                try
                {
                    if (p.IsConnected)
                    {
                        Write(Frame(KindClose, 0, w => { }));
                    }
                }
                catch { /* The peer is already gone. */ }
                try
                {
                    p.Dispose();
                }
                catch { /* Nothing left to free. */ }
            }
            receiveTimer?.Dispose();
            orderedDispatch.CompleteAdding();
            foreach (int id in pendingCalls.Keys.ToList())
            {
                PendingCall pc;
                if (pendingCalls.TryRemove(id, out pc))
                {
                    pc.Complete(KindClose, null);
                }
            }
        }

        /// <summary>
        /// A session that has received nothing for the binding's ReceiveTimeout is dropped.
        /// </summary>
        private void CheckReceiveTimeout(object state)
        {
            long idle = DateTime.UtcNow.Ticks - Interlocked.Read(ref lastReceivedTicks);
            if (State == CommunicationState.Opened && idle > binding.ReceiveTimeout.Ticks)
            {
                Fault();
            }
        }

        #endregion

        #region Outgoing calls

        /// <summary>
        /// Sends a call of the peer's contract, waits for the reply for up to CallTimeout, then fills
        /// the out/ref slots of args.
        /// </summary>
        internal object Call(MethodInfo method, object[] args)
        {
            if (State == CommunicationState.Created || State == CommunicationState.Opening)
            {
                Open();
            }
            ThrowIfUnusable();

            ParameterInfo[] ps = method.GetParameters();
            int id = Interlocked.Increment(ref nextCallId);
            PendingCall pending = new PendingCall();
            pendingCalls[id] = pending;

            byte[] request;
            try
            {
                request = Frame(KindRequest, id, w =>
                {
                    w.Write(method.Name);
                    for (int i = 0; i < ps.Length; i++)
                    {
                        if (!ps[i].IsOut)
                        {
                            WriteValue(w, ValueType(ps[i]), args[i]);
                        }
                    }
                });
            }
            catch
            {
                pendingCalls.TryRemove(id, out pending);
                throw;
            }
            try
            {
                Write(request);
            }
            catch (Exception e)
            {
                pendingCalls.TryRemove(id, out pending);
                Fault();
                throw new CommunicationException("The pipe was closed: " + e.Message, e);
            }
            if (!pending.Done.Wait(CallTimeout))
            {
                pendingCalls.TryRemove(id, out pending);
                Fault();
                throw new TimeoutException("The call " + method.Name + " did not get a reply within " + CallTimeout + ".");
            }
            BinaryReader r = pending.Reply;
            if (r == null)
            {
                throw new CommunicationObjectAbortedException("The session ended before the reply to " + method.Name + " arrived.");
            }
            if (pending.Kind == KindFault)
            {
                throw new FaultException(r.ReadString());
            }
            object result = method.ReturnType == typeof(void) ? null : ReadValue(r, method.ReturnType);
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i].ParameterType.IsByRef)
                {
                    args[i] = ReadValue(r, ValueType(ps[i]));
                }
            }
            return result;
        }

        #endregion

        #region Incoming messages

        private void ReadLoop()
        {
            try
            {
                byte[] lengthBytes = new byte[4];
                while (ReadFully(lengthBytes))
                {
                    int length = BitConverter.ToInt32(lengthBytes, 0);
                    if (length < 0 || length > binding.MaxReceivedMessageSize)
                    {
                        break;
                    }
                    byte[] message = new byte[length];
                    if (!ReadFully(message))
                    {
                        break;
                    }
                    Interlocked.Exchange(ref lastReceivedTicks, DateTime.UtcNow.Ticks);

                    BinaryReader r = new BinaryReader(new MemoryStream(message));
                    byte kind = r.ReadByte();
                    int id = r.ReadInt32();
                    if (kind == KindClose)
                    {
                        // The host side of a session the client ended closes; a client whose service
                        // ended the session faults, as WCF client channels do when their service goes,
                        // so that callers build a new channel.
                        if (address == null)
                        {
                            Abort();
                        }
                        else
                        {
                            Fault();
                        }
                        return;
                    }
                    if (kind == KindReply || kind == KindFault)
                    {
                        PendingCall pc;
                        if (pendingCalls.TryRemove(id, out pc))
                        {
                            pc.Complete(kind, r);
                        }
                        continue;
                    }
                    Action serve = () => Serve(id, r);
                    if (concurrentDispatch)
                    {
                        // A thread of its own: calls that wait on callbacks would starve the pool.
                        new Thread(() => serve()) { IsBackground = true, Name = "ServiceModel call" }.Start();
                    }
                    else
                    {
                        orderedDispatch.Add(serve);
                    }
                }
            }
            catch { /* The pipe broke; the session faults below. */ }
            Fault();
        }

        private bool ReadFully(byte[] buffer)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                int n = pipe.Read(buffer, done, buffer.Length - done);
                if (n <= 0)
                {
                    return false;
                }
                done += n;
            }
            return true;
        }

        /// <summary>
        /// Runs one incoming call on the local instance and answers it with the results or with the
        /// exception's text as a fault.
        /// </summary>
        private void Serve(int id, BinaryReader r)
        {
            MethodInfo method = null;
            object result = null;
            object[] args = null;
            Exception error = null;
            OperationContext previous = OperationContext.Current;
            try
            {
                string name = r.ReadString();
                if (!OperationsOf(localContract).TryGetValue(name, out method))
                {
                    throw new InvalidOperationException("The contract " + localContract.Name + " has no operation " + name + ".");
                }
                ParameterInfo[] ps = method.GetParameters();
                args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                {
                    args[i] = ps[i].IsOut ? null : ReadValue(r, ValueType(ps[i]));
                }
                OperationContext.Current = new OperationContext(this);
                result = method.Invoke(localInstance, args);
            }
            catch (TargetInvocationException e)
            {
                error = e.InnerException;
            }
            catch (Exception e)
            {
                error = e;
            }
            finally
            {
                OperationContext.Current = previous;
            }

            byte[] reply = null;
            if (error == null)
            {
                try
                {
                    reply = Frame(KindReply, id, w =>
                    {
                        if (method.ReturnType != typeof(void))
                        {
                            WriteValue(w, method.ReturnType, result);
                        }
                        ParameterInfo[] ps = method.GetParameters();
                        for (int i = 0; i < ps.Length; i++)
                        {
                            if (ps[i].ParameterType.IsByRef)
                            {
                                WriteValue(w, ValueType(ps[i]), args[i]);
                            }
                        }
                    });
                }
                catch (Exception e)
                {
                    error = e;
                }
            }
            if (error != null)
            {
                reply = Frame(KindFault, id, w => w.Write(error.GetType().FullName + ": " + error.Message));
            }
            try
            {
                Write(reply);
            }
            catch
            {
                Fault();
            }
        }

        #endregion

        #region Framing and serialization

        /// <summary>
        /// A whole frame: length, kind, call id, then what body writes.
        /// </summary>
        private static byte[] Frame(byte kind, int id, Action<BinaryWriter> body)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(0);
            w.Write(kind);
            w.Write(id);
            body(w);
            w.Flush();
            byte[] frame = ms.ToArray();
            BitConverter.GetBytes(frame.Length - 4).CopyTo(frame, 0);
            return frame;
        }

        private void Write(byte[] frame)
        {
            lock (writeLock)
            {
                pipe.Write(frame, 0, frame.Length);
                pipe.Flush();
            }
        }

        private static Type ValueType(ParameterInfo p)
        {
            return p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
        }

        private static DataContractSerializer SerializerFor(Type t)
        {
            return serializers.GetOrAdd(t, x => new DataContractSerializer(x));
        }

        private static void WriteValue(BinaryWriter w, Type type, object value)
        {
            MemoryStream ms = new MemoryStream();
            using (XmlDictionaryWriter xw = XmlDictionaryWriter.CreateBinaryWriter(ms, null, null, false))
            {
                SerializerFor(type).WriteObject(xw, value);
            }
            byte[] bytes = ms.ToArray();
            w.Write(bytes.Length);
            w.Write(bytes);
        }

        private static object ReadValue(BinaryReader r, Type type)
        {
            byte[] bytes = r.ReadBytes(r.ReadInt32());
            using (XmlDictionaryReader xr = XmlDictionaryReader.CreateBinaryReader(bytes, 0, bytes.Length, null, XmlDictionaryReaderQuotas.Max))
            {
                return SerializerFor(type).ReadObject(xr);
            }
        }

        /// <summary>
        /// The operations of a contract and the contracts it extends, by name.
        /// </summary>
        private static Dictionary<string, MethodInfo> OperationsOf(Type contract)
        {
            return operations.GetOrAdd(contract, c => c.GetMethods()
                .Concat(c.GetInterfaces().SelectMany(i => i.GetMethods()))
                .Where(m => m.IsDefined(typeof(OperationContractAttribute), false))
                .GroupBy(m => m.Name)
                .ToDictionary(g => g.Key, g => g.First()));
        }

        #endregion

        /// <summary>
        /// A request waiting for its reply; Reply stays null when the session ended first.
        /// </summary>
        private sealed class PendingCall
        {
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
            public byte Kind;
            public BinaryReader Reply;

            public void Complete(byte kind, BinaryReader reply)
            {
                Kind = kind;
                Reply = reply;
                Done.Set();
            }
        }
    }
}
