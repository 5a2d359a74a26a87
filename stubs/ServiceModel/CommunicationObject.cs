// Stand-in for WCF's duplex named-pipe service model: communication objects, their states and the
// channel interfaces that proxies and the service host expose.
using System;

namespace System.ServiceModel
{
    /// <summary>
    /// Life cycle of a channel or host.
    /// </summary>
    public enum CommunicationState
    {
        Created,
        Opening,
        Opened,
        Closing,
        Closed,
        Faulted
    }

    /// <summary>
    /// Something that opens, closes and may fault.
    /// </summary>
    public interface ICommunicationObject
    {
        CommunicationState State { get; }
        event EventHandler Closed;
        event EventHandler Faulted;
        void Open();
        void Close();
        void Abort();
    }

    /// <summary>
    /// The extra face of a client proxy made by DuplexChannelFactory.
    /// </summary>
    public interface IClientChannel : ICommunicationObject
    {
    }

    /// <summary>
    /// State machine shared by the host and the session channels: Faulted and Closed are raised once.
    /// </summary>
    public abstract class CommunicationObject : ICommunicationObject
    {
        private readonly object stateLock = new object();
        private readonly object openLock = new object();
        private bool ended;

        public CommunicationState State { get; private set; }

        public event EventHandler Closed;
        public event EventHandler Faulted;

        /// <summary>
        /// Opens the object once (concurrent callers wait for it); opening a faulted or closed object
        /// throws.
        /// </summary>
        public void Open()
        {
            lock (openLock)
            {
                lock (stateLock)
                {
                    if (State == CommunicationState.Opened)
                    {
                        return;
                    }
                    ThrowIfUnusable();
                    State = CommunicationState.Opening;
                }
                try
                {
                    OnOpen();
                }
                catch
                {
                    Fault();
                    throw;
                }
                lock (stateLock)
                {
                    if (State == CommunicationState.Opening)
                    {
                        State = CommunicationState.Opened;
                    }
                }
            }
        }

        /// <summary>
        /// Closes the object. A faulted object cannot be closed, only aborted, as in WCF.
        /// </summary>
        public void Close()
        {
            lock (stateLock)
            {
                if (State == CommunicationState.Faulted)
                {
                    throw new CommunicationObjectFaultedException("The communication object cannot be closed because it is in the Faulted state.");
                }
            }
            End(false);
        }

        /// <summary>
        /// Drops the object at once; a faulted object moves on to Closed.
        /// </summary>
        public void Abort()
        {
            lock (stateLock)
            {
                if (State == CommunicationState.Faulted)
                {
                    State = CommunicationState.Closed;
                }
                else if (ended)
                {
                    return;
                }
            }
            if (State == CommunicationState.Closed)
            {
                Closed?.Invoke(this, EventArgs.Empty);
                return;
            }
            End(false);
        }

        /// <summary>
        /// Puts the object in the Faulted state, frees its resources and raises Faulted.
        /// </summary>
        internal void Fault()
        {
            End(true);
        }

        /// <summary>
        /// Ends the object once: frees its resources, then raises Faulted or Closed.
        /// </summary>
        private void End(bool faulted)
        {
            lock (stateLock)
            {
                if (ended)
                {
                    return;
                }
                ended = true;
                State = faulted ? CommunicationState.Faulted : CommunicationState.Closing;
            }
            OnClose();
            if (faulted)
            {
                Faulted?.Invoke(this, EventArgs.Empty);
                return;
            }
            lock (stateLock)
            {
                State = CommunicationState.Closed;
            }
            Closed?.Invoke(this, EventArgs.Empty);
        }

        internal void ThrowIfUnusable()
        {
            if (State == CommunicationState.Faulted)
            {
                throw new CommunicationObjectFaultedException("The communication object cannot be used for communication because it is in the Faulted state.");
            }
            if (State == CommunicationState.Closed || State == CommunicationState.Closing)
            {
                throw new CommunicationObjectAbortedException("The communication object has been closed or aborted.");
            }
        }

        protected abstract void OnOpen();

        protected abstract void OnClose();
    }
}
