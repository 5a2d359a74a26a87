/*
 * Runs a single WCF service instance that sits between duplex clients and an XAPIProvider. A
 * client calls Connect to get a Guid; the server stores a NativeConnection whose delegates are
 * bound to that client's callback channel. Provider events and the internal Notify methods fan out
 * to every stored connection under the connectionTable lock, and any client whose callback throws
 * is removed from the table. Client requests are passed straight to the provider. Uploads follow a
 * set order: TransferRemoteFileBegin, then any number of TransferRemoteFileDataChunk calls, then
 * TransferRemoteFileComplete, and they are buffered per connection until they are handed to the
 * provider or expire after about 6000 ms of inactivity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.Config;
using Seldelio.ZENDAVIK.Support.Types;
using static Seldelio.ZENDAVIK.Logging.LogTypes;
using Seldelio.ZENDAVIK.ModuleIdentification;
using System.IO;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.TCPIP.Discovery;

using Seldelio.ZENDAVIK.FeatureLicensing.Common;
using static Seldelio.ZENDAVIK.FeatureLicensing.Common.VariantFeature;
using static Seldelio.ZENDAVIK.DriverSuite.XAPI.Common.XAPIDelegates;
using Seldelio.ZENDAVIK.Support.Delegates;
using static Seldelio.ZENDAVIK.DriverSuite.XAPI.Common.XAPICommon;
using EventLog = Seldelio.ZENDAVIK.Logging.LogTypes.EventLog;
using PendingModuleProgrammingOperationsReceivedDelegate = Seldelio.ZENDAVIK.Support.Delegates.PendingModuleProgrammingOperationsReceivedDelegate;

namespace Seldelio.ZENDAVIK.DriverSuite.XAPI.Server {
	/// <summary>
	/// One instance serves every client, and calls may run on several threads at once. For that
	/// reason, shared state is guarded by locking connectionTable and each connection's upload
	/// dictionary.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	internal class NativeServer : IXAPIServiceContractNative {

#region "Private vars"//================================================================================

		/// <summary>
		/// A caller must pass exactly this value for EnterBootMode to reach the provider; any other
		/// value returns false and does nothing.
		/// </summary>
		private const uint ENTER_BOOT_MODE_MAGIC_NUMBER = 195935983;
		/// <summary>
		/// EnterRunMode compares its argument against this value and calls the provider only on an
		/// exact match.
		/// </summary>
		private const uint ENTER_RUN_MODE_MAGIC_NUMBER = 195935983;
		/// <summary>
		/// RebootSystem acts only when its argument equals this value; otherwise it returns false.
		/// </summary>
		private const uint SYSTEM_REBOOT_MAGIC_NUMBER = 1248142408;

		/// <summary>
		/// This token is passed to the broadcast and file-dispatch tasks. Cancelling it stops only
		/// tasks that have not started yet; a task that is already running finishes its loop.
		/// </summary>
		private CancellationTokenSource shutdownCancellationSource = new CancellationTokenSource();

		/// <summary>
		/// Holds the state for one connected client: delegates that forward each notification over
		/// its callback channel, plus a queue of partly uploaded files that a background sweeper
		/// prunes.
		/// </summary>
		private class NativeConnection {
			/// <summary>
			/// This is the key under which the connection sits in connectionTable. Broadcast loops
			/// collect it when a callback fails so the entry can be removed afterwards.
			/// </summary>
			public Guid Id;
			public BasicConnectionStateInfoDelegate BasicConnectionStateCallback;
			public NotifyConfigTransferStateDelegate NotifyConfigTransferStateCallback;
			public TargetConfigurationReceivedDelegate NotifyTargetConfigurationReceived;
			public XAPIConnectionInfoChangedDelegate NotifyXAPIConnectionInfoChanged;
			public HardwareConnectedStateDelegate NotifyHardwareConnectedStateChanged;
			public ReprogramingStateUpdateDelegate NotifyReprogrammingOperationStateChanged;
			public USBConnectionInfoDelegate NotifyUSBConnectionInfoChanged;
			public ProductIdDataChangedDelegate NotifyProductIdDataChanged;
			public EventLogReceivedOperationDelegate EventLogReceivedBegin;
			public EventLogReceivedOperationDelegate EventLogReceivedComplete;
			public EventLogReceivedChunkDelegate EventLogReceivedChunk;
			public LogInfoReceivedDelegate LogInfoReceived;
			public ModuleIdentificationDataReceivedDelegate ModuleIdentificationDataReceived;
			public IncomingFileReceivedDelegate IncomingFileReceived;
			public IncomingFileReceivedOperationDelegate IncomingFileReceivedBegin;
			public IncomingFileReceivedOperationDelegate IncomingFileReceivedComplete;
			public IncomingFileReceivedChunkDelegate IncomingFileReceivedDataChunk;
			public FileTransferCompleteDelegate FileTransferComplete;
			public ModuleOperationStateChangedDelegate ModuleOperationStateChanged;
			/// <summary>
			/// The log, pending-programming and missing-module broadcasts query this first. An
			/// exception thrown here removes the client just as a failing notification would.
			/// </summary>
			public IsInterestedInTypeDelegate IsInterestedIn;
			public PendingModuleProgrammingOperationsReceivedDelegate PendingModuleProgrammingOperationsReceived;
			public SecureSessionStateChangedDelegate SecureSessionStateChanged;
			public UserLoginStateChangedDelegate UserLoginStateChanged;
			public MissingSystemModuleDataReceivedDelegate MissingSystemModuleSummaryDataReceived;
			public ProductLicenceStateReceivedDelegate ProductLicenceSummaryReceived;
			public ProductLicenceInstallationResultDelegate ProductLicenceInstallationResultReceived;
			public FeatureStateSummaryChangedDelegate FeatureStateSummaryChanged;

			#region "private variables"//========================================================

			/// <summary>
			/// Passed to the sweeper task. Cancelling it only matters if the task has not started
			/// yet; a running loop ends through the shutdown flag.
			/// </summary>
			private CancellationTokenSource sweeperCancellationSource = null;
			/// <summary>
			/// The sweeper reads this on each pass. Setting it true makes the loop exit after its
			/// current sleep.
			/// </summary>
			private Boolean shutdown;
			/// <summary>
			/// Maps each upload's transfer id to its buffered data. The dictionary is also the lock
			/// object shared by the sweeper and the three upload methods.
			/// </summary>
			private Dictionary<Guid, FileTransferData> queuedOutgoingFileTransfers;
			#endregion//==========================================================================

			/// <summary>
			/// Every instance starts its own sweeper as soon as it is built, including instances
			/// created in Connect before any upload exists.
			/// </summary>
			public NativeConnection() {
				queuedOutgoingFileTransfers = new Dictionary<Guid, FileTransferData>();
				shutdown = false;
				sweeperCancellationSource = new CancellationTokenSource();
				Sweeper();
			}

			/// <summary>
			/// Stops the sweeper of a client that has gone.
			/// </summary>
			public void Stop() {
				// The flag is what actually ends the sweeper loop, at most one 2000 ms sleep
				// later.
				shutdown = true;
				sweeperCancellationSource.Cancel();
			}

			/// <summary>
			/// Performs the same shutdown as Stop when the object is finalized.
			/// </summary>
			~NativeConnection() {
				shutdown = true;
				sweeperCancellationSource.Cancel();
			}

			/// <summary>
			/// Background loop that checks the queued uploads every 2000 ms against the global
			/// clock and drops the ones idle for more than 6000 ms, all under the queue lock.
			/// </summary>
			private void Sweeper() {
				// LongRunning asks the scheduler for a dedicated thread, because this loop sleeps
				// for most of its life.
				Task.Factory.StartNew(new Action(() => {
				while (!shutdown) {
					lock (queuedOutgoingFileTransfers) {
						// Reads the shared stopwatch, which counts milliseconds since the
						// NativeServer type was first initialised, so every connection measures
						// against the same clock.
						long time = GetTime();
						// Expired keys are gathered first and removed in a second loop, because
						// removing entries from a Dictionary while enumerating it throws.
						List<Guid> pop = new List<Guid>();
						foreach (KeyValuePair<Guid, FileTransferData> kvp in queuedOutgoingFileTransfers) {
							// An entry is removed only when idle for strictly more than 6000 ms.
							// For example, with LastActivity 10000, it survives at time 16000 and
							// is removed at 16001. Because passes run every 2000 ms, actual
							// removal happens between about 6000 and 8000 ms of idleness.
							if (time > kvp.Value.LastActivity + 6000) {
								pop.Add(kvp.Key);
							}
						}

						foreach (Guid key in pop) {
							queuedOutgoingFileTransfers.Remove(key);
						}
					}

					// The sleep happens outside the lock, so uploads can add and write entries
					// between passes.
					Thread.Sleep(2000);
				}
			}), sweeperCancellationSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

			}

			/// <summary>
			/// Creates a fresh transfer id and an entry holding the requested path, stamped with
			/// the current time so the sweeper measures idleness from here.
			/// </summary>
			public Guid NewOutgoingFileTransfer(FileTransferData.FileTransferAttributes attr) {
				lock (queuedOutgoingFileTransfers) {
					Guid transferId = Guid.NewGuid();
					queuedOutgoingFileTransfers.Add(transferId, new FileTransferData() { Path = attr.Path, LastActivity = GetTime() });
					return transferId;
				}
			}

			/// <summary>
			/// If the id is unknown, because it was never created or the sweeper already dropped
			/// it, the chunk is discarded silently. Each accepted chunk refreshes LastActivity, so
			/// an upload stays alive as long as chunks keep arriving within about 6000 ms of each
			/// other.
			/// </summary>
			public void StoreOutgoingDataChunk(Guid queuedTransferId, byte[] chunk) {
				lock (queuedOutgoingFileTransfers) {
					if (queuedOutgoingFileTransfers.ContainsKey(queuedTransferId)) {
						queuedOutgoingFileTransfers[queuedTransferId].Data.Write(chunk, 0, chunk.Length);
						queuedOutgoingFileTransfers[queuedTransferId].LastActivity = GetTime();
					}
				}
			}

			/// <summary>
			/// Removes the entry while still under the lock, so the sweeper cannot drop it
			/// afterwards. A second call with the same id returns null.
			/// </summary>
			public FileTransferData CompleteOutgoingFileTransfer(Guid queuedTransferId) {
				lock (queuedOutgoingFileTransfers) {
					if (queuedOutgoingFileTransfers.ContainsKey(queuedTransferId)) {
						//take it out of the queued list
						FileTransferData transfer = queuedOutgoingFileTransfers[queuedTransferId];
						queuedOutgoingFileTransfers.Remove(queuedTransferId);
						return transfer;
					}
				}

				return null;
			}
		}

		/// <summary>
		/// A static stopwatch started once in the static constructor. GetTime exposes its elapsed
		/// milliseconds to the upload timestamps and the sweeper.
		/// </summary>
		private static Stopwatch globalTime;
		/// <summary>
		/// Set while a connection-mode change is in progress, so another change request is refused
		/// or ignored until it clears.
		/// </summary>
		private bool connectionModeChanging = false;
		/// <summary>
		/// Maps each client's Guid to its connection. Every read, add and remove is done under a
		/// lock on this dictionary.
		/// </summary>
		private Dictionary<Guid, NativeConnection> connectionTable = new Dictionary<Guid, NativeConnection>();

#endregion//============================================================================================


#region "External data providers/handlers"//============================================================

		/// <summary>
		/// Receives every request forwarded by this class and raises the events subscribed to in
		/// the constructor.
		/// </summary>
		private XAPIProvider provider = null;

#endregion//============================================================================================


#region "Public Methods"//==============================================================================

		static NativeServer() {
			globalTime = new Stopwatch();
			globalTime.Start();
		}

		/// <summary>
		/// Returns whole milliseconds since type initialisation. The value only grows, which the
		/// idle comparison in the sweeper relies on.
		/// </summary>
		public static long GetTime() {
			return globalTime.ElapsedMilliseconds;
		}

		/// <summary>
		/// Subscribes a handler to each provider event. Each handler sends the event to every
		/// connection present in the table at the moment it fires.
		/// </summary>
		public NativeServer(XAPIProvider provider) {

			this.provider = provider;

			this.provider.EventLogReceived += HandleIncomingEventLog;
			this.provider.LogInfoReceived += HandleIncomingLogInfo;
			this.provider.ModuleIdentificationDataReceived += HandleIncomingModuleIDData;
			this.provider.ModuleOperationStateChanged += HandleModuleOperationStateChange;
			this.provider.PendingModuleProgrammingOperationsReceived += OnPendingModuleProgrammingOperationsReceived;
			this.provider.SecureSessionStateChanged += OnSecureSessionStateChanged;
			this.provider.UserLoginStateChanged += OnUserLoginStateChanged;
			this.provider.MissingSystemModuleDataReceived += OnMissingModuleSummaryDataReceived;
			this.provider.ProductLicenceSummaryReceived += OnProductLicenceSummaryReceived;
			this.provider.ProductLicenceInstallationResultReceived += OnProductLicenceInstallationResultReceived;
			this.provider.FeatureStateSummaryChanged += OnFeatureStateSummaryChanged;
		}

		/// <summary>
		/// Notifies only the client with the given uid, on a background task. The table lock is
		/// held just for the lookup, so other table users are not held up during the remote call. A
		/// failing callback removes that client.
		/// </summary>
		public void NotifyFileTransferComplete(Guid uid, Guid fileTransferId, bool success) {
			Task.Factory.StartNew(new Action(() => {
				// Registers the worker thread with ThreadTracker under a descriptive name;
				// MarkStopped at the end of the task clears it.
				Guid thread = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo() { ManagedThreadId = Thread.CurrentThread.ManagedThreadId, HostingFunction = "Native server notify file transfer complete thread" });
				//find client
				NativeConnection c = null;
				lock (connectionTable) {
					if (connectionTable.ContainsKey(uid)) {
						c = connectionTable[uid];
					}
				}

				if (c != null) {
					try {
						c.FileTransferComplete(fileTransferId, success);
					} catch {
						lock (connectionTable) {
							if (connectionTable.ContainsKey(uid)) {
								connectionTable.Remove(uid);
							}
						}
					}
				}
				ThreadTracker.MarkStopped(thread);
			}), shutdownCancellationSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

		}

		/// <summary>
		/// Streams a file to one client as a Begin call, a series of data chunks of at most 50000
		/// bytes, and a Complete call, with the client's uid passed in each callback. Any exception
		/// along the way removes the client from the table.
		/// </summary>
		public void DispatchIncomingFileToNative(Guid uid, FileTransferData data) {
			Task.Factory.StartNew(new Action(() => {
				Guid thread = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo() { ManagedThreadId = Thread.CurrentThread.ManagedThreadId, HostingFunction = "Native server dispatch incoming file thread" });

				//find client
				NativeConnection c = null;
				lock (connectionTable) {
					if (connectionTable.ContainsKey(uid)) {
						c = connectionTable[uid];
					}
				}

				//dispatch to client
				if (c != null) {
					try {
						c.IncomingFileReceivedBegin(uid, new FileTransferData.FileTransferAttributes() { Path = data.Path });
						//data chunking
						byte[] chunk = new byte[50000];
						// Worked example: a 120000-byte stream is read as 50000, 50000 and then
						// 20000 bytes. That gives two full chunks, then a 20000-byte copy, then
						// the loop stops. A stream of exactly 100000 bytes gives two full chunks,
						// and the third read returns 0, which ends the loop.
						int written = data.Data.Read(chunk, 0, 50000);
						while (written > 0) {
							// Any read shorter than 50000 bytes is treated as the last one: the
							// bytes are copied into a buffer of exactly that length, sent, and the
							// loop exits without reading again.
							if (written != 50000) {
								byte[] rChunk = new byte[written];
								Array.Copy(chunk, rChunk, written);
								c.IncomingFileReceivedDataChunk(uid, rChunk);
								break;
							} else {
								// A full read sends the whole 50000-byte buffer, and the next read
								// refills that same array.
								c.IncomingFileReceivedDataChunk(uid, chunk);
							}
							written = data.Data.Read(chunk, 0, 50000);
						}

						c.IncomingFileReceivedComplete(uid, new FileTransferData.FileTransferAttributes() { Path = data.Path });
					} catch {
						lock (connectionTable) {
							if (connectionTable.ContainsKey(uid)) {
								connectionTable.Remove(uid);
							}
						}
					}
				}
				ThreadTracker.MarkStopped(thread);

			}), shutdownCancellationSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}

		public void ClientSelectedCANBusChanged(XAPIConnectionInfo c) {
			// The null-conditional call means nothing happens when the provider has no handler
			// set.
			provider.SelectedCANBusChanged?.Invoke(c);
		}

		/// <summary>
		/// Sends the event synchronously, on the thread that raised it, while holding the table
		/// lock. Connections without this delegate are skipped. Clients whose call throws are
		/// collected and removed only after the loop, because the dictionary cannot change during
		/// enumeration.
		/// </summary>
		private void HandleModuleOperationStateChange(int address, TargetCANBus busId, ModuleOperationState state, int percentageComplete) {
			lock (connectionTable) {
				List<Guid> markedForRemove = new List<Guid>();
				foreach (NativeConnection c in connectionTable.Values) {
					try {
						if (c.ModuleOperationStateChanged != null) {
							c.ModuleOperationStateChanged(address, busId, state, percentageComplete);
						}
					} catch {
						markedForRemove.Add(c.Id);
					}
				}

				foreach (Guid id in markedForRemove) {
					connectionTable.Remove(id);
				}
			}
		}

		/// <summary>
		/// Invoked without a null check, so an unset provider delegate raises
		/// NullReferenceException back to the calling client. The same holds for the other
		/// pass-through calls that use .Invoke.
		/// </summary>
		public void UserLogin(string username, string password) {
			provider.UserLogin.Invoke(username, password);
		}

		public void UserLoginSpecial(string username, List<byte> password) {
			provider.UserLoginSpecial.Invoke(username, password);
		}

		public void UserLogout() {
			provider.UserLogout.Invoke();
		}

		public bool UserQueryPermission(Support.SystemSecurity.Permission perm) {
			return provider.UserQueryPermission.Invoke(perm);
		}

		public bool UserIsLoggedIn() {
			return provider.UserIsLoggedIn.Invoke();
		}

		public XAPIUserLoginInfo UserGetCurrentInfo() {
			return provider.UserGetCurrentInfo.Invoke();
		}

		/// <summary>
		/// Sends the new login state to every client that has the delegate set, and drops any
		/// client whose call throws.
		/// </summary>
		private void OnUserLoginStateChanged(XAPIUserLoginInfo userInfo) {
			lock (connectionTable) {
				List<Guid> markedForRemove = new List<Guid>();
				foreach (NativeConnection c in connectionTable.Values) {
					try {
						if (c.UserLoginStateChanged != null) {
							c.UserLoginStateChanged(userInfo);
						}
					} catch {
						markedForRemove.Add(c.Id);
					}
				}

				foreach (Guid id in markedForRemove) {
					connectionTable.Remove(id);
				}
			}
		}

		/// <summary>
		/// Sends whether a secure session is established, following the same skip-null,
		/// remove-on-throw pattern.
		/// </summary>
		private void OnSecureSessionStateChanged(bool sessionEstablished) {
			lock (connectionTable) {
				List<Guid> markedForRemove = new List<Guid>();
				foreach (NativeConnection c in connectionTable.Values) {
					try {
						if (c.SecureSessionStateChanged != null) {
							c.SecureSessionStateChanged(sessionEstablished);
						}
					} catch {
						markedForRemove.Add(c.Id);
					}
				}

				foreach (Guid id in markedForRemove) {
					connectionTable.Remove(id);
				}
			}
		}

		/// <summary>
		/// Only clients whose IsInterestedIn returns true for PendingModuleProgrammingOperations
		/// receive the list.
		/// </summary>
		private void OnPendingModuleProgrammingOperationsReceived(List<PendingModuleProgrammingOperation> pending) {
			lock (connectionTable) {
				List<Guid> markedForRemove = new List<Guid>();
				foreach (NativeConnection c in connectionTable.Values) {
					try {
						if (c.IsInterestedIn(XAPIInterestedIn.PendingModuleProgrammingOperations)) {
							if (c.PendingModuleProgrammingOperationsReceived != null) {
								c.PendingModuleProgrammingOperationsReceived(pending);
							}
						}
					} catch {
						markedForRemove.Add(c.Id);
					}
				}

				foreach (Guid id in markedForRemove) {
					connectionTable.Remove(id);
				}
			}
		}

		/// <summary>
		/// Gated by the same PendingModuleProgrammingOperations interest as the pending-operations
		/// broadcast.
		/// </summary>
		private void OnMissingModuleSummaryDataReceived(List<MissingSystemModule> missing) {
			lock (connectionTable) {
				List<Guid> markedForRemove = new List<Guid>();
				foreach (NativeConnection c in connectionTable.Values) {
					try {
						if (c.IsInterestedIn(XAPIInterestedIn.PendingModuleProgrammingOperations)) {
							if (c.MissingSystemModuleSummaryDataReceived != null) {
								c.MissingSystemModuleSummaryDataReceived(missing);
							}
						}
					} catch {
						markedForRemove.Add(c.Id);
					}
				}

				foreach (Guid id in markedForRemove) {
					connectionTable.Remove(id);
				}
			}
		}

		/// <summary>
		/// Runs on a task so the provider's raising thread returns at once. The whole fan-out then
		/// happens under the table lock. Each client that is interested in Logs gets a Begin call,
		/// one or more chunks, and a Complete call.
		/// </summary>
		private void HandleIncomingEventLog(CoreLogType type, EventLog ev) {
			Task.Factory.StartNew(new Action(() => {
				lock (connectionTable) {
					List<Guid> markedForRemove = new List<Guid>();
					foreach (NativeConnection c in connectionTable.Values) {
						try {
							if (c.IsInterestedIn(XAPIInterestedIn.Logs)) {

								c.EventLogReceivedBegin(type);
								
								// Real-time CAN logs go out in a single chunk holding the whole
								// log, whatever its size.
								if(type == CoreLogType.CANByRealTime) {
									//send en bloc, do not send chunked
									c.EventLogReceivedChunk(type, new EventLog() { Log = ev.Log, Remaining = ev.Remaining });
								}
								else {
									//chunking
									int size = ev.Log.Count;
									int loc = 0;
									while (size > 0) {

										// Sends at most 50 entries per chunk. With 120 entries
										// counted by both Log.Count and Count, loc goes 0, 50,
										// 100, elements go 50, 50, 20, and size goes 120, 70, 20,
										// 0. An empty log sends no chunks, only Begin and
										// Complete.
										int elements = Math.Min(loc <= ev.Count ? ev.Count - loc : 0, 50);

										c.EventLogReceivedChunk(type, new EventLog() {
											Log = ev.GetPartial(loc, elements),
											Remaining = ev.Remaining
										});

										loc += elements;
										size -= elements;
									}
								}
								c.EventLogReceivedComplete(type);
							}
						} catch {
							markedForRemove.Add(c.Id);
						}
					}

					foreach (Guid id in markedForRemove) {
						connectionTable.Remove(id);
					}
				}
			}), shutdownCancellationSource.Token);

		}

		/// <summary>
		/// Forwards the log info to every client that has the delegate set, whatever that client's
		/// interest flags are.
		/// </summary>
		private void HandleIncomingLogInfo(CoreLogType type, LogInfoType info, LogInfoData data) {
			lock (connectionTable) {
				List<Guid> markedForRemove = new List<Guid>();
				foreach (NativeConnection c in connectionTable.Values) {
					try {
						if (c.LogInfoReceived != null) {
							c.LogInfoReceived(type, info, data);
						}
					} catch {
						markedForRemove.Add(c.Id);
					}
				}

				foreach (Guid id in markedForRemove) {
					connectionTable.Remove(id);
				}
			}
		}

		/// <summary>
		/// Sends the identification list to every client with the delegate set; a throw removes the
		/// client.
		/// </summary>
		private void HandleIncomingModuleIDData(List<ModuleIdentificationData> data) {
			lock (connectionTable) {
				List<Guid> markedForRemove = new List<Guid>();
				foreach (NativeConnection c in connectionTable.Values) {
					try {
						if (c.ModuleIdentificationDataReceived != null) {
							c.ModuleIdentificationDataReceived(data);
						}
					} catch {
						markedForRemove.Add(c.Id);
					}
				}

				foreach (Guid id in markedForRemove) {
					connectionTable.Remove(id);
				}
			}
		}

		/// <summary>
		/// Unlike most broadcasts here, this one has no null check. A null delegate throws, is
		/// caught, and removes that client like any other failure.
		/// </summary>
		private void OnFeatureStateSummaryChanged(FeatureLicensing.Common.VariantFeature.SummaryData summary) {
			lock (connectionTable) {
				List<Guid> markedForRemove = new List<Guid>();
				foreach (NativeConnection c in connectionTable.Values) {
					try {
						c.FeatureStateSummaryChanged(summary);
					} catch {
						markedForRemove.Add(c.Id);
					}
				}

				foreach (Guid id in markedForRemove) {
					connectionTable.Remove(id);
				}
			}
		}

		/// <summary>
		/// Sends the licence state and its uid to every client, also without a null check.
		/// </summary>
		private void OnProductLicenceSummaryReceived(ProductLicenceState state, string uid) {
			lock (connectionTable) {
				List<Guid> markedForRemove = new List<Guid>();
				foreach (NativeConnection c in connectionTable.Values) {
					try {
						c.ProductLicenceSummaryReceived(state, uid);
					} catch {
						markedForRemove.Add(c.Id);
					}
				}

				foreach (Guid id in markedForRemove) {
					connectionTable.Remove(id);
				}
			}
		}

		/// <summary>
		/// Reports the licence installation result to every client; a client whose call throws is
		/// removed.
		/// </summary>
		private void OnProductLicenceInstallationResultReceived(bool success) {
			lock (connectionTable) {
				List<Guid> markedForRemove = new List<Guid>();
				foreach (NativeConnection c in connectionTable.Values) {
					try {
						c.ProductLicenceInstallationResultReceived(success);
					} catch {
						markedForRemove.Add(c.Id);
					}
				}

				foreach (Guid id in markedForRemove) {
					connectionTable.Remove(id);
				}
			}
		}

		/// <summary>
		/// The flag rejects overlapping mode changes with FailedConnectionAlreadyChanging. It is
		/// reset once the provider call returns or throws.
		/// </summary>
		public ConnectionModeChangeResult ChangeConnectionMode(TargetConnectionMode mode, NetworkClientProfile tcpipSettings) {
			// If a change is already in progress, the method returns
			// FailedConnectionAlreadyChanging without calling the provider.
			if (!connectionModeChanging) {
				connectionModeChanging = true;
				try {
					return provider.ChangeConnectionMode.Invoke(mode, tcpipSettings);
				} finally {
					connectionModeChanging = false;
				}
			}
			return ConnectionModeChangeResult.FailedConnectionAlreadyChanging;
		}

		/// <summary>
		/// This is the non-blocking form: it returns at once and discards the provider's result. A
		/// call made while a change is in progress is ignored without any notice. The task is not
		/// tied to the shutdown token.
		/// </summary>
		public void ChangeConnectionModeBegin(TargetConnectionMode mode, NetworkClientProfile tcpipSettings) {
			if (!connectionModeChanging) {
				connectionModeChanging = true;
				Task.Factory.StartNew(new Action(() => {
					try {
						provider.ChangeConnectionMode.Invoke(mode, tcpipSettings);
					} finally {
						connectionModeChanging = false;
					}
				}));
			}
		}

		public USBConnectionInfo GetUSBConnectionInfo() {
			return provider.GetUSBConnectionInfo();
		}

		public NetworkClientProfile GetTcpIpConfig() {
			return provider.GetTcpIpConfig();
		}

		/// <summary>
		/// Has no server-side effect; it only completes a round trip to the service.
		/// </summary>
		public void KeepAlive() {
		}

		public List<TargetErrorCode> GetActiveTargetErrors() {
			return provider.GetActiveTargetErrors();
		}

		public TargetConnectionMode GetExternalConnectionMode() {
			return provider.GetExternalConnectionMode();
		}

		public void TerminateXapiClients(List<XAPIConnectionInfo> ci) {
			provider.TerminateXAPIClients(ci);
		}

		public void EraseFaultLog() {
			provider.EraseFaultLog();
		}

		public void EraseCANLog() {
			provider.EraseCANLog();
		}

		/// <summary>
		/// Gives the same answer as IsHardwareConnected, because both query the provider.
		/// </summary>
		public bool IsTargetConnected() {
			return IsHardwareConnected();
		}

		public ProductIdData GetProductIdData() {
			return provider.GetProductIdDataProvider();
		}

		public void ForceProductIdDataRead() {
			provider.ForceProductIdDataReadProvider();
		}

		public void RequestEventLogs(CoreLogType type, CANLogRequestData CANLogReqData) {
			provider.RequestEventLog.Invoke(type, CANLogReqData);
		}

		public void RequestEventLogsV2(CoreLogType type, CANLogRequestData CANLogReqData) {
			provider.RequestEventLogV2.Invoke(type, CANLogReqData);
		}

		public void RequestLogInfo(CoreLogType type, LogInfoType info) {
			provider.RequestLogInfo.Invoke(type, info);
		}

		public byte[] RequestCANLogSummary() {
			return provider.RequestCANLogSummary();
		}

		public void RequestCANLogFile(string CANLogFileName, string toPath) {
			provider.RequestCANLogFile.Invoke(CANLogFileName, toPath);
		}

		public int RequestCanLogFlashHealth() {
			return provider.RequestCanLogFlashHealth.Invoke();
		}

		public void RequestCachedModuleIdentificationData() {
			provider.GetModuleIdentificationDataBegin();
		}

		public void ProbeModuleIdentificationData() {
			provider.ProbeModuleIdentificationData.Invoke();
		}

		/// <summary>
		/// Stops any queued notification tasks that have not started yet. It does not stop
		/// connection sweepers or clear the table.
		/// </summary>
		internal void Shutdown() {
			shutdownCancellationSource.Cancel();
		}

		public void WriteProductIdData(byte id, string secret, string data) {
			provider.WriteProductIdDataProvider.Invoke(id, secret, data);
		}

		public void WriteProductIdDataBinary(byte id, string secret, byte[] data) {
			provider.WriteProductIdDataBinaryProvider.Invoke(id, secret, data);
		}

		/// <summary>
		/// Passes only isConnected to each client's basic connection-state callback, on a
		/// background task.
		/// </summary>
		internal void NotifyHardwareState(bool isConnected, USBConnectionInfo usb) {
			Task.Factory.StartNew(new Action(() => {
				Guid thread = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo() { ManagedThreadId = Thread.CurrentThread.ManagedThreadId, HostingFunction = "Native server notify hardware state thread" });
				List<Guid> markedForRemove = new List<Guid>();
				lock (connectionTable) {
					foreach (NativeConnection c in connectionTable.Values) {
						if (c.BasicConnectionStateCallback != null) {
							try {
								// The null check sits outside the try, so clients without this
								// delegate are simply skipped and never removed for it.
								c.BasicConnectionStateCallback(isConnected);
							} catch {
								markedForRemove.Add(c.Id);
							}
						}
					}

					foreach (Guid id in markedForRemove) {
						connectionTable.Remove(id);
					}
				}
				ThreadTracker.MarkStopped(thread);
			}), shutdownCancellationSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}

		/// <summary>
		/// Sends the current list of XAPI connections to every client that has the delegate set.
		/// </summary>
		internal void NotifyXAPIConnectionsChanged(List<XAPIConnectionInfo> connections) {
			Task.Factory.StartNew(new Action(() => {
				Guid thread = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo() { ManagedThreadId = Thread.CurrentThread.ManagedThreadId, HostingFunction = "Native server notify XAPI connections changed thread" });
				List<Guid> markedForRemove = new List<Guid>();
				lock (connectionTable) {
					foreach (NativeConnection c in connectionTable.Values) {
						if (c.NotifyXAPIConnectionInfoChanged != null) {
							try {
								c.NotifyXAPIConnectionInfoChanged(connections);
							} catch {
								markedForRemove.Add(c.Id);
							}
						}
					}

					foreach (Guid id in markedForRemove) {
						connectionTable.Remove(id);
					}
				}
				ThreadTracker.MarkStopped(thread);
			}), shutdownCancellationSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}

		/// <summary>
		/// Sends the target's connected flag together with its TargetInfo, using the same
		/// background-task, remove-on-throw pattern.
		/// </summary>
		internal void NotifyTargetConnectionStateChanged(bool connected, TargetInfo targetInfo) {
			Task.Factory.StartNew(new Action(() => {
				Guid thread = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo() { ManagedThreadId = Thread.CurrentThread.ManagedThreadId, HostingFunction = "Native server notify target connection state changed thread" });
				List<Guid> markedForRemove = new List<Guid>();
				lock (connectionTable) {
					foreach (NativeConnection c in connectionTable.Values) {
						if (c.NotifyHardwareConnectedStateChanged != null) {
							try {
								c.NotifyHardwareConnectedStateChanged(connected, targetInfo);
							} catch {
								markedForRemove.Add(c.Id);
							}
						}
					}

					foreach (Guid id in markedForRemove) {
						connectionTable.Remove(id);
					}
				}
				ThreadTracker.MarkStopped(thread);
			}), shutdownCancellationSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}

		/// <summary>
		/// Sends all five reprogramming progress values unchanged to each client that has the
		/// delegate set.
		/// </summary>
		internal void NotifyReprogrammingOperationStateChanged(ReprogrammingOperationState state, string status, int percentageComplete, double completionTime, int failureCode) {
			Task.Factory.StartNew(new Action(() => {
				Guid thread = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo() { ManagedThreadId = Thread.CurrentThread.ManagedThreadId, HostingFunction = "Native server notify reprogramming operation state changed thread" });
				List<Guid> markedForRemove = new List<Guid>();
				lock (connectionTable) {
					foreach (NativeConnection c in connectionTable.Values) {
						if (c.NotifyReprogrammingOperationStateChanged != null) {
							try {
								c.NotifyReprogrammingOperationStateChanged(state, status, percentageComplete, completionTime, failureCode);
							} catch {
								markedForRemove.Add(c.Id);
							}
						}
					}

					foreach (Guid id in markedForRemove) {
						connectionTable.Remove(id);
					}
				}
				ThreadTracker.MarkStopped(thread);
			}), shutdownCancellationSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}

		/// <summary>
		/// Sends the USB connection info to every client that has the delegate set; clients whose
		/// call fails are dropped.
		/// </summary>
		internal void NotifyUSBConnectionInfoChanged(USBConnectionInfo usb) {
			Task.Factory.StartNew(new Action(() => {
				Guid thread = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo() { ManagedThreadId = Thread.CurrentThread.ManagedThreadId, HostingFunction = "Native server notify USB connection info changed thread" });
				List<Guid> markedForRemove = new List<Guid>();
				lock (connectionTable) {
					foreach (NativeConnection c in connectionTable.Values) {
						if (c.NotifyUSBConnectionInfoChanged != null) {
							try {
								c.NotifyUSBConnectionInfoChanged(usb);
							} catch {
								markedForRemove.Add(c.Id);
							}
						}
					}

					foreach (Guid id in markedForRemove) {
						connectionTable.Remove(id);
					}
				}
				ThreadTracker.MarkStopped(thread);
			}), shutdownCancellationSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}

		/// <summary>
		/// Sends the new product id data to each client with the delegate set.
		/// </summary>
		internal void NotifyProductIdDataChanged(ProductIdData pid) {
			Task.Factory.StartNew(new Action(() => {
				Guid thread = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo() { ManagedThreadId = Thread.CurrentThread.ManagedThreadId, HostingFunction = "Native server notify product ID data changed thread" });
				List<Guid> markedForRemove = new List<Guid>();
				lock (connectionTable) {
					foreach (NativeConnection c in connectionTable.Values) {
						if (c.NotifyProductIdDataChanged != null) {
							try {
								c.NotifyProductIdDataChanged(pid);
							} catch {
								markedForRemove.Add(c.Id);
							}
						}
					}

					foreach (Guid id in markedForRemove) {
						connectionTable.Remove(id);
					}
				}
				ThreadTracker.MarkStopped(thread);
			}), shutdownCancellationSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}

		public TargetInfo GetConnectedTargetInfo() {
			return provider.GetConnectedTargetInfo();
		}
		/// <summary>
		/// Returns true only when the value matches and the provider has been asked to enter boot
		/// mode.
		/// </summary>
		public bool EnterBootMode(uint magicNumber) {
			if (magicNumber == ENTER_BOOT_MODE_MAGIC_NUMBER) {
				provider.EnterBootModeProvider();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns true after the provider call when the value matches; otherwise it returns false.
		/// </summary>
		public bool EnterRunMode(uint magicNumber) {
			if (magicNumber == ENTER_RUN_MODE_MAGIC_NUMBER) {
				provider.EnterRunModeProvider();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Asks the provider to reboot only on an exact match and reports whether it did.
		/// </summary>
		public bool RebootSystem(uint magicNumber) {
			if (magicNumber == SYSTEM_REBOOT_MAGIC_NUMBER) {
				provider.SystemRebootProvider();
				return true;
			}

			return false;
		}

		//INTERFACE IMPLEMENTATIONS

		public void NotifyConfigTransferState(XAPICommon.ConfigurationTransferState state, string description, int percentageComplete) {
			// Sends configuration transfer progress to every client with the callback set, on a
			// background task.
			Task.Factory.StartNew(new Action(() => {
				Guid thread = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo() { ManagedThreadId = Thread.CurrentThread.ManagedThreadId, HostingFunction = "Native server notify config transfer state thread" });
				List<Guid> markedForRemove = new List<Guid>();
				lock (connectionTable) {
					foreach (NativeConnection c in connectionTable.Values) {
						if (c.NotifyConfigTransferStateCallback != null) {
							try {
								c.NotifyConfigTransferStateCallback(state, description, percentageComplete);
							} catch {
								markedForRemove.Add(c.Id);
							}
						}
					}

					foreach (Guid id in markedForRemove) {
						connectionTable.Remove(id);
					}
				}
				ThreadTracker.MarkStopped(thread);
			}), shutdownCancellationSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

		}

		public List<XAPIConnectionInfo> GetXAPIConnections() {
			// The as cast yields null when the provider's result is not a
			// List<XAPIConnectionInfo>.
			return provider.GetXAPIConnections() as List<XAPIConnectionInfo>;
		}

		public void TransferConfiguration(TargetConfiguration config, string username) {
			provider.TransferConfigurationFile(config, username);
		}

		/// <summary>
		/// Stops the client's sweeper and removes its entry. An unknown id is ignored.
		/// </summary>
		public void Disconnect(Guid id) {
			lock (connectionTable) {
				if (connectionTable.ContainsKey(id)) {
					connectionTable[id].Stop();
					connectionTable.Remove(id);
				}
			}
		}

		/// <summary>
		/// Registers the caller, taking its callback channel for every notification. Returns the
		/// id the caller passes with its file transfers and when it disconnects.
		/// </summary>
		public Guid Connect() {
			// OperationContext.Current exists only while a WCF operation is running, so this must
			// be called through the service. It yields the duplex channel back to this caller.
			IXAPIServiceContractNativeCallback callback = OperationContext.Current.GetCallbackChannel<IXAPIServiceContractNativeCallback>();
			// Each delegate is bound to a method on the channel, so invoking it sends a message to
			// the client. A faulted channel throws, which is how the broadcasts detect clients
			// that are gone.
			NativeConnection c = new NativeConnection() {
				Id = Guid.NewGuid(),
				BasicConnectionStateCallback = callback.NotifyHardwareState,
				NotifyConfigTransferStateCallback = callback.NotifyConfigTransferState,
				NotifyTargetConfigurationReceived = callback.NotifyActiveConfigurationReceived,
				NotifyXAPIConnectionInfoChanged = callback.NotifyXAPIConnectionsChanged,
				NotifyHardwareConnectedStateChanged = callback.NotifyTargetConnectionStateChanged,
				NotifyReprogrammingOperationStateChanged = callback.NotifyReprogrammingOperationStateChanged,
				NotifyUSBConnectionInfoChanged = callback.NotifyUSBConnectionInfoChanged,
				NotifyProductIdDataChanged = callback.NotifyProductIdDataChanged,
				EventLogReceivedBegin = callback.EventLogsReceivedBeginProvider,
				EventLogReceivedComplete = callback.EventLogsReceivedCompleteProvider,
				EventLogReceivedChunk = callback.EventLogsReceivedChunkProvider,
				LogInfoReceived = callback.LogInfoReceivedProvider,
				ModuleIdentificationDataReceived = callback.ModuleIdentificationReceivedProvider,
				IncomingFileReceived = callback.IncomingFileReceivedProvider,
				IncomingFileReceivedBegin = callback.IncomingFileReceivedBeginProvider,
				IncomingFileReceivedComplete = callback.IncomingFileReceivedCompleteProvider,
				IncomingFileReceivedDataChunk = callback.IncomingFileReceivedDataChunkProvider,
				FileTransferComplete = callback.FileTransferCompleteProvider,
				ModuleOperationStateChanged = callback.ModuleOperationStateChangedProvider,
				IsInterestedIn = callback.IsInterestedIn,
				PendingModuleProgrammingOperationsReceived = callback.PendingModuleProgrammingOperationsReceivedProvider,
				SecureSessionStateChanged = callback.SecureSessionStateChangedProvider,
				UserLoginStateChanged = callback.UserLoginStateChangedProvider,
				MissingSystemModuleSummaryDataReceived = callback.MissingModuleSummaryDataReceivedProvider,
				ProductLicenceSummaryReceived = callback.ProductLicenceSummaryReceivedProvider,
				ProductLicenceInstallationResultReceived = callback.ProductLicenceInstallationResultReceivedProvider,
				FeatureStateSummaryChanged = callback.FeatureStateSummaryChangedProvider
			};

			// The Guid is new, so Add does not collide. The lock keeps the insert away from
			// broadcasts that are enumerating the table.
			lock (connectionTable) {
				connectionTable.Add(c.Id, c);
			}

			return c.Id;
		}

		public bool IsHardwareConnected() {
			return provider.IsHardwareConnected();
		}

		public void RequestTargetConfiguration() {
			provider.RequestTargetConfiguration();
		}

		public string GetTargetConfigFormat() {
			return provider.GetTargetConfigFormat();
		}

		public TargetOperatingMode GetTargetOperatingMode() {
			return provider.GetOperatingMode();
		}

		public void NotifyTargetConfigurationReceived(TargetConfiguration config) {
			Task.Factory.StartNew(new Action(() => {
				Guid thread = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo() { ManagedThreadId = Thread.CurrentThread.ManagedThreadId, HostingFunction = "Native server notify target config received thread" });
				List<Guid> markedForRemove = new List<Guid>();
				lock (connectionTable) {
					foreach (NativeConnection c in connectionTable.Values) {
						if (c.NotifyTargetConfigurationReceived != null) {
							try {
								c.NotifyTargetConfigurationReceived(config);
							} catch {
								markedForRemove.Add(c.Id);
							}
						}
					}

					foreach (Guid id in markedForRemove) {
						connectionTable.Remove(id);
					}
				}
				ThreadTracker.MarkStopped(thread);
			}), shutdownCancellationSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}

		public List<CANBusMetric> GetCANBusMetrics() {
			return provider.GetCANBusMetrics();
		}

		public Common.SystemSettings GetSystemSettings() {
			return provider.GetSystemSettings();
		}

		public bool SetSystemSettings(Common.SystemSettings s) {
			return provider.SetSystemSettings(s, true);
		}

		public bool IsSecureSessionEstablished() {
			return provider.IsSecureSessionEstablished();
		}

		/// <summary>
		/// Returns Guid.Empty when the client is not connected. Otherwise it returns the transfer
		/// id the client must pass with its chunks and its completion call.
		/// </summary>
		public Guid TransferRemoteFileBegin(Guid clientUid, FileTransferData.FileTransferAttributes attr) {
			lock (connectionTable) {
				if (connectionTable.ContainsKey(clientUid)) {
					return connectionTable[clientUid].NewOutgoingFileTransfer(attr);
				}
			}
			return Guid.Empty;
		}

		/// <summary>
		/// The queued data is taken out under the table lock, and the provider is called after the
		/// lock is released. Returns the provider's Guid, or Guid.Empty if the client is unknown or
		/// the transfer expired or was already completed.
		/// </summary>
		public Guid TransferRemoteFileComplete(Guid clientUid, Guid queuedTransferId) {
			FileTransferData transfer = null;
			lock (connectionTable) {
				if (connectionTable.ContainsKey(clientUid)) {
					transfer = connectionTable[clientUid].CompleteOutgoingFileTransfer(queuedTransferId);
				}

			}

			if (transfer != null) {
				return provider.TransferFileToTargetFromRemote.Invoke(transfer, clientUid);
			}

			return Guid.Empty;
		}

		/// <summary>
		/// Chunks for an unknown client, or for an unknown or expired transfer, are dropped without
		/// notice.
		/// </summary>
		public void TransferRemoteFileDataChunk(Guid clientUid, Guid queuedTransferId, byte[] chunk) {
			lock (connectionTable) {
				if (connectionTable.ContainsKey(clientUid)) {
					connectionTable[clientUid].StoreOutgoingDataChunk(queuedTransferId, chunk);
				}
			}
		}

		/// <summary>
		/// Forwards the remote file request with the caller's uid, which is the same uid
		/// DispatchIncomingFileToNative later uses to find this client.
		/// </summary>
		public void RequestRemoteFile(Guid uid, string remotePath) {
			provider.RequestRemoteFile.Invoke(uid, remotePath);
		}

		/// <summary>
		/// Forwards the module address and bus to the provider. Progress comes back through
		/// ModuleOperationStateChanged.
		/// </summary>
		public void RequestModuleReprogram(int address, TargetCANBus busId) {
			provider.RequestModuleReprogram.Invoke(address, busId);
		}

		public void CancelModuleReprogram(int address, TargetCANBus busId) {
			provider.CancelModuleReprogram.Invoke(address, busId);
		}

		/// <summary>
		/// The result is not returned here; it arrives later through the
		/// MissingSystemModuleDataReceived broadcast.
		/// </summary>
		public void GetMissingSystemModuleSummary() {
			provider.GetMissingModuleSummary();
		}

		public void InstallProductLicence(string licence) {
			provider.InstallProductLicence.Invoke(licence);
		}

		public void ForceSecureSessionStart() {
			provider.ForceSecureSessionStart.Invoke();
		}

		/// <summary>
		/// The summary is delivered later by OnFeatureStateSummaryChanged, while
		/// GetCachedFeatureStateSummary returns the provider's current copy at once.
		/// </summary>
		public void RequestFeatureStateSummary() {
			provider.RequestFeatureStateSummary.Invoke();
		}

		public FeatureLicensing.Common.VariantFeature.SummaryData GetCachedFeatureStateSummary() {
			return provider.GetCachedFeatureStateSummary();
		}

#endregion//============================================================================================
	}
}
