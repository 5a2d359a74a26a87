/*
 * Serves the control side of the XAPI service. Clients call Connect to get an id and have their
 * duplex callback recorded, and call Disconnect to drop it. Hardware, product, settings and
 * boot-mode queries go straight to the XAPIProvider. When the target connection state changes,
 * NotifyTargetConnectionStateChanged passes the news to every recorded callback on a background
 * task and drops any connection whose callback throws. All these paths share the connection table
 * and guard it by locking on the table itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.Support.Types;
using System.ServiceModel;
using Seldelio.ZENDAVIK.Support;

namespace Seldelio.ZENDAVIK.DriverSuite.XAPI.Server
{
    /// <summary>
    /// One instance serves every call and calls may run at once, so the connection table must only
    /// be touched under its lock.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
                      ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal class ControlServer : IXAPIServiceContractControl
    {
        private XAPIProvider provider;
        private Dictionary<Guid, Connection> connectionTable;
        /// <summary>
        /// Shutdown cancels this, but it only stops notification tasks that have not yet started,
        /// because the task body never checks the token.
        /// </summary>
        private CancellationTokenSource shutdownCancellationSource;
        private const uint ENTER_BOOT_MODE_MAGIC_NUMBER = 0x0BADBEEF;

        internal ControlServer(XAPIProvider provider)
        {
            this.provider = provider;
            connectionTable = new Dictionary<Guid, Connection>();
            shutdownCancellationSource = new CancellationTokenSource();
        }

        internal void Shutdown()
        {
            shutdownCancellationSource.Cancel();
        }

        // Connection Interface.
        /// <summary>
        /// Registers the caller, taking its callback channel for the target connection
        /// notifications. Returns the id the caller disconnects with.
        /// </summary>
        public Guid Connect()
        {
            // Must run inside a WCF operation on a duplex channel, because the callback comes from
            // the current OperationContext.
            IXAPIServiceContractControlCallback callback = OperationContext.Current.GetCallbackChannel<IXAPIServiceContractControlCallback>();
            Connection c = new Connection()
            {
                Id = Guid.NewGuid(),
                NotifyHardwareConnectedStateChanged = callback.NotifyTargetConnectionStateChanged
            };

            lock (connectionTable)
            {
                connectionTable.Add(c.Id, c);
            }

            return c.Id;
        }

        public void Disconnect(Guid id)
        {
            lock (connectionTable)
            {
                // An unknown or already removed id is ignored.
                if (connectionTable.ContainsKey(id))
                { connectionTable.Remove(id); }
            }
        }

        public void KeepAlive() { }

        public bool IsHardwareConnected()
        {
            return provider.IsHardwareConnected();
        }

        public ProductIdData GetProductIdData()
        {
            return provider.GetProductIdDataProvider();
        }

        public SystemSettings GetSystemSettings()
        {
            return provider.GetSystemSettings();
        }

        public bool EnterBootMode(uint magicNumber)
        {
            // Boot mode is entered only when the caller passes exactly this constant; any other
            // value leaves the provider untouched and returns false.
            if (magicNumber == ENTER_BOOT_MODE_MAGIC_NUMBER)
            {
                provider.EnterBootModeProvider();
                return true;
            }

            return false;
        }

        // Control Interface
        internal void NotifyTargetConnectionStateChanged(Boolean connected, TargetInfo targetInfo)
        {
            Task.Factory.StartNew(() =>
            {
                Guid touchId = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo { ManagedThreadId = Thread.CurrentThread.ManagedThreadId,
                                                                                      HostingFunction = "Control server notify target connection state changed thread" });

                List<Guid> prune = new List<Guid>();

                lock (connectionTable)
                {
                    // Callbacks run one after another while the lock is held, so a slow client
                    // delays Connect, Disconnect and the other clients.
                    foreach (Connection c in connectionTable.Values)
                    {
                        if (c.NotifyHardwareConnectedStateChanged != null)
                        {
                            // A client whose callback throws is collected here and removed after
                            // the loop, because removing from the dictionary during the foreach
                            // would throw.
                            try
                            { c.NotifyHardwareConnectedStateChanged(connected, targetInfo); }
                            catch
                            { prune.Add(c.Id); }
                        }
                    }

                    foreach (Guid g in prune)
                    {
                        connectionTable.Remove(g);
                    }
                }
                ThreadTracker.MarkStopped(touchId);
            },
            shutdownCancellationSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Per-client record holding the id returned by Connect and the callback used for target
        /// connection notices.
        /// </summary>
        private class Connection
        {
            private Boolean shutdown;
            public Guid Id;
            public Seldelio.ZENDAVIK.Support.Delegates.HardwareConnectedStateDelegate NotifyHardwareConnectedStateChanged;
            private Dictionary<Guid, FileTransferData> queuedOutgoingFileTransfers;

            public Connection()
            {
                queuedOutgoingFileTransfers = new Dictionary<Guid, FileTransferData>();
                shutdown = false;
            }
        }
    }
}
