/*
 * Client for a duplex WCF control service reached over a local named pipe; the constructor builds
 * the channel with this instance as its callback target. Connect opens a session, stores the
 * returned connection id and starts a background loop that pings the server about once a second.
 * When a ping throws, the loop raises disconnected-state and severed events once per outage, then
 * retries Connect until it succeeds and raises the fixed event. The query methods forward to the
 * channel and turn any exception into a default result. Disconnect stops the loop through a shared
 * flag and token, then ends the session using the stored id.
 */
#region Using Directives

using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.Support.Types;

#endregion Using Directives

namespace Seldelio.ZENDAVIK.DriverClient.XAPI
{
    public class XAPIControlClient : IXAPIServiceContractControlCallback
    {
        #region Private Data

        /// <summary>
        /// Pause after every loop iteration, whether the ping succeeded or failed.
        /// </summary>
        private const int KEEP_ALIVE_PERIOD_ms = 1000;
        private const int CONNECTION_RETRY_PERIOD_ms = 5000;

        /// <summary>
        /// Replaced by the keep-alive loop after a fault; every method reads this field at call
        /// time, so each uses the newest channel.
        /// </summary>
        private IXAPIServiceContractControl channel;
        private NetNamedPipeBinding binding;
        private EndpointAddress endpoint;

        /// <summary>
        /// Set by each successful Connect, including reconnects in the loop, and passed back to the
        /// server in Disconnect.
        /// </summary>
        private Guid connectionId;

        private bool shutdownRequested;

        /// <summary>
        /// Latches an outage so the severed notifications fire once rather than on every failed
        /// ping; cleared by a successful ping or reconnect.
        /// </summary>
        private bool isFaulted;
        /// <summary>
        /// Ensures repeated Connect calls start only one loop; it is never reset, so after
        /// Disconnect this instance does not start a new loop.
        /// </summary>
        private bool keepAliveRunning;

        private Stopwatch globalTime;

        /// <summary>
        /// The token only stops the task if it is cancelled before the task starts; a running loop
        /// ends through shutdownRequested instead.
        /// </summary>
        CancellationTokenSource shutdownCancellationSource;

        #endregion Private Data

        #region Events

        public event BasicConnectionStateInfoDelegate HardwareConnectionStateChanged;

        public event HardwareConnectedStateDelegate TargetConnectionStateChanged;

        public event GenericProxyFunctionDelegate DriverConnectionFixed;

        public event GenericProxyFunctionDelegate DriverConnectionSevered;

        #endregion Events

        #region Constructors
        public XAPIControlClient()
        {
            shutdownRequested = false;
            isFaulted = false;
            keepAliveRunning = false;
            globalTime = new Stopwatch();
            globalTime.Start();

            shutdownCancellationSource = new CancellationTokenSource();

            // Security is off, transfers are buffered, and the message, buffer and pool sizes are
            // all capped at 409600 bytes.
            binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
            {
                TransferMode = TransferMode.Buffered,
                MaxReceivedMessageSize = 409600,
                MaxBufferSize = 409600,
                MaxBufferPoolSize = 409600,
                ReceiveTimeout = TimeSpan.FromSeconds(10)
            };

            endpoint = new EndpointAddress("net.pipe://localhost/seldelio/zendavik/xapiserver/control");

            // Passing this makes the server's calls to NotifyHardwareState and
            // NotifyTargetConnectionStateChanged arrive on this instance.
            channel = DuplexChannelFactory<IXAPIServiceContractControl>.CreateChannel(this, binding, endpoint);
        }
        #endregion

        #region Client-side xAPI Methods

