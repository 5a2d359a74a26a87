// Stand-in for WCF's duplex named-pipe service model: the host that serves a contract on a
// net.pipe address, one session per connected client.
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;

namespace System.ServiceModel
{
    /// <summary>
    /// Serves one instance (InstanceContextMode.Single) to every client of its endpoints.
    /// </summary>
    public class ServiceHost : CommunicationObject
    {
        private readonly object singletonInstance;
        private readonly List<Endpoint> endpoints = new List<Endpoint>();
        private readonly List<PipeSession> sessions = new List<PipeSession>();
        private volatile bool listening;

        public ServiceHost(object singletonInstance)
        {
            this.singletonInstance = singletonInstance;
            CloseTimeout = TimeSpan.FromSeconds(10);
        }

        public TimeSpan CloseTimeout { get; set; }

        /// <summary>
        /// Serves the contract on the net.pipe address once the host is open.
        /// </summary>
        public void AddServiceEndpoint(Type implementedContract, NetNamedPipeBinding binding, string address)
        {
            endpoints.Add(new Endpoint { Contract = implementedContract, Binding = binding, PipeName = EndpointAddress.PipeNameOf(new Uri(address)) });
        }

        /// <summary>
        /// Starts listening on every endpoint; a pipe name already served elsewhere makes Open throw.
        /// </summary>
        protected override void OnOpen()
        {
            listening = true;
            foreach (Endpoint ep in endpoints)
            {
                NamedPipeServerStream first = NewServerPipe(ep, true);
                new Thread(() => Listen(ep, first)) { IsBackground = true, Name = "ServiceModel listener" }.Start();
            }
        }

        /// <summary>
        /// Stops listening and ends every session.
        /// </summary>
        protected override void OnClose()
        {
            listening = false;
            foreach (Endpoint ep in endpoints)
            {
                // Wakes the listener from its wait, so that it sees the host closing.
                Answers(ep.PipeName);
            }
            List<PipeSession> open;
            lock (sessions)
            {
                open = new List<PipeSession>(sessions);
                sessions.Clear();
            }
            foreach (PipeSession s in open)
            {
                s.Abort();
            }
        }

        /// <summary>
        /// A pipe for the endpoint's next client. The first one fails when another host already
        /// answers on the name, as WCF refuses a second listener on an address.
        /// </summary>
        private static NamedPipeServerStream NewServerPipe(Endpoint ep, bool first = false)
        {
            if (first && Answers(ep.PipeName))
            {
                throw new AddressAlreadyInUseException("Another host already listens on the pipe " + ep.PipeName + ".");
            }
            return new NamedPipeServerStream(ep.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None);
        }

        private static bool Answers(string pipeName)
        {
            using (NamedPipeClientStream probe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                try
                {
                    probe.Connect(0);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Accepts clients one after another; each connected pipe becomes a session of its own.
        /// </summary>
        private void Listen(Endpoint ep, NamedPipeServerStream pipe)
        {
            while (true)
            {
                try
                {
                    pipe.WaitForConnection();
                }
                catch
                {
                    pipe.Dispose();
                    if (!listening)
                    {
                        return;
                    }
                    Thread.Sleep(100);
                    pipe = NewServerPipe(ep);
                    continue;
                }
                if (!listening)
                {
                    pipe.Dispose();
                    return;
                }

                PipeSession session = new PipeSession(ep.Binding, pipe, singletonInstance, ep.Contract);
                lock (sessions)
                {
                    sessions.Add(session);
                }
                EventHandler ended = (s, e) =>
                {
                    lock (sessions)
                    {
                        sessions.Remove(session);
                    }
                };
                session.Closed += ended;
                session.Faulted += ended;
                session.Open();
                pipe = NewServerPipe(ep);
            }
        }

        private sealed class Endpoint
        {
            public Type Contract;
            public NetNamedPipeBinding Binding;
            public string PipeName;
        }
    }
}
