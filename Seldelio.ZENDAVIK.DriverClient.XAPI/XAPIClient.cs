/*
 * Wraps a WCF duplex named-pipe channel to a local XAPI service, so that callers make plain method
 * calls and receive notifications as .NET events. Outgoing calls go straight to the channel.
 * Nearly every one catches all exceptions and returns a fixed fallback value instead. Most
 * incoming callbacks are queued as work items that a background task manager starts on the thread
 * pool, so the callback thread returns at once. Multi-part callbacks for event logs and incoming
 * files are built up in dictionaries keyed by log type or transfer id, and a sweeper drops file
 * transfers that stall. After construction, Connect must succeed to get a connection id and start
 * the keep-alive loop, which detects loss, raises notifications and rebuilds the channel.
 * Disconnect stops every background loop through a shared flag and cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.ServiceModel;
using System.Threading.Tasks;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using static Seldelio.ZENDAVIK.Logging.LogTypes;
using EventLog = Seldelio.ZENDAVIK.Logging.LogTypes.EventLog;
using Seldelio.ZENDAVIK.Config;
using System.Linq;
using Seldelio.ZENDAVIK.Support.Types;
using Seldelio.ZENDAVIK.TCPIP.Discovery;
using Seldelio.ZENDAVIK.Support.SystemSecurity;
using System.Runtime.InteropServices;
using TargetConnectionMode = Seldelio.ZENDAVIK.Support.Types.TargetConnectionMode;
using ConnectionModeChangeResult = Seldelio.ZENDAVIK.DriverSuite.XAPI.Common.XAPICommon.ConnectionModeChangeResult;
using ConfigurationTransferState = Seldelio.ZENDAVIK.DriverSuite.XAPI.Common.XAPICommon.ConfigurationTransferState;
using Seldelio.ZENDAVIK.ModuleIdentification;
using Seldelio.ZENDAVIK.FeatureLicensing.Common;
using DriverOperatingMode = Seldelio.ZENDAVIK.Support.Types.TargetOperatingMode;

namespace Seldelio.ZENDAVIK.DriverClient.XAPI
{
    /// <summary>
    /// Callbacks are not marshalled to any synchronization context, so they run on WCF threads
    /// rather than a UI thread. Reentrant mode lets this client make outgoing channel calls while a
    /// callback is still in progress.
    /// </summary>
    [CallbackBehavior(
        ConcurrencyMode = ConcurrencyMode.Reentrant,
        UseSynchronizationContext = false,
        IncludeExceptionDetailInFaults = true)]
    public class XAPIClient : IXAPIServiceContractNativeCallback
    {
        // Constants

        private const int KEEP_ALIVE_PERIOD_ms = 1000;
        /// <summary>
        /// This constant is not read anywhere in this class. The keep-alive loop's retry spacing
        /// comes from its own 4000 ms sleep plus KEEP_ALIVE_PERIOD_ms.
        /// </summary>
        private const int CONNECTION_RETRY_PERIOD_ms = 5000;
        /// <summary>
        /// This is the longest time, in milliseconds, that the task manager waits between passes
        /// when QueueTask does not signal it.
        /// </summary>
        private const int TaskManagerPeriod = 500;

        // Members

        private IXAPIServiceContractNative channel;
        /// <summary>
        /// The binding and endpoint are kept so that the keep-alive loop can build a replacement
        /// channel with the same settings.
        /// </summary>
        private NetNamedPipeBinding binding;
        private EndpointAddress endpoint;
        /// <summary>
        /// The id returned by the most recent successful channel.Connect, including one made by the
        /// keep-alive loop. It is passed to Disconnect and to the remote file calls.
        /// </summary>
        private Guid connectionId;
        /// <summary>
        /// Read by every background loop as its exit condition. It is set only in Disconnect.
        /// </summary>
        private bool shutdownRequested;
        /// <summary>
        /// This flag is set when a keep-alive call fails and cleared when one succeeds. It makes
        /// the disconnect notifications fire once per outage and also feeds IsXapiOkay.
        /// </summary>
        private bool isFaulted;
        /// <summary>
        /// Ensures at most one keep-alive loop per instance. It is set once and never cleared in
        /// this class.
        /// </summary>
        private bool keepAliveRunning;

        /// <summary>
        /// Holds incoming file transfers that have had a Begin but no Complete yet, keyed by
        /// transfer id. The collection itself serves as the lock for every access.
        /// </summary>
        private Dictionary<Guid, FileTransferData> partialFileTransfers;

        /// <summary>
        /// Its token is passed to the background loops when they are started. Disconnect cancels it
        /// together with setting shutdownRequested.
        /// </summary>
        private CancellationTokenSource shutdownCancellationSource;

        /// <summary>
        /// A monotonic clock started in the constructor. FileTransferData.LastActivity stores its
        /// ElapsedMilliseconds so that the Sweeper can measure inactivity.
        /// </summary>
        private Stopwatch globalTime;

        /// <summary>
        /// Holds one event log under construction per log type, between the Begin and Complete
        /// callbacks. It is locked on itself.
        /// </summary>
        private Dictionary<CoreLogType, EventLog> partialLogs;

        /// <summary>
        /// A set of interests, with duplicates prevented by RegisterInterest, guarded by locking
        /// the list itself.
        /// </summary>
        private List<XAPIInterestedIn> clientInterests;

        /// <summary>
        /// Holds work waiting to be started by TaskManager. It is locked on itself by QueueTask and
        /// by the dequeue step.
        /// </summary>
        private Queue<Func<Task>> taskQueue;
        /// <summary>
        /// Holds tasks already started by TaskManager. Each loop pass removes one of them once it
        /// has completed.
        /// </summary>
        private List<Task> runningTasks;
        /// <summary>
        /// QueueTask sets this event to wake TaskManager early. Otherwise the loop waits
        /// TaskManagerPeriod between passes.
        /// </summary>
        private ManualResetEvent taskManagerController;

        // Events

        public event BasicConnectionStateInfoDelegate HardwareConnectionStateChanged;

        public event XAPIDelegates.NotifyConfigTransferStateDelegate ConfigTransferStateChanged;
        public event XAPIDelegates.TargetConfigurationReceivedDelegate TargetConfigurationReceived;
        public event XAPIDelegates.XAPIConnectionInfoChangedDelegate XAPIConnectionInfoChanged;
        public event HardwareConnectedStateDelegate TargetConnectionStateChanged;
        public event ReprogramingStateUpdateDelegate ReprogrammingOperationStateChanged;
        public event USBConnectionInfoDelegate USBConnectionInfoChanged;
        public event ProductIdDataChangedDelegate ProductIdDataChanged;
        public event GenericProxyFunctionDelegate DriverConnectionFixed;
        public event GenericProxyFunctionDelegate DriverConnectionSevered;
        public event XAPIDelegates.EventLogReceivedDelegate EventLogReceived;
        public event XAPIDelegates.LogInfoReceivedDelegate LogInfoReceived;
        public event XAPIDelegates.ModuleIdentificationDataReceivedDelegate ModuleIdentificationDataReceived;
        public event XAPIDelegates.IncomingFileReceivedDelegate IncomingFileReceived;
        public event XAPIDelegates.FileTransferCompleteDelegate FileTransferComplete;
        public event XAPIDelegates.ModuleOperationStateChangedDelegate ModuleOperationStateChanged;
        public event PendingModuleProgrammingOperationsReceivedDelegate PendingModuleProgrammingOperationsReceived;
        public event SecureSessionStateChangedDelegate SecureSessionStateChanged;
        public event XAPIDelegates.UserLoginStateChangedDelegate UserLoginStateChanged;
        public event MissingSystemModuleDataReceivedDelegate MissingModuleSummaryReceived;
        public event ProductLicenceStateReceivedDelegate ProductLicenceSummaryReceived;
        public event ProductLicenceInstallationResultDelegate ProductLicenceInstallationResultReceived;
        public event XAPIDelegates.FeatureStateSummaryChangedDelegate FeatureStateSummaryChanged;

        /// <summary>
        /// The background loops start before the channel exists, but neither of them touches the
        /// channel. The channel is only created here, and no session exists until Connect is
        /// called.
        /// </summary>
        public XAPIClient()
        {
            this.shutdownRequested = false;
            this.isFaulted = false;
            this.keepAliveRunning = false;
            this.partialFileTransfers = new Dictionary<Guid, FileTransferData>();
            this.globalTime = new Stopwatch();
            this.globalTime.Start();
            
            this.shutdownCancellationSource = new CancellationTokenSource();
            
            this.partialLogs = new Dictionary<CoreLogType, EventLog>();
            
            this.clientInterests = new List<XAPIInterestedIn>();

            this.taskQueue = new Queue<Func<Task>>();
            this.runningTasks = new List<Task>();
            this.taskManagerController = new ManualResetEvent(false);

            // The binding uses no transport security. Buffered messages, the receive size, the
            // buffer size and the pool size are all capped at 409600 bytes.
            binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
            binding.TransferMode = TransferMode.Buffered;
            binding.MaxReceivedMessageSize = 409600;
            binding.MaxBufferSize = 409600;
            binding.MaxBufferPoolSize = 409600;
            // The binding's ReceiveTimeout is ten seconds.
            binding.ReceiveTimeout = TimeSpan.FromSeconds(10);
            // The pipe address is fixed, so the service must be listening on this same local name.
            endpoint = new EndpointAddress("net.pipe://localhost/seldelio/zendavik/xapiserver/native");

            //Start the task manager.
            TaskManager();
            // This starts the loop that discards stalled incoming file transfers. See Sweeper.
            Sweeper();
            // CreateChannel passes this instance as the callback object, so the service's
            // notifications arrive at the public callback methods below.
            channel = DuplexChannelFactory<IXAPIServiceContractNative>.CreateChannel(this, binding, endpoint);
        }

        /// <summary>
        /// This loop drains taskQueue and tracks the tasks it starts. It keeps running until
        /// shutdownRequested is set.
        /// </summary>
        private void TaskManager()
        {
            // Runs as a single async loop on the thread pool. The token passed here only matters
            // if it is cancelled before the loop starts, because the body checks shutdownRequested
            // instead.
            Task.Run(async () =>
            {
                while (!this.shutdownRequested)
                {
                    // When there is nothing queued and nothing running, the pass goes straight to
                    // the wait below.
                    if (taskQueue.Count > 0 || runningTasks.Count > 0)
                    {
                        //Spin-up tasks.
                        lock (taskQueue)
                        {
                            // Every queued item is started in this one pass. Each item runs its
                            // action through Task.Run, so handlers from several notifications can
                            // run at the same time and finish in any order.
                            while (taskQueue.Count > 0)
                            {
                                var task = taskQueue.Dequeue();
                                // Invoking the Func starts the work and returns its Task, and that
                                // Task is stored so its completion can be awaited.
                                runningTasks.Add(task());
                            }
                        }

                        // Each pass awaits one finished task and removes it. With three tasks
                        // running, it takes at least three passes to empty runningTasks, and every
                        // pass ends with a wait of up to 500 ms unless QueueTask signals.
                        if (runningTasks.Count(t => t != null) > 0)
                        {
                            var completedTask = await Task.WhenAny(runningTasks.Where(t => t != null)).ConfigureAwait(false);
                            // Awaiting the finished task would rethrow a fault. The work queued by
                            // QueueTask catches every exception, so these tasks complete normally.
                            await completedTask.ConfigureAwait(false);
                            runningTasks.Remove(completedTask);
                        }
                    }

                    // The event is reset before the wait, so any Set that came earlier in this
                    // pass is cleared. Work queued at that point is picked up by the next pass, at
                    // the latest after TaskManagerPeriod.
                    taskManagerController.Reset();
                    taskManagerController.WaitOne(TaskManagerPeriod);
                }

            }, shutdownCancellationSource.Token);
        }

        /// <summary>
        /// This is how most callbacks hand work to TaskManager, so the WCF callback thread is not
        /// held by event handlers.
        /// </summary>
        private void QueueTask(Action task)
        {
            lock (this.taskQueue)
            {
                // The queued Func runs the action on the thread pool and discards any exception,
                // so a throwing handler cannot end the TaskManager loop.
                this.taskQueue.Enqueue(async () => 
                {
                    await Task.Run(() =>
                    {
                        try
                        {
                            task();
                        }
                        catch { /* Definitely must not die */ }
                    });
                });
            }

            // Waking the manager here lets the work start without waiting out the rest of the 500
            // ms period.
            this.taskManagerController.Set();
        }

        /// <summary>
        /// Checks under the list lock whether RegisterInterest has recorded this interest.
        /// </summary>
        public bool IsInterestedIn(XAPIInterestedIn interest)
        {
            lock (this.clientInterests)
            {
                return this.clientInterests.Contains(interest);
            }
        }

        public void RegisterInterest(XAPIInterestedIn interest)
        {
            lock (this.clientInterests)
            {
                // Registering the same interest twice keeps only one entry.
                if(!this.clientInterests.Contains(interest))
                {
                    this.clientInterests.Add(interest);
                }
            }
        }

        /// <summary>
        /// Every 2 seconds this loop removes incoming file transfers whose last Begin or data chunk
        /// is more than 6000 ms old.
        /// </summary>
        private void Sweeper()
        {
            // The loop body blocks with Thread.Sleep, so it occupies one thread-pool thread until
            // shutdownRequested is set.
            Task.Factory.StartNew(() =>
            {
                while (!this.shutdownRequested)
                {
                    lock (this.partialFileTransfers)
                    {
                        List<Guid> expiredTransfers = new List<Guid>();
                        foreach (var xfer in this.partialFileTransfers)
                        {
                            // For example, a transfer with LastActivity 10000 is dropped once the
                            // clock passes 16000. With a 2-second scan, that happens between 6 and
                            // 8 seconds after its last activity.
                            if (this.globalTime.ElapsedMilliseconds > xfer.Value.LastActivity + 6000)
                            {
                                //This transfer has expired.
                                expiredTransfers.Add(xfer.Key);
                            }
                        }

                        // Expired keys are collected first and removed afterwards, because
                        // removing entries from a Dictionary while enumerating it throws
                        // InvalidOperationException.
                        foreach (var t in expiredTransfers)
                        {
                            this.partialFileTransfers.Remove(t);
                        }
                    }

                    //Run every 2 seconds.
                    System.Threading.Thread.Sleep(2000);
                }

            }, this.shutdownCancellationSource.Token);
        }

        // XAPI Callbacks.
        public void NotifyXAPIConnectionsChanged(List<XAPIConnectionInfo> connections)
        {
            // The connection list is captured and passed to the handlers once TaskManager starts
            // the queued work, after this callback has already returned.
            QueueTask(() =>
            {
                this.XAPIConnectionInfoChanged?.Invoke(connections);
            });
        }

        /// <summary>
        /// Raises TargetConnectionStateChanged through the task queue. KeepAlive also calls this
        /// method with false and a new TargetInfo when it detects a lost connection.
        /// </summary>
        public void NotifyTargetConnectionStateChanged(bool connected, TargetInfo targetInfo)
        {
            QueueTask(() =>
            {
                this.TargetConnectionStateChanged?.Invoke(connected, targetInfo);
            });
        }

        /// <summary>
        /// All five progress values are forwarded unchanged to ReprogrammingOperationStateChanged
        /// through the task queue.
        /// </summary>
        public void NotifyReprogrammingOperationStateChanged(ReprogrammingOperationState state, string status, int percentageComplete,
            double completionTime, int failureCode)
        {
            QueueTask(() =>
            {
                this.ReprogrammingOperationStateChanged?.Invoke(state, status, percentageComplete, completionTime, failureCode);
            });
        }

        /// <summary>
        /// Despite its name, this is a service callback. It forwards per-module progress for one
        /// address and bus to ModuleOperationStateChanged through the task queue.
        /// </summary>
        public void ModuleOperationStateChangedProvider(int address, TargetCANBus busId, ModuleOperationState state, int percentageComplete)
        {
            QueueTask(() =>
            {
                this.ModuleOperationStateChanged?.Invoke(address, busId, state, percentageComplete);
            });
        }

        /// <summary>
        /// Begins collecting an event log of this type. If a collection for the type already
        /// exists, it is kept, so chunks already received are not lost.
        /// </summary>
        public void EventLogsReceivedBeginProvider(CoreLogType type)
        {
            lock (this.partialLogs)
            {
                if (!this.partialLogs.ContainsKey(type))
                {
                    this.partialLogs.Add(type, new EventLog());
                }
            }
        }

        /// <summary>
        /// Appends one chunk to the log collected for this type. Chunks with a null Log are
        /// ignored.
        /// </summary>
        public void EventLogsReceivedChunkProvider(CoreLogType type, EventLog ev)
        {
            if (ev.Log == null)
                return;

            lock (this.partialLogs)
            {
                // A chunk that arrives with no Begin for its type, or after Complete has run, is
                // dropped.
                if (this.partialLogs.ContainsKey(type))
                {
                    // Remaining is overwritten with the newest chunk's value rather than summed.
                    this.partialLogs[type].Remaining = ev.Remaining;
                    this.partialLogs[type].Log.AddRange(ev.Log);
                }
            }
        }

        /// <summary>
        /// Hands the finished log to EventLogReceived and stops collecting for this type. A
        /// Complete without a matching Begin does nothing.
        /// </summary>
        public void EventLogsReceivedCompleteProvider(CoreLogType type)
        {
            lock (this.partialLogs)
            {
                if (this.partialLogs.ContainsKey(type))
                {
                    // The entry is taken out under the lock before the event is queued, so a new
                    // Begin for the same type starts with an empty log.
                    var target = this.partialLogs[type];
                    
                    //Remove the partial log.
                    this.partialLogs.Remove(type);

                    // QueueTask is called while partialLogs is still locked. It only takes the
                    // taskQueue lock and does not run the handler here.
                    QueueTask(() =>
                    {
                        this.EventLogReceived?.Invoke(type, target);
                    });
                }
            }
        }

        /// <summary>
        /// Forwards the log information for this type to LogInfoReceived through the task queue.
        /// </summary>
        public void LogInfoReceivedProvider(CoreLogType type, LogInfoType info, LogInfoData data)
        {
            QueueTask(() =>
            {
                this.LogInfoReceived?.Invoke(type, info, data);
            });
        }

        public void UserLoginStateChangedProvider(XAPIUserLoginInfo userInfo)
        {
            QueueTask(() =>
            {
                this.UserLoginStateChanged?.Invoke(userInfo);
            });
        }

        /// <summary>
        /// Raises MissingModuleSummaryReceived with the list as received, through the task queue.
        /// </summary>
        public void MissingModuleSummaryDataReceivedProvider(List<MissingSystemModule> missing)
        {
            QueueTask(() =>
            {
                this.MissingModuleSummaryReceived?.Invoke(missing);
            });
        }

        /// <summary>
        /// Raises ModuleIdentificationDataReceived through the task queue. Fresh data can be
        /// requested with RequestCachedModuleIdentificationData or ProbeModuleIdentificationData.
        /// </summary>
        public void ModuleIdentificationReceivedProvider(List<ModuleIdentificationData> data)
        {
            QueueTask(() =>
            {
                this.ModuleIdentificationDataReceived?.Invoke(data);
            });
        }

        public void FeatureStateSummaryChangedProvider(VariantFeature.SummaryData summary)
        {
            QueueTask(() =>
            {
                this.FeatureStateSummaryChanged?.Invoke(summary);
            });
        }

        /// <summary>
        /// Forwards the licence state and id together to ProductLicenceSummaryReceived.
        /// </summary>
        public void ProductLicenceSummaryReceivedProvider(ProductLicenceState state, string uid)
        {
            QueueTask(() =>
            {
                this.ProductLicenceSummaryReceived?.Invoke(state, uid);
            });
        }

        public void ProductLicenceInstallationResultReceivedProvider(bool success)
        {
            QueueTask(() =>
            {
                this.ProductLicenceInstallationResultReceived?.Invoke(success);
            });
        }

        /// <summary>
        /// Delivers a whole file in a single callback. It raises the same IncomingFileReceived
        /// event that the chunked Begin/Chunk/Complete sequence raises.
        /// </summary>
        public void IncomingFileReceivedProvider(Guid uid, FileTransferData data)
        {
            QueueTask(() =>
            {
                this.IncomingFileReceived?.Invoke(uid, data);
            });
        }

        /// <summary>
        /// Starts, or restarts, the chunked receipt of a file. Any data already collected under the
        /// same id is discarded.
        /// </summary>
        public void IncomingFileReceivedBeginProvider(Guid uid, FileTransferData.FileTransferAttributes attr)
        {
            lock (this.partialFileTransfers)
            {
                if (!this.partialFileTransfers.ContainsKey(uid))
                {
                    // The entry starts with only its LastActivity set. The Path is filled in later
                    // from the Complete callback's attributes.
                    this.partialFileTransfers.Add(uid, new FileTransferData() { LastActivity = this.globalTime.ElapsedMilliseconds });
                }
                else
                {
                    // A repeated Begin for the same id replaces the entry, which drops any chunks
                    // collected under it.
                    this.partialFileTransfers[uid] = new FileTransferData() { LastActivity = this.globalTime.ElapsedMilliseconds };
                }
            }
        }

        /// <summary>
        /// Finishes a chunked receipt. It does nothing if the id is unknown, for example when the
        /// Sweeper has already expired it.
        /// </summary>
        public void IncomingFileReceivedCompleteProvider(Guid uid, FileTransferData.FileTransferAttributes attr)
        {
            lock (this.partialFileTransfers)
            {
                if (this.partialFileTransfers.ContainsKey(uid))
                {
                    var complete = this.partialFileTransfers[uid];
                    // The path is taken from the attributes passed to Complete, not from the ones
                    // passed to Begin.
                    complete.Path = attr.Path;
                    // Removing the entry under the lock means later chunks for this id are dropped
                    // and the Sweeper never sees it again.
                    this.partialFileTransfers.Remove(uid);

                    QueueTask(() =>
                    {
                        this.IncomingFileReceived?.Invoke(uid, complete);
                    });
                }
            }
        }

        /// <summary>
        /// Appends one received chunk to the transfer's Data stream and refreshes its LastActivity.
        /// </summary>
        public void IncomingFileReceivedDataChunkProvider(Guid uid, byte[] data)
        {
            lock (this.partialFileTransfers)
            {
                // Chunks for an unknown or expired id are silently discarded.
                if (this.partialFileTransfers.ContainsKey(uid))
                {
                    this.partialFileTransfers[uid].Data.Write(data, 0, data.Length);
                    // Refreshing LastActivity on every chunk keeps an active transfer from being
                    // swept. Only a 6-second gap between chunks expires it.
                    this.partialFileTransfers[uid].LastActivity = this.globalTime.ElapsedMilliseconds;
                }
            }
        }

        /// <summary>
        /// Reports the outcome of a file transfer to FileTransferComplete, keyed by the transfer
        /// id.
        /// </summary>
        public void FileTransferCompleteProvider(Guid transferId, bool success)
        {
            QueueTask(() =>
            {
                FileTransferComplete?.Invoke(transferId, success);
            });
        }

        /// <summary>
        /// Raises USBConnectionInfoChanged through the task queue. GetUSBConnectionInfo returns the
        /// current value on demand.
        /// </summary>
        public void NotifyUSBConnectionInfoChanged(USBConnectionInfo usb)
        {
            QueueTask(() =>
            {
                USBConnectionInfoChanged?.Invoke(usb);
            });
        }

        // Connection/Communication methods.
        public void RequestEventLog(CoreLogType type, CANLogRequestData CANLogReqData = null)
        {
            // A failed request is ignored. The log itself arrives later, if at all, through the
            // EventLogsReceived Begin, Chunk and Complete callbacks.
            try
            {
                channel.RequestEventLogs(type, CANLogReqData);
            }
            catch { /* This is by design */}
        }

        /// <summary>
        /// Same as RequestEventLog, but calls the service's V2 request. Failures are ignored in the
        /// same way.
        /// </summary>
        public void RequestEventLogV2(CoreLogType type, CANLogRequestData CANLogReqData = null)
        {
            try
            {
                channel.RequestEventLogsV2(type, CANLogReqData);
            }
            catch { /* This is by design */}
        }

        /// <summary>
        /// This call returns nothing. The answer, if any, comes back through
        /// LogInfoReceivedProvider.
        /// </summary>
        public void RequestLogInfo(CoreLogType type, LogInfoType info)
        {
            try
            {
                channel.RequestLogInfo(type, info);
            }
            catch { /* This is by design */}
        }

        /// <summary>
        /// Returns the summary bytes from the service, or null when the call fails.
        /// </summary>
        public byte[] RequestCANLogSummary()
        {
            try
            {
                return channel.RequestCANLogSummary();
            }
            catch { /* This is by design */}

            return null;
        }

        /// <summary>
        /// Passes a log file name and a destination path to the service. Any failure is discarded.
        /// </summary>
        public void RequestCANLogFile(string CANLogFileName, string toPath)
        {
            try
            {
                channel.RequestCANLogFile(CANLogFileName, toPath);
            }
            catch { /* This is by design */}
        }

        /// <summary>
        /// Returns -1 when the call throws. Any other value comes from the service unchanged.
        /// </summary>
        public Int32 RequestCanLogFlashHealth()
        {
            try
            {
                return channel.RequestCanLogFlashHealth();
            }
            catch { /* This is by design */}

            return -1;
        }

        /// <summary>
        /// Any failure here is ignored.
        /// </summary>
        public void RequestCachedModuleIdentificationData()
        {
            try
            {
                channel.RequestCachedModuleIdentificationData();
            }
            catch (Exception)
            {
                //This is just a cached read that is automatically sent by the daemon upon connection status change.
            }
        }

        /// <summary>
        /// All exceptions are discarded, so the caller cannot tell whether the probe was sent.
        /// </summary>
        public void ProbeModuleIdentificationData()
        {
            try
            {
                channel.ProbeModuleIdentificationData();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Raises ProductIdDataChanged through the task queue. GetProductIdData returns the same
        /// data on demand.
        /// </summary>
        public void NotifyProductIdDataChanged(ProductIdData pid)
        {
            QueueTask(() =>
            {
                this.ProductIdDataChanged?.Invoke(pid);
            });
        }

        /// <summary>
        /// Unlike most callbacks, this one raises its event directly on the calling thread rather
        /// than through the task queue. It also runs on the keep-alive thread when the connection
        /// is lost.
        /// </summary>
        public void NotifyConfigTransferState(ConfigurationTransferState state, string description, int percentageComplete)
        {
            if (ConfigTransferStateChanged != null)
            {
                ConfigTransferStateChanged(state, description, percentageComplete);
            }
        }

        /// <summary>
        /// Also raised synchronously on the callback thread. A throwing handler is not caught in
        /// this method.
        /// </summary>
        public void NotifyActiveConfigurationReceived(TargetConfiguration config)
        {
            if (TargetConfigurationReceived != null)
            {
                TargetConfigurationReceived(config);
            }
        }

       
        /// <summary>
        /// Returns an empty list when the call fails, so "no errors" and "call failed" look the
        /// same to the caller.
        /// </summary>
        public List<TargetErrorCode> GetActiveTargetErrors()
        {
            try
            {
                return channel.GetActiveTargetErrors();
            }
            catch
            {
                // A new empty list is returned on each failure, not a shared instance.
                return new List<TargetErrorCode>();
            }
        }

        /// <summary>
        /// Asks the service to end the listed client connections. Failures are ignored.
        /// </summary>
        public void TerminateXapiClients(List<XAPIConnectionInfo> ci)
        {
            try
            {
                channel.TerminateXapiClients(ci);
            }
            catch { }
        }

        /// <summary>
        /// Returns Usb when the call throws, so a failure cannot be told apart from a real Usb
        /// mode.
        /// </summary>
        public TargetConnectionMode GetExternalConnectionMode()
        {
            try
            {
                return channel.GetExternalConnectionMode();
            }
            catch { /* This is by design */}

            return TargetConnectionMode.Usb;
        }

        /// <summary>
        /// This method has no try/catch, so channel exceptions reach the caller.
        /// </summary>
        public bool IsTargetConnected()
        {
            return channel.IsTargetConnected();
        }

        /// <summary>
        /// Reports true only when the channel is in the Opened state and the keep-alive loop has
        /// not flagged a failure.
        /// </summary>
        public bool IsXapiOkay()
        {
            try
            {
                // If anything here throws, the catch makes the method return false.
                return ((channel as ICommunicationObject).State == CommunicationState.Opened) && !isFaulted;
            }
            catch { /* This is by design */}

            return false;
        }

        /// <summary>
        /// Waits for the service's result, and returns Failed if the call throws.
        /// </summary>
        public ConnectionModeChangeResult ChangeConnectionMode(TargetConnectionMode mode, NetworkClientProfile tcpipConfig)
        {
            try
            {
                return channel.ChangeConnectionMode(mode, tcpipConfig);
            }
            catch { /* This is by design */}

            return ConnectionModeChangeResult.Failed;
        }

        /// <summary>
        /// Only starts the mode change and returns at once. Any exception is ignored.
        /// </summary>
        public void ChangeConnectionModeBegin(TargetConnectionMode mode, NetworkClientProfile tcpipSettings)
        {
            try
            {
                channel.ChangeConnectionModeBegin(mode, tcpipSettings);
            }
            catch { /* This is by design */}
        }


        /// <summary>
        /// Returns null if the call fails.
        /// </summary>
        public NetworkClientProfile GetTcpIpConfig()
        {
            try
            {
                return channel.GetTcpIpConfig();
            }
            catch { /* This is by design */}

            return null;
        }

        

        /// <summary>
        /// Starts the connection-watching loop. It runs only after a successful Connect, and the
        /// flag ensures a second Connect does not start a second loop.
        /// </summary>
        private void KeepAlive()
        {
            if (!this.keepAliveRunning)
            {
                keepAliveRunning = true;

                Task.Factory.StartNew(() =>
                {
                    // Each pass makes one keep-alive call and then sleeps KEEP_ALIVE_PERIOD_ms.
                    // While the service is down, each failed pass sleeps about 5 seconds in total
                    // (4000 ms plus 1000 ms).
                    while (!this.shutdownRequested)
                    {
                        try
                        {
                            channel.KeepAlive();
                            // A successful keep-alive clears the flag, so a later failure produces
                            // the disconnect notifications again.
                            this.isFaulted = false;
                        }
                        catch
                        {
                            // The isFaulted check makes the disconnect notifications fire only on
                            // the first failure of an outage. Later failures in the same outage
                            // only retry the connection.
                            if (!this.isFaulted)
                            {
                                // Listeners see target disconnected, the config transfer ended as
                                // Failed at 100 %, and hardware disconnected, in that order,
                                // before DriverConnectionSevered.
                                NotifyTargetConnectionStateChanged(false, new TargetInfo());
                                //NOTIFY ALL CONFIG TRANSFER STATES AS BEING CANCELLED.
                                NotifyConfigTransferState(ConfigurationTransferState.Failed, "Connection to driver was lost.", 100);
                                // NotifyHardwareState queues work only if
                                // HardwareConnectionStateChanged has subscribers at this moment.
                                NotifyHardwareState(false);
                                this.isFaulted = true;
                                // This handler is invoked synchronously on the keep-alive thread.
                                // An exception from it is not caught by this catch block and would
                                // escape the loop body.
                                DriverConnectionSevered?.Invoke();
                            }

                            //Connection timed out... try again.
                            try
                            {
                                // A faulted WCF channel cannot be reused, so a new one is built
                                // only in that state, on the binding and endpoint made in the
                                // constructor, so its 409600-byte limits and receive timeout hold.
                                if((channel as ICommunicationObject).State == CommunicationState.Faulted)
                                {
                                    // The new channel is a fresh proxy on the same binding and
                                    // endpoint, with this instance as its callback object again.
                                    channel = DuplexChannelFactory<IXAPIServiceContractNative>.CreateChannel(this, binding, endpoint);
                                }

                                // A reconnect gets a new connection id from the service, which
                                // later file transfers and Disconnect then use.
                                this.connectionId = channel.Connect();
                                // After a successful reconnect, isFaulted is false again and the
                                // next keep-alive call runs normally.
                                this.isFaulted = false;
                                // Raised after each successful reconnect, synchronously on the
                                // keep-alive thread.
                                DriverConnectionFixed?.Invoke();
                            }
                            catch (Exception)
                            {
                                //Just wait a bit for the daemon to spin up.
                                System.Threading.Thread.Sleep(4000);
                            }
                        }
                        //Sleep for a set amount and then keep alive.
                        System.Threading.Thread.Sleep(KEEP_ALIVE_PERIOD_ms);
                    }

                }, this.shutdownCancellationSource.Token);
            }
        }

        /// <summary>
        /// Returns 0 when channel.Connect succeeds and -1 when it throws.
        /// </summary>
        public int Connect()
        {
            int ret = -1;

            try
            {
                this.connectionId = channel.Connect();
                ret = 0;
                // The keep-alive loop starts only after a successful connect. A failed Connect
                // leaves no background retry running, so the caller must call Connect again.
                KeepAlive();
            }
            catch { /* This is by design */}

            return ret;
        }

        /// <summary>
        /// Returns a new, default ProductIdData when the call fails.
        /// </summary>
        public ProductIdData GetProductIdData()
        {
            try
            {
                return channel.GetProductIdData();
            }
            catch { /* This is by design */}

            return new ProductIdData();
        }

        /// <summary>
        /// Sends string data. The byte[] overload below calls the service's binary variant instead.
        /// </summary>
        public void WriteProductIdData(byte id, string secret, string data)
        {
            try
            {
                channel.WriteProductIdData(id, secret, data);
            }
            catch { /* This is by design */}
        }

        /// <summary>
        /// Same as the string overload, but the data goes through WriteProductIdDataBinary.
        /// </summary>
        public void WriteProductIdData(byte id, string secret, byte[] data)
        {
            try
            {
                channel.WriteProductIdDataBinary(id, secret, data);
            }
            catch { /* This is by design */}
        }

        /// <summary>
        /// Any failure is ignored.
        /// </summary>
        public void ForceProductIdDataRead()
        {
            try
            {
                channel.ForceProductIdDataRead();
            }
            catch { /* This is by design */}
        }

        /// <summary>
        /// The server is told first, and then the shutdown flag and token stop the background
        /// loops. If any step throws, the loops are still stopped and the channel is aborted
        /// instead of closed.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                // The id sent here is the one from the latest successful Connect, which may have
                // come from a keep-alive reconnect.
                channel.Disconnect(connectionId);
                // The flag and token are set only after the server has been told. If Disconnect on
                // the server throws, the catch block sets them instead.
                this.shutdownRequested = true;
                this.shutdownCancellationSource.Cancel();
                ((IClientChannel)channel).Close();
            }
            catch 
            {
                // This matches the success path, so the loops stop whether or not the server could
                // be reached.
                this.shutdownRequested = true;
                this.shutdownCancellationSource.Cancel();
                ((IClientChannel)channel).Abort();
            }
        }

        /// <summary>
        /// Raises HardwareConnectionStateChanged through the task queue.
        /// </summary>
        public void NotifyHardwareState(bool connected)
        {
            // When there are no subscribers at call time, nothing is queued.
            if (HardwareConnectionStateChanged != null)
            {
                QueueTask(() =>
                {
                    HardwareConnectionStateChanged(connected);
                });
            }
        }

        /// <summary>
        /// Returns false when the call fails, the same as a real "not connected".
        /// </summary>
        public bool IsHardwareConnected()
        {
            try
            {
                return channel.IsHardwareConnected();
            }
            catch { /* This is by design */}

            return false;
        }

        /// <summary>
        /// Returns 0 once TransferConfiguration returns without throwing, and -1 otherwise.
        /// </summary>
        public int UpdateTargetConfig(TargetConfiguration config, string username)
        {
            try
            {
                channel.TransferConfiguration(config, username);
                return 0;
            }
            catch { /* This is by design */}

            return -1;
        } 

        /// <summary>
        /// The number is passed to the service unchanged. Returns false if the call throws.
        /// </summary>
        public bool EnterBootMode(uint magicNumber)
        {
            try
            {
                return channel.EnterBootMode(magicNumber);
            }
            catch { /* This is by design */}

            return false;
        }

        /// <summary>
        /// Passes the number through unchanged, and returns false when the call throws.
        /// </summary>
        public bool EnterRunMode(uint magicNumber)
        {
            try
            {
                return channel.EnterRunMode(magicNumber);
            }
            catch { /* This is by design */}

            return false;
        }

        /// <summary>
        /// Returns false if the call throws, the same as the service refusing.
        /// </summary>
        public bool RebootSystem(uint magicNumber)
        {
            try
            {
                return channel.RebootSystem(magicNumber);
            }
            catch { /* This is by design */}

            return false;
        }

        /// <summary>
        /// Tells the service which CAN bus this client has chosen. Failures are ignored.
        /// </summary>
        public void ClientSelectedCANBusChanged(XAPIConnectionInfo c)
        {
            try
            {
                channel.ClientSelectedCANBusChanged(c);
            }
            catch {  /* This is by design */}
        }
        /// <summary>
        /// Returns 0 only to mean the request call did not throw. The configuration itself arrives
        /// through NotifyActiveConfigurationReceived.
        /// </summary>
        public int RequestTargetConfig()
        {
            try
            {
                channel.RequestTargetConfiguration();
                return 0;
            }
            catch { /* This is by design */}

            return -1;
        }

        /// <summary>
        /// Returns the format string from the service.
        /// </summary>
        public string GetTargetConfigFormat()
        {
            try
            {
                return channel.GetTargetConfigFormat();
            }
            catch { /* this is by design */}

            // "*" is returned when the call fails.
            return "*";
        }
        /// <summary>
        /// Returns a new TargetInfo when the call fails.
        /// </summary>
        public TargetInfo GetConnectedTargetInfo()
        {
            try
            {
                return channel.GetConnectedTargetInfo();
            }
            catch { /* This is by design */}

            return new TargetInfo();
        }

        /// <summary>
        /// Returns a new USBConnectionInfo when the call fails.
        /// </summary>
        public USBConnectionInfo GetUSBConnectionInfo()
        {
            try
            {
                return channel.GetUSBConnectionInfo();
            }
            catch { /* This is by design */}

            return new USBConnectionInfo();
        }

        /// <summary>
        /// Returns an empty list when the call fails.
        /// </summary>
        public List<XAPIConnectionInfo> GetXAPIConnectionInfo()
        {
            try
            {
                return channel.GetXAPIConnections();
            }
            catch { /* This is by design */}

            return new List<XAPIConnectionInfo>();
        }
        /// <summary>
        /// Returns the service's reported mode, or Unknown on any exception.
        /// </summary>
        public DriverOperatingMode GetTargetOperatingMode()
        {
            try
            {
                return channel.GetTargetOperatingMode();
            }
            catch { /* This is by design */}

            // Unknown doubles as the failure value.
            return DriverOperatingMode.Unknown;
        }

        /// <summary>
        /// Returns an empty list when the call fails.
        /// </summary>
        public List<CANBusMetric> GetCANBusMetrics()
        {
            try
            {
                return channel.GetCANBusMetrics();
            }
            catch
            {
                return new List<CANBusMetric>();
            }
        }

        /// <summary>
        /// Returns a new SystemSettings on failure, so callers get an object either way.
        /// </summary>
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

        /// <summary>
        /// Returns the service's result, or false when the call throws.
        /// </summary>
        public bool SetSystemSettings(SystemSettings s)
        {
            try
            {
                return channel.SetSystemSettings(s);
            }
            catch { /* This is by design */}

            return false;
        }

        /// <summary>
        /// Sends the stream to the service in 50000-byte chunks between Begin and Complete calls.
        /// It returns the id from Complete, or Guid.Empty if the service refuses or any step
        /// throws.
        /// </summary>
        public Guid TransferRemoteFile(FileTransferData data)
        {
            try
            {
                var attributes = new FileTransferData.FileTransferAttributes();
                attributes.Path = data.Path;
                // Only the path is sent with Begin. The data goes in the chunk calls tagged with
                // the returned id.
                var uid = channel.TransferRemoteFileBegin(this.connectionId, attributes);
                // Guid.Empty from Begin means the service refused, and nothing is sent.
                if (uid != Guid.Empty)
                {
                    byte[] buffer = new byte[50000];
                    // Reading starts at the stream's current position, not at its beginning.
                    int n = data.Data.Read(buffer, 0, 50000);
                    while (n > 0)
                    {
                        // A read shorter than 50000 bytes is treated as the last chunk. For a
                        // 120000-byte stream this sends 50000, then 50000, then a 20000-byte copy,
                        // and stops. For exactly 100000 bytes it sends two full chunks and stops
                        // when Read returns 0.
                        if (n != 50000)
                        {
                            // A right-sized copy is sent so that stale bytes left in the buffer
                            // from the previous read are not transmitted.
                            byte[] shortBuffer = new byte[n];
                            Array.Copy(buffer, shortBuffer, n);
                            channel.TransferRemoteFileDataChunk(this.connectionId, uid, shortBuffer);
                            break;
                        }
                        else
                        {
                            // A full buffer is sent as it is, and the next read overwrites it.
                            channel.TransferRemoteFileDataChunk(this.connectionId, uid, buffer);
                            n = data.Data.Read(buffer, 0, 50000);
                        }
                    }

                    //Send completed notification.
                    return channel.TransferRemoteFileComplete(this.connectionId, uid);
                }

                return Guid.Empty;
            }
            catch (Exception) 
            {
                // Any exception, including one in the middle of the chunk loop, returns
                // Guid.Empty. No Complete is sent in that case.
                return Guid.Empty;
            }
        }

        /// <summary>
        /// The file, if sent, arrives through the IncomingFileReceived callbacks. Failures here are
        /// ignored.
        /// </summary>
        public void RequestRemoteFile(string remotePath)
        {
            try
            {
                channel.RequestRemoteFile(this.connectionId, remotePath);
            }
            catch { /* This is by design */}
        }

        /// <summary>
        /// Requests reprogramming of the module at this address and bus. Progress comes back
        /// through ModuleOperationStateChangedProvider.
        /// </summary>
        public void RequestModuleReprogram(int address, TargetCANBus busId)
        {
            try
            {
                this.channel.RequestModuleReprogram(address, busId);
            }
            catch { /* This is by design */}
        }

        /// <summary>
        /// Any failure is ignored.
        /// </summary>
        public void CancelModuleReprogram(int address, TargetCANBus busId)
        {
            try
            {
                this.channel.CancelModuleReprogram(address, busId);
            }
            catch { /* This is by design */}
        }

        /// <summary>
        /// Forwards the pending operations list to its event through the task queue.
        /// </summary>
        public void PendingModuleProgrammingOperationsReceivedProvider(List<PendingModuleProgrammingOperation> pending)
        {
            try
            {
                QueueTask(() =>
                {
                    this.PendingModuleProgrammingOperationsReceived?.Invoke(pending);
                });
            }
            catch { /* This is by design */}
        }

        /// <summary>
        /// Unlike most callbacks, this one invokes its handlers directly on the callback thread,
        /// and any exception they throw is swallowed.
        /// </summary>
        public void SecureSessionStateChangedProvider(bool sessionEstablished)
        {
            try
            {
                this.SecureSessionStateChanged?.Invoke(sessionEstablished);
            }
            catch { /* This is by design */}
        }

        /// <summary>
        /// Returns false when the call fails.
        /// </summary>
        public bool IsSecureSessionEstablished()
        {
            try
            {
                return this.channel.IsSecureSessionEstablished();
            }
            catch { /* This is by design */}

            return false;
        }

        /// <summary>
        /// Returns nothing. The login outcome is reported through UserLoginStateChangedProvider.
        /// </summary>
        public void UserLogin(string username, string password)
        {
            try
            {
                this.channel.UserLogin(username, password);
            }
            catch { /* This is by design */}
        }

        /// <summary>
        /// Same as UserLogin, but the password is passed as a list of bytes.
        /// </summary>
        public void UserLoginSpecial(string username, List<byte> password)
        {
            try
            {
                this.channel.UserLoginSpecial(username, password);
            }
            catch { /* This is by design */}
        }

        public void UserLogout()
        {
            try
            {
                this.channel.UserLogout();
            }
            catch { /* This is by design */}
        }

        /// <summary>
        /// Returns false when the call throws, so a failed query reads as "permission not granted".
        /// </summary>
        public bool UserQueryPermission(Permission perm)
        {
            try
            {
                return this.channel.UserQueryPermission(perm);
            }
            catch { /* This is by design */}

            return false;
        } 
        
        /// <summary>
        /// Returns false when the call fails.
        /// </summary>
        public bool UserIsLoggedIn()
        {
            try
            {
                return this.channel.UserIsLoggedIn();
            }
            catch { /* This is by design */}

            return false;
        }


        /// <summary>
        /// Returns a new XAPIUserLoginInfo when the call fails.
        /// </summary>
        public XAPIUserLoginInfo UserGetCurrentInfo()
        {
            try
            {
                return this.channel.UserGetCurrentInfo();
            }
            catch { /* This is by design */}

            return new XAPIUserLoginInfo();
        }

        /// <summary>
        /// Any failure is ignored.
        /// </summary>
        public void EraseFaultLog()
        {
            try
            {
                this.channel.EraseFaultLog();
            }
            catch { /* This is by design */}
        }

        /// <summary>
        /// Any failure is ignored.
        /// </summary>
        public void EraseCANLog()
        {
            try
            {
                this.channel.EraseCANLog();
            }
            catch { /* This is by design */}
        }

        /// <summary>
        /// Has no return value. MissingModuleSummaryReceived is raised only when the service calls
        /// MissingModuleSummaryDataReceivedProvider.
        /// </summary>
        public void GetMissingModuleSummaryData()
        {
            try
            {
                this.channel.GetMissingSystemModuleSummary();
            }
            catch { /* This is by design */}
        }

        /// <summary>
        /// The result, if the service reports one, arrives through
        /// ProductLicenceInstallationResultReceivedProvider.
        /// </summary>
        public void InstallProductLicence(string licence)
        {
            try
            {
                this.channel.InstallProductLicence(licence);
            }
            catch { /* This is by design */}
        }

        /// <summary>
        /// Failures are ignored. The resulting session state is reported through
        /// SecureSessionStateChangedProvider.
        /// </summary>
        public void ForceSecureSessionStart()
        {
            try
            {
                this.channel.ForceSecureSessionStart();
            }
            catch { /* This is by design */}
        }

        /// <summary>
        /// Returns the service's cached summary.
        /// </summary>
        public VariantFeature.SummaryData GetCachedFeatureSummaryData()
        {
            try
            {
                return this.channel.GetCachedFeatureStateSummary();
            }
            catch { /* This is by design */}

                // A new SummaryData is returned when the call throws.
                return new VariantFeature.SummaryData();
        }
    }
}