        private void KeepAlive()
        {
            if(!keepAliveRunning)
            {
                keepAliveRunning = true;
                Task.Factory.StartNew(() =>
                {
                    /* keeep-alive and connection-check monitor */
                    while (!shutdownRequested)
                    {
                        try
                        {
                            /* keep-alive */
                            channel.KeepAlive();

                            // Clearing the latch lets a later failure be reported again.
                            isFaulted = false;
                        }
                        catch
                        {
                            /* update hardware connection state */
                            if (!isFaulted)
                            {
                                /* notify system changed */
                                NotifyTargetConnectionStateChanged(false, new TargetInfo());

                                // The latch is set only after these notifications, so all of them
                                // run before further failures are silenced.
                                NotifyHardwareState(false);
                                isFaulted = true;

                                DriverConnectionSevered?.Invoke();
                            }

                            /* attempt resurect server connection */
                            try
                            {
                                // A faulted WCF channel cannot be reopened, so a fresh channel is
                                // created; a merely closed or unopened one is reused by calling
                                // Connect again. The new channel uses the constructor's binding
                                // and endpoint, so the 409600-byte limits hold after a reconnect.
                                if ((channel as ICommunicationObject).State == CommunicationState.Faulted)
                                {
                                    channel = DuplexChannelFactory<IXAPIServiceContractControl>.CreateChannel(this, binding, endpoint);
                                }

                                // Each reconnect replaces the stored id, so a later Disconnect
                                // ends the newest session.
                                connectionId = channel.Connect();

                                isFaulted = false;

                                // No hardware or target state event is raised here.
                                DriverConnectionFixed?.Invoke();
                            }
                            catch (Exception)
                            {

                                // Together with the 1000 ms sleep below, a failed reconnect waits
                                // about 5000 ms before the next ping.
                                System.Threading.Thread.Sleep(4000);
                            }
                        }
                        /* disconnect/reconnect sleep period */
                        System.Threading.Thread.Sleep(KEEP_ALIVE_PERIOD_ms);
                    }
                }, shutdownCancellationSource.Token);
            }
        }

        public int Connect()
        {
            // -1 means the first connection threw; the exception is swallowed and no loop starts,
            // so the caller must retry. 0 means success.
            int result = -1;

            try
            {
                /* connect to service */
                connectionId = channel.Connect();

                result = 0;

                // The loop starts only after a successful first connection.
                KeepAlive();
            }
            catch
            {
            }

            return result;
        }

        public void Disconnect()
        {
            try
            {
                // Shutdown is flagged before the server disconnect; on any exception
                // the channel is aborted rather than closed.
                shutdownRequested = true;
                shutdownCancellationSource.Cancel();

                channel.Disconnect(connectionId);

                (channel as IClientChannel).Close();
            }
            catch
            {
                (channel as IClientChannel).Abort();
            }
        }

        public bool IsHardwareConnected()
        {
            try
            {
                return channel.IsHardwareConnected();
            }
            catch
            {
                // False covers both a disconnected device and an unreachable server; callers
                // cannot tell these apart.
                return false;
            }
        }

        public bool EnterBootMode(uint magicNumber)
        {
            try
            {
                return channel.EnterBootMode(magicNumber);
            }
            catch
            {
                // Any exception, including a lost channel, is reported the same way as a refused
                // request.
                return false;
            }
        }

        public ProductIdData GetProductIdData()
        {
            try
            {
                return channel.GetProductIdData();
            }
            catch
            {
                // A failed call returns a freshly constructed object rather than null.
                return new ProductIdData();
            }
        }

        public SystemSettings GetSystemSettings()
        {
            try
            {
                return channel.GetSystemSettings();
            }
            catch
            {
                return new SystemSettings();
            }
        }
        #endregion

        #region Server-side connection notifications
        /// <summary>
        /// Called by the server through the callback contract and by the keep-alive loop during an
        /// outage, so handlers may run on the loop's background thread.
        /// </summary>
        public void NotifyHardwareState(bool connected)
        {
            HardwareConnectionStateChanged?.Invoke(connected);
        }

        public void NotifyTargetConnectionStateChanged(bool connected, TargetInfo targetInfo)
        {
            TargetConnectionStateChanged?.Invoke(connected, targetInfo);
        }
        #endregion
    }
}
