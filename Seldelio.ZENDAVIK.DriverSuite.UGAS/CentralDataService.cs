using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Threading;
using Seldelio.ZENDAVIK.Config;
using Seldelio.ZENDAVIK.Common.Usb;
using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;
using Seldelio.ZENDAVIK.CAN.Types;
using Seldelio.ZENDAVIK.J1939.Types;
using Seldelio.ZENDAVIK.Support.Types;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.Support.Collections;
using Seldelio.ZENDAVIK.Support.Delegates;
using static Seldelio.ZENDAVIK.Support.Utils;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Server;
using Seldelio.ZENDAVIK.DriverSuite.UGAS.ProtocolHandlers;
using System.IO;
using Seldelio.ZENDAVIK.DriverSuite.XAPI;
using static Seldelio.ZENDAVIK.Logging.LogTypes;
using System.Security.Cryptography.X509Certificates;
using static Seldelio.ZENDAVIK.Support.Security;
using System.Diagnostics.Eventing.Reader;
using Seldelio.ZENDAVIK.ModuleIdentification;
using Seldelio.ZENDAVIK.J1708.Types;
using static Seldelio.ZENDAVIK.DriverSuite.XAPI.Common.XAPICommon;
using System.Text;
using Seldelio.ZENDAVIK.TCPIP.Discovery;
using static Seldelio.ZENDAVIK.FeatureLicensing.Common.VariantFeature;
using EventLog = Seldelio.ZENDAVIK.Logging.LogTypes.EventLog;

namespace Seldelio.ZENDAVIK.DriverSuite.UGAS
{
    using Logging = Seldelio.ZENDAVIK.DriverSuite.UGAS.ProtocolHandlers.Logging;

    public class CentralDataService
    { 
        /// <summary>
        /// The ZENDAVIK device USB configuration.
        /// </summary>
        private static class USBConfig
        {
            public const uint BRIROTIX_VENDOR_ID    = 0x14EC;
            public const uint BRIROTIX_PRODUCT_ID   = 0x0656;
            /// <summary>
            /// This is the device interface GUID passed to the USB core. The vendor and product ids
            /// above are compared against every device notification.
            /// </summary>
            public static Guid BRIROTIX_GUID        = Guid.Parse("{fbac765c-89f8-43b2-bbf6-97b3803c8606}");
        }

        #region XAPI Events.
        /// <summary>
        /// Occurs when a XAPI client connects or disconnects.
        /// </summary>
        public event XAPIDelegates.XAPIConnectionInfoChangedDelegate XAPIConnectionsChanged;
        /// <summary>
        /// Occurs when a hardware device is connected or disconnected.
        /// </summary>
        public event HardwareConnectedStateDelegate HardwareConnectionStateChanged;
        /// <summary>
        /// Occurs when the status of reprogramming the internal system changes.
        /// </summary>
        public event ReprogramingStateUpdateDelegate ReprogrammingStateChanged;
        /// <summary>
        /// Occurs when there is a file transfer status change.
        /// </summary>
        public event FileTransferStateChangedDelegate FileTransferStateChanged;
        /// <summary>
        /// Occurs when there is a configuration update (e.g. new configuration file transfer) status change.
        /// </summary>
        public event ConfigurationUpdateStatusDelegate ConfigurationUpdateStateChanged;
        /// <summary>
        /// Occurs when USB connection information has been received.
        /// </summary>
        public event USBConnectionInfoDelegate UsbConnectionInfoReceived;
        /// <summary>
        /// Occurs when the core ID data from the target changes.
        /// </summary>
        public event ProductIdDataChangedDelegate ProductIdDataChanged;
        /// <summary>
        /// Occurs when the target configuration has been received (null if the target has none installed).
        /// </summary>
        public event XAPIDelegates.TargetConfigurationReceivedDelegate TargetConfigurationReceived;
        #endregion
        #region Private members.


        /// <summary>
        /// How long to wait for the target to give us its configuration.
        /// </summary>
        private const long TARGET_CONFIG_UPDATE_TIMEOUT_ms = 8000;
        /// <summary>
        /// The rate at which to send 'keep alive' USB frames.
        /// </summary>
        private const int KEEP_ALIVE_TX_PERIOD_ms = 1000;
        /// <summary>
        /// How long to take between each worker thread 'sweep'.
        /// </summary>
        private const int SWEEPER_PERIOD_ms = 500;
        /// <summary>
        /// Size of the USB raw transfer buffer.
        /// </summary>
        private const int USB_RAW_XFER_SIZE = 16384;
        /// <summary>
        /// Amount of time to wait for a USB transfer to complete.
        /// </summary>
        private const int USB_IO_TIMEOUT_ms = 500;
        /// <summary>
        /// How long the system should wait to let the USB service come up.
        /// </summary>
        private const int USB_INIT_WAIT_TIME_ms = 500;
        /// <summary>
        /// Maximum permissible time between Tx -> Rx link responses (keep alive packed).
        /// </summary>
        private const long MAX_KEEP_ALIVE_STALE_TIME_ms = 8000;
        /// <summary>
        /// How long the core will wait for the target's configuration request response.
        /// </summary>
        private const int TARGET_CONFIG_RCV_WAIT_TIME_ms = 5000;

        /// <summary>
        /// How long the core will wait until issuing a disconnect estatus via external memory mapping.
        /// This ensures we don't slam to disconnect all the time.
        /// </summary>
        private const int EXT_CONN_NOTIFIER_ABORT_TIME_ms = 2000;

        /// <summary>
        /// The semaphore used to signal to the raw data processing thread that new packets are ready for processing.
        /// </summary>
        private ManualResetEvent processDataSemaphore;
        /// <summary>
        /// Buffer of packets waiting to be decoded by the protocol handler on a first-in-first-out basis.
        /// </summary>
        private FixedSizeQueue<RawDataPacket> rawPacketBuffer;
        /// <summary>
        /// Raw packet format for protocl handler ingest.
        /// </summary>
        private class RawDataPacket
        {
            public byte[] RawData;
            public int RawDataLen;
            public TargetConnectionMode Source;
        }
        /// <summary>
        /// Timestamp counter for the current driver instance.
        /// </summary>
        private Stopwatch globalTime;

        private CLDProcessor cldProcessor;

        /// <summary>
        /// The raw USB core access object.
        /// </summary>
        private UsbCommonCoreManaged usbCore;
        /// <summary>
        /// The main XAPI comms instance.
        /// </summary>
        private XAPIServer xapiServer;

        /// <summary>
        /// Which external connection mode to use, if any.
        /// </summary>
        private TargetConnectionMode externalConnectionMode;

        /// <summary>
        /// The data subscription list for top-level (per-bus) CAN support
        /// </summary>
        private List<DataSubscriberIdentifier> dataSubscribersCAN;
        /// <summary>
        /// The current user mode.
        /// </summary>
        private TargetUserConnectionMode userConnectionMode;
        /// <summary>
        /// The list of selected buses to filter incoming data on (users can set this to block visualisation of particular buses).
        /// </summary>
        private HashSet<TargetCANBus> topLevelCANBusFilter;
        /// <summary>
        /// Semaphore used to control access to the filter bus data structure.
        /// </summary>
        private ManualResetEvent processCANDataSemaphore;
        /// <summary>
        /// UID for the last sent target configuration.
        /// </summary>
        private Guid configFileTransferId;
        /// <summary>
        /// The memory stream containing the current device configuration.
        /// </summary>
        private MemoryStream targetConfigStream;
        /// <summary>
        /// True if a configuration update is in progress.
        /// </summary>
        private bool targetConfigUpdateInProgress;
        /// <summary>
        /// Timestamp at which the last status update was received.
        /// </summary>
        private long targetConfigUpdateLastStatusTime;
        /// <summary>
        /// True if the module is shutting down.
        /// </summary>
        private bool shutdownRequested;
        /// <summary>
        /// The current device information block.
        /// </summary>
        private TargetInfo targetInfo;
        /// <summary>
        /// The current USB relevant information set.
        /// </summary>
        private USBConnectionInfo usbConnectionInfo;
        /// <summary>
        /// True if a hardware device is connected and communicable.
        /// </summary>
        private bool targetConnected;
        /// <summary>
        /// Cancellation source for driver shutdown.
        /// </summary>
        private CancellationTokenSource shutdownCancellationSource;
        /// <summary>
        /// The USB read buffer.
        /// </summary>
        private byte[] readBuffer;
        /// <summary>
        /// The semaphore used to initialise and synchronise usb services for the driver interface.
        /// </summary>
        private ManualResetEvent usbInitSemaphore;
        /// <summary>
        /// True if a request for USB connection information has been issued.
        /// </summary>
        private bool usbConnectionInfoRequested;
        /// <summary>
        /// The device product ID data as most recently received from the device.
        /// </summary>
        private ProductIdData productIdData;

        /// <summary>
        /// Lock primitives.
        /// </summary>
        private object usbReadLock;
        public object usbWriteLock;

        public object networkClientWriteLock;
        private object usbNotificationLock;

        /// <summary>
        /// Used to determine connection quality (max time between keep-alives).
        /// </summary>
        private long lastKeepAliveReceiveTime;
        /// <summary>
        /// True once we start receiving keep-alives.
        /// </summary>
        private bool keepAliveActive;

        /// <summary>
        /// Used to throttle connection status changes for external connection modes.
        /// </summary>
        private long externalConnectionLastStateUpdateTime;

        /// <summary>
        /// True if a target configuration request is in progress.
        /// </summary>
        private bool targetConfigurationRequested;
        /// <summary>
        /// True if a target config format request is in progress.
        /// </summary>
        private bool targetConfigFormatRequested;

        /// <summary>
        /// Remote path of the target configuration file.
        /// </summary>
        private string targetConfigurationPath;
        /// <summary>
        /// Target's reported configuration format number
        /// </summary>
        private string ConfigFormatNumber;

        /// <summary>
        /// Semaphore trips when the target configuration path has been received.
        /// </summary>
        private ManualResetEvent targetConfigurationPathReceived;
        /// <summary>
        /// Semaphore trips when the target configuration format number has been received.
        /// </summary>
        private ManualResetEvent targetConfigFormatReceived;

        /// <summary>
        /// Marks the worst receive -></> transmit latency for debugging purposes.
        /// </summary>
        private long keepAliveWorstLatency;
        /// <summary>
        /// The error manager instance.
        /// </summary>
        private ErrorManager errorManager;
        /// <summary>
        /// Semaphore used to unblock the external connection notifier thread.
        /// </summary>
        private ManualResetEvent externalTargetConnectionNotifierSemaphore;

        /// <summary>
        /// Used to lock external connection notifications for notify/non-notify resume.
        /// </summary>
        private object usbConnectionNotifierLock;
        /// <summary>
        /// Used to track the last commanded value of the notifier.
        /// </summary>
        private bool targetConnectionNotifiedState;
        /// <summary>
        /// Holds the TCP/IP profile selected by the Manager.
        /// </summary>
        private NetworkClientProfile networkClientConfig;

        private NetworkClient networkClient;
        private TargetOperatingMode targetOperatingMode;
        private XAPIProvider xapiProvider;
        /// <summary>
        /// System settings management handler.
        /// </summary>
        private SystemSettingsManager systemSettingsManager;
        /// <summary>
        /// System settings.
        /// </summary>
        private SystemSettings systemSettings;
        private Dictionary<Tuple<TargetCANBus, byte>, ModuleIdentificationData> moduleIdentificationCache;

        private CoreSystemInfoTracker coreInfoTracker;

        private Dictionary<string, List<IncomingFileSubscriber>> incomingFileSubscribers;
        private Dictionary<Guid, Guid> fileTransferCompletionWatchers;
        private SecureMessaging secureMessageHandler;
        private UserAccountManager userManager;
        private Stopwatch connectionTimer;
        private SummaryData featureSummary;
        private bool isDLAEnabled;
        #endregion
        #region Constructor.
        public CentralDataService()
        {
            globalTime = new Stopwatch();
            coreInfoTracker = new CoreSystemInfoTracker();
            connectionTimer = new Stopwatch();

            systemSettingsManager = new SystemSettingsManager();
            systemSettingsManager.ReadSettings();
            systemSettings = systemSettingsManager.GetSettings();
            moduleIdentificationCache = new Dictionary<Tuple<TargetCANBus, byte>, ModuleIdentificationData>();
            featureSummary = new SummaryData();
            isDLAEnabled = false;

            cldProcessor = new CLDProcessor();
            processDataSemaphore = new ManualResetEvent(false);
            rawPacketBuffer = new FixedSizeQueue<RawDataPacket>();
            dataSubscribersCAN = new List<DataSubscriberIdentifier>();
            userConnectionMode = TargetUserConnectionMode.BackwardCompatible;
            topLevelCANBusFilter = new HashSet<TargetCANBus>();
            processCANDataSemaphore = new ManualResetEvent(false);
            targetConnected = false;
            usbConnectionInfoRequested = false;
            productIdData = new ProductIdData();
            usbReadLock = new object();
            usbWriteLock = new object();

            networkClientWriteLock = new object();
            usbNotificationLock = new object();
            keepAliveActive = false;
            targetConfigurationRequested = false;
            targetConfigFormatRequested = false;
            targetConfigurationPathReceived = new ManualResetEvent(false);
            targetConfigFormatReceived = new ManualResetEvent(false);
            keepAliveWorstLatency = 0;
            errorManager = new ErrorManager();
            externalTargetConnectionNotifierSemaphore = new ManualResetEvent(false);
            shutdownCancellationSource = new CancellationTokenSource();
            usbConnectionNotifierLock = new object();
            targetConnectionNotifiedState = false;
            targetConfigUpdateInProgress = false;
            shutdownRequested = false;
            incomingFileSubscribers = new Dictionary<string, List<IncomingFileSubscriber>>();
            fileTransferCompletionWatchers = new Dictionary<Guid, Guid>();
            secureMessageHandler = new SecureMessaging(
                SendMessageToDevice, 
                SystemInteraction.ExchangeSharedKey,
                SystemInteraction.RequestSecureSessionStart,
                HandleCLDMessage,
                SystemInteraction.ExchangeSignedAuthToken,
                IsHardwareConnected);
            userManager = new UserAccountManager();
            networkClientConfig = null;
            networkClient = new NetworkClient(HandleReceivedNetworkData);
            networkClient.RemoteHostDisconnected += OnRemoteNetworkHostDisconnect;
        }
        #endregion

        #region Enumerations
        /// <summary>
        /// Designates the state of the coreInfo block (used to determine whether an initial batch of core data has been correctly received).
        /// </summary>
        enum CoreSystemInfoType
        {
            SystemVersion = 0,
            SerialNumber,
            ConfigurationFile,
            ConfigurationLabel,
            ConfigurationTimestamp,
            ConfigurationVersion,
            ProductIdData,
            CANBitRates,
            LicenceState,
            FeatureStates
        }
        #endregion

        #region Structures 
        class IncomingFileSubscriber
        {
            public enum SubscriberType
            {
                Local,
                Remote
            }
            public SubscriberType Type;
            public delegate void IncomingFileReceivedCallback(string path, Stream data);
            public Guid RemoteClientUid;
            public IncomingFileReceivedCallback Callback;
        }
        /// <summary>
        /// Tracking for the initial received core driver info.
        /// </summary>
        class CoreSystemInfoTracker
        {
            public Dictionary<CoreSystemInfoType, bool> State;
            public CoreSystemInfoTracker()
            {
                State = new Dictionary<CoreSystemInfoType, bool>();
                foreach(var item in Enum.GetValues(typeof(CoreSystemInfoType)))
                {
                    State.Add((CoreSystemInfoType)item, false);
                }
            }
            public void ClearAll()
            {
                foreach (var item in Enum.GetValues(typeof(CoreSystemInfoType)))
                {
                    State[(CoreSystemInfoType)item] = false;
                }
            }
            /// <summary>
            /// Checks the core info element to see if all pieces of the required data have been
            /// populated.
            /// </summary>
            public bool AllValid()
            {
                // The check is true only when every CoreSystemInfoType entry has been flagged
                // since the last ClearAll.
                bool result = State.Count(x => x.Value) == State.Count;
                if(!result)
                {
                    var falseFields = new StringBuilder();
                    foreach (var item in State.Where(x => !x.Value))
                    {
                        falseFields.Append(item.ToString() + ", ");
                    }
                }
                return result;
            }
        }
        #endregion


        #region Network transport MessageProcessing

        private NetworkClientProfile GetTcpIpConfig()
        {
            return networkClientConfig;
        }

        internal void HandleReceivedNetworkData(byte[] msg, int len)
        {
            lock (rawPacketBuffer)
            {
                var packet = new RawDataPacket()
                {
                    Source = TargetConnectionMode.Network,
                    RawData = new byte[len],
                    RawDataLen = len
                };

                // The data is copied out because the caller may reuse msg. The lock keeps this
                // enqueue ordered with the USB reader's enqueues.
                Array.Copy(msg, packet.RawData, len);
                rawPacketBuffer.Enqueue(packet);
                processDataSemaphore.Set();
            }
        }

        internal void OnRemoteNetworkHostDisconnect()
        {
            if(externalConnectionMode == TargetConnectionMode.Network)
            {
                targetConnected = false;
                externalConnectionMode = TargetConnectionMode.Usb;
            }
            secureMessageHandler.CloseSession(SecureMessaging.CloseSessionReason.NetworkHostDisconnect);
            userManager.ClearInfo();
            targetInfo.Empty();
            isDLAEnabled = false;
            featureSummary = new SummaryData();
            try
            {
                errorManager.TargetErrors.Clear();
            }
            catch { }

            // The notifier thread is woken only when the connected state differs from the last one
            // reported, so repeat disconnects do not spam clients.
            if (targetConnected != targetConnectionNotifiedState)
            {
                externalTargetConnectionNotifierSemaphore.Set();
            }
        }
        #endregion
        #region Proxy function injection.



        internal List<XAPIConnectionInfo> GetXAPIConnections()
        {
            return xapiServer.GetLegacyConnectionInfo();
        }

        /// <summary>
        /// Enters boot mode.
        /// </summary>
        private void EnterBootMode()
        {
            SystemInteraction.EnterBootMode();
        }
        /// <summary>
        /// Enters run mode.
        /// </summary>
        private void EnterRunMode()
        {
            SystemInteraction.EnterRunMode();
        }

        private void TerminateXAPIClientsProxy(Object client)
        {
            if (client is List<XAPIConnectionInfo>)
            {
                TerminateXapiClient(client as List<XAPIConnectionInfo>);
            }
        }

        /// <summary>
        /// CLD message send function (no secure).
        /// </summary>
        private int SendMessageToDeviceClear(CLDMessage m)
        {
            return SendMessageToDevice(m, false);
        }
        /// <summary>
        /// Returns the connection time.
        /// </summary>
        private ulong GetConnectionTime()
        {
            return (ulong)connectionTimer.ElapsedMilliseconds;
        }
        #endregion
        #region Initialisation.
        /// <summary>
        /// Attempt to initiate communications with the target core.
        /// </summary>
        public void Init()
        {
            globalTime.Restart();
            externalConnectionMode = TargetConnectionMode.Usb;
            xapiProvider = new XAPIProvider()
            {
                SendMessageToDevice = SendMessageToDeviceClear,
                IsHardwareConnected = IsHardwareConnected,
                SubscribeData = SubscribeData,
                UnsubscribeData = UnsubscribeData,
                SelectedCANBusChanged = SelectedCANBusChanged,
                TransferConfigurationFile = UpdateTargetConfiguration,
                EnterBootModeProvider = EnterBootMode,
                EnterRunModeProvider = EnterRunMode,
                GetProductIdDataProvider = GetProductIdDataCached,
                WriteProductIdDataProvider = WriteProductData,
                WriteProductIdDataBinaryProvider = WriteProductDataBinary,
                ForceProductIdDataReadProvider = SystemInteraction.ForceProductIdDataRead,
                RequestTargetConfiguration = RequestTargetConfiguration,
                GetTargetConfigFormat = GetTargetConfigFormat,
                GetActiveTargetErrors = GetActiveErrors,
                GetExternalConnectionMode = GetExternalConnectionMode,
                TerminateXAPIClients = TerminateXAPIClientsProxy,
                GetConnectedTargetInfo = GetConnectedTargetInfo,
                GetUSBConnectionInfo = GetUSBConnectionInfo,
                GetXAPIConnections = GetXAPIConnections,
                ChangeConnectionMode = ChangeConnectionMode,
                GetTcpIpConfig = GetTcpIpConfig,
                SystemRebootProvider = SystemInteraction.SystemReboot,
                GetOperatingMode = GetTargetOperatingMode,
                RequestEventLog = Logging.RequestLogs,
                RequestEventLogV2 = Logging.RequestLogsV2,
                RequestLogInfo = Logging.RequestLogInfo,
                RequestCANLogSummary = Logging.RequestCANLogSummary,
                RequestCANLogFile = Logging.RequestCANLogFile,
                RequestCanLogFlashHealth = Logging.RequestCanLogFlashHealth,
                GetCANBusMetrics = CANMessaging.GetCANBusMetrics,
                GetSystemSettings = systemSettingsManager.GetSettings,
                SetSystemSettings = SetSystemSettings,
                GetModuleIdentificationDataBegin = GetCachedModuleIdentificationDataBegin,
                ProbeModuleIdentificationData = ProbeModuleIdentificationDataBegin,
                SendJ1708Message = J1708Messaging.SendJ1708Message,
                RequestRemoteFile = RequestRemoteFileFromRemote,
                TransferFileToTargetFromRemote = TransferFileToTargetFromRemote,
                RequestModuleReprogram = SystemInteraction.RequestModuleReprogram,
                CancelModuleReprogram = SystemInteraction.CancelModuleReprogram,
                SendCANFrame = CANMessaging.SendCANFrame,
                SendCANFrames = CANMessaging.SendCANFrames,
                IsSecureSessionEstablished = secureMessageHandler.IsSessionEstablished,
                UserLogin = SystemInteraction.UserLogin,
                UserLoginSpecial = SystemInteraction.UserLoginSpecial,
                UserLogout = SystemInteraction.UserLogout,
                UserQueryPermission = userManager.UserQueryPermission,
                UserIsLoggedIn = userManager.UserIsLoggedIn,
                UserGetCurrentInfo = userManager.UserGetCurrentInfo,
                EraseFaultLog = Logging.EraseFaultLog,
                EraseCANLog = Logging.EraseCANLog,
                GetMissingModuleSummary = SystemInteraction.GetMissingModuleSummary,
                GetConnectionTime = GetConnectionTime,
                InstallProductLicence = InstallProductLicence,
                ForceSecureSessionStart = ForceSecureSessionStart,
                RequestFeatureStateSummary = RequestFeatureStateSummary,
                GetCachedFeatureStateSummary = GetCachedFeatureSummary
            };

            xapiServer = new XAPIServer(xapiProvider, systemSettings);
          
            xapiServer.ConnectionInfoChanged += UpdateXAPIConnections;

            CANMessaging.SetSendMessageFunction(SendMessageToDevice);
            CANMessaging.SetGetConnectionTimeFunction(GetConnectionTime);
            J1708Messaging.SetGetConnectionTimeFunction(GetConnectionTime);
            FileTransfer.InitHandler();
            SystemProgramming.InitHandler();
            FileTransfer.SetSendMessageFunction(SendMessageToDevice);
            SystemProgramming.SetSendMessageFunction(SendMessageToDevice);
            SystemInteraction.SetSendMessageFunction(SendMessageToDevice);
            SystemInteraction.SetSysInfoUpdateFunction(HandleSystemInfoUpdate);
            SystemConfiguration.SetSendMessageFunction(SendMessageToDevice);
            //Hook up the core<->CDS specific reprogramming notification.
            SystemProgramming.ReprogrammingUpdates += HandleReprogrammingUpdate;
            FileTransfer.FileTransferStateChanged += FileTransferStateChangedListener;
            SystemConfiguration.ConfigurationUpdateStatus += ConfigurationUpdateStatusListener;
            SystemInteraction.ProductIdDataChanged += HandleProductIdDataChanged;
            SystemInteraction.KeepAliveReceived += HandleKeepAlive;
            FileTransfer.IncomingFileReceived += HandleIncomingFileReceived;
            SystemConfiguration.ActiveConfigurationPathChanged += ActiveConfigurationPathChanged;
            SystemConfiguration.ConfigFormatNumberChanged += ConfigFormatNumberChanged;
            SystemInteraction.ActiveTargetErrorsChanged += ActiveTargetErrorsChanged;
          
            Logging.SetSendMessageFunction(SendMessageToDevice);
            Logging.EventLogReceived += EventLogReceived;
            Logging.LogInfoReceived += LogInfoReceived;

            SystemInteraction.CANBitRatesReceived += CANMessaging.SetCANBitRates;
            SystemInteraction.CANBitRatesReceived += OnCANBitRatesReceived;
            SystemInteraction.ModuleIdentificationDataReceived += ModuleIdentificationDataReceived;
            SystemInteraction.ModuleIdentificationDataComplete += ModuleIdentificationDataComplete;
            J1708Messaging.SetSendMessageFunction(SendMessageToDevice);

            SystemInteraction.ModuleOperationStateChanged += OnModuleOperationStateChanged;

            SystemInteraction.InstallSecureMessagingHandlers(secureMessageHandler.InstallPeerPublicKey, secureMessageHandler.InstallPeerAuthTokenPlain, secureMessageHandler.InstallPeerAuthTokenSigned);
            SystemInteraction.PendingModuleProgrammingOperationsReceived += OnPendingModuleProgrammingOperationsReceived;

            SystemInteraction.MissingSystemModuleDataReceived += OnMissingSystemModuleDataReceived;

            secureMessageHandler.SecureSessionStateChanged += OnSecureSessionStateChanged;
            SystemInteraction.UserEffectivePermissionTableChanged += userManager.HandleEffectivePermissionTableChanged;
            SystemInteraction.UserLoginStateChanged += userManager.HandleLoggedInUserData;
            userManager.UserLoginStateChanged += OnUserLoginStateChanged;

            SystemInteraction.ProductLicenceStateReceived += OnProductLicenceSummaryReceived;
            SystemInteraction.ProductLicenceInstallationResultReceived += OnProductLicenceInstallationResultReceived;
            SystemInteraction.FeatureStateSummaryChanged += OnFeatureStateSummaryChanged;
            // The protocol handler thread and its event hooks are started before any transport, so
            // the first received packets already have a consumer.
            ProtocolHandler();


            //Try for a connection.
            targetInfo = new TargetInfo();
            // The notifier thread starts before the first USB state push, so the initial connect
            // event is delivered.
            ExternalTargetConnectionNotifier();
            HardwareConnectionStateChanged += OnHardwareConnectionStateChanged;
            secureMessageHandler.Init();
            HardwareConnectionStateChanged += secureMessageHandler.HardwareConnectionStateChanged;
            usbConnectionInfo = new USBConnectionInfo();
            InitUsb();

            //Try and pull module ID
            Task.Factory.StartNew(() => {
                Thread.Sleep(TARGET_CONFIG_RCV_WAIT_TIME_ms);
                GetCachedModuleIdentificationDataBegin();
            });

            // Setting this event lets the CAN decode path run. Until this line, HandleCLDMessage
            // blocks on CAN frames.
            processCANDataSemaphore.Set();
            Sweeper();
            KeepAlive();
        }
        #endregion


        private void OnHardwareConnectionStateChanged(bool connected, object info)
        {
        }

        private SummaryData GetCachedFeatureSummary()
        {
            return new SummaryData(featureSummary);
        }

        private void OnFeatureStateSummaryChanged(SummaryData summary)
        {
            featureSummary = new SummaryData(summary);
            coreInfoTracker.State[CoreSystemInfoType.FeatureStates] = true;
            xapiProvider.InvokeFeatureStateSummaryChanged(summary);
        }

        private void OnProductLicenceSummaryReceived(ProductLicenceState state, string uid)
        {
            if(targetInfo != null)
            {
                targetInfo.LicenceState = state;
                targetInfo.LicenceUid = uid;
            }            
            coreInfoTracker.State[CoreSystemInfoType.LicenceState] = true;
            xapiProvider.InvokeProductLicenceSummaryReceived(state, uid);
            xapiServer.NotifyTargetConnectionStateChanged(targetConnected, targetInfo);
        }
        
        private void RequestFeatureStateSummary()
        {
            SystemInteraction.RequestFeatureStateSummary();
        }

        private void ForceSecureSessionStart()
        {
          
        }

        private void OnProductLicenceInstallationResultReceived(bool success)
        {
            xapiProvider.InvokeProductLicenceInstallationResultReceived(success);
        }

        private void InstallProductLicence(string licence)
        {
            SystemInteraction.InstallProductLicence(licence);
        }

        private void OnUserLoginStateChanged(XAPIUserLoginInfo userInfo)
        {
            xapiProvider.InvokeUserLoginStateChanged(userInfo);
        }

        private void OnSecureSessionStateChanged(bool sessionEstablished)
        {
            xapiProvider.InvokeSecureSessionStateChanged(sessionEstablished);
        }

        private void OnPendingModuleProgrammingOperationsReceived(List<PendingModuleProgrammingOperation> pending)
        {
            xapiProvider.InvokePendingModuleProgrammingOperationsReceived(pending);
        }

        private void OnMissingSystemModuleDataReceived(List<MissingSystemModule> missing)
        {
            xapiProvider.InvokeMissingSystemModuleDataReceived(missing);
        }

        private void OnModuleOperationStateChanged(int address, TargetCANBus busId, ModuleOperationState state, int percentageComplete)
        {
            xapiProvider.InvokeModuleOperationStateChanged(address, busId, state, percentageComplete);
        }

        public void OnCANBitRatesReceived(Dictionary<TargetCANBus, int> bitRates)
        {
                coreInfoTracker.State[CoreSystemInfoType.CANBitRates] = true;
        }
        private void GetCachedModuleIdentificationDataBegin()
        {
            lock(moduleIdentificationCache)
            {
                // The cache is cleared before every fetch, so a later result lists only modules
                // reported since the request.
                moduleIdentificationCache.Clear();
            }
            SystemInteraction.GetCachedModuleIDData();
        }
        private void ProbeModuleIdentificationDataBegin()
        {
            lock (moduleIdentificationCache)
            {
                moduleIdentificationCache.Clear();
            }
            SystemInteraction.ProbeModuleIdentificationData();
          
            //The probe process is async and takes a bit of time, after poking the probe, request the cached data to be returned
            //to keep the trigger-collect-return flow relatively atomic.
            Task.Factory.StartNew(() => {
                Thread.Sleep(TARGET_CONFIG_RCV_WAIT_TIME_ms);
                SystemInteraction.GetCachedModuleIDData();
            });
        }

        private void ModuleIdentificationDataComplete()
        {
            //Send the final batch.
            xapiProvider.InvokeModuleIdentificationDataReceived(moduleIdentificationCache.Values.ToList());
        }

        private void ModuleIdentificationDataReceived(ModuleIdentificationData id)
        {
            lock(moduleIdentificationCache)
            {
                // The lookup is wrapped in a nullable pair, so FirstOrDefault returns null on a
                // miss instead of a default pair with a null key.
                var existingEntry = moduleIdentificationCache.Where(x => x.Key.Item1 == id.J1939Fields.BusId && x.Key.Item2 == id.J1939Fields.Address).Select<KeyValuePair<Tuple<TargetCANBus, byte>, ModuleIdentificationData>, KeyValuePair<Tuple<TargetCANBus, byte>, ModuleIdentificationData>?>(x => { return x; }).FirstOrDefault();
                if (!existingEntry.HasValue)
                {
                    //New entry.
                    existingEntry = new KeyValuePair<Tuple<TargetCANBus, byte>, ModuleIdentificationData>(new Tuple<TargetCANBus, byte>(id.J1939Fields.BusId, id.J1939Fields.Address), id);
                    moduleIdentificationCache.Add(new Tuple<TargetCANBus, byte>(id.J1939Fields.BusId, id.J1939Fields.Address), id);
                }
                else
                {
                    //Update existing entry.
                    existingEntry.Value.Value.UpdateFrom(id);
                }
            }
        }

        private void EventLogReceived(CoreLogType type, EventLog ev)
        {
            xapiProvider.InvokeEventLogReceived(type, ev);
        }

        private void LogInfoReceived(CoreLogType type, LogInfoType info, LogInfoData data)
        {
            xapiProvider.InvokeLogInfoReceived(type, info, data);
        }
        public TargetOperatingMode GetTargetOperatingMode()
        {
            return targetOperatingMode;
        }
        /// <summary>
        /// Gets the core device information.
        /// </summary>
        public TargetInfo GetConnectedTargetInfo()
        {
            //Do not return device info when device is not connected.
            if(targetConnected)
            {
                return targetInfo;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Gets the active error code list from the error manager.
        /// </summary>
        public List<TargetErrorCode> GetActiveErrors()
        {
            if (errorManager != null && targetConnected)
            {
                return errorManager.TargetErrors;
            }
            else
            {
                return new List<TargetErrorCode>();
            }
        }

        private void ActiveTargetErrorsChanged(List<TargetErrorCode> err)
        {
            errorManager.TargetErrors = err;            
        }

        /// <summary>
        /// Handler on core event produced by the protocol handler when we get the active target configuration path.
        /// </summary>
        /// <param name="path"></param>
        private void ActiveConfigurationPathChanged(string path)
        {
            targetConfigurationPath = path;

            //If the path is set to 'empty' this tells us the target doesn't actually have a configuration installed.
            if(targetConfigurationPath != string.Empty)
            {
                targetConfigurationPathReceived.Set();
                Trace.WriteLine("Received target configuration file name (" + targetConfigurationPath + ").");
                return;
            }

            Trace.WriteLine("The target has no installed configuration.");
            //In this scenario, notify the UI clients via the existing send path for configuration updates by sending them a null reference (rather than reaching into the transfer data on core and sending the root config).
            //In this way the UI clients can be agnostic of the reason for lack of active configuration (update is XAPI/UGASInd2.0 specific and not used in legacy).
            xapiServer.NotifyTargetConfigurationReceived(null);
            if(TargetConfigurationReceived != null)
            {
                TargetConfigurationReceived(null);
            }
        }

        private void ConfigFormatNumberChanged(string configFormat)
        {
            ConfigFormatNumber = configFormat;

            //An empty format number is ignored.
            if (ConfigFormatNumber != string.Empty)
            {
                targetConfigFormatReceived.Set();
                Trace.WriteLine("Received configuration format number " + ConfigFormatNumber + ".");
                return;
            }
        }

        private ConnectionModeChangeResult ChangeConnectionMode(TargetConnectionMode mode, NetworkClientProfile config)
        {
            var result = ConnectionModeChangeResult.Failed;
            switch(mode)
            {
                case TargetConnectionMode.Usb:
                    if (externalConnectionMode == TargetConnectionMode.Network)
                    {
                        networkClient.Shutdown();
                    }
                    // The mode stays as it is until the USB state push below, which leaves the
                    // network mode and interrogates the USB device.
                    //Bounce the USB connection state, helps user interfaces catch up if they have missed the last USB connect event
                    PushUsbNotification(USBConfig.BRIROTIX_VENDOR_ID, USBConfig.BRIROTIX_PRODUCT_ID, UsbDeviceManager.FindDevice(USBConfig.BRIROTIX_VENDOR_ID, USBConfig.BRIROTIX_PRODUCT_ID) == UsbDeviceManager.UsbDeviceState.Connected);
                    result = ConnectionModeChangeResult.Success;
                    break;
                case TargetConnectionMode.Network:
                    //Attempt to change to network.
                    //Only allow this if the USB device is currently disconnected.
                    if(externalConnectionMode == TargetConnectionMode.Usb && targetConnected)
                    {
                        //Reject the mode change request. We are connected.
                        result = ConnectionModeChangeResult.FailedUsbAlreadyConnected;
                    }
                    //We are in the correct state to allow mode change. Attempt to connect the network client.
                    else if(networkClient.Init(config.TargetIPAddress, config.TargetCommsPort))
                    {
                        externalConnectionMode = TargetConnectionMode.Network;
                        result = ConnectionModeChangeResult.Success;
                        // Connected is set as soon as the socket opens, before any keep-alive or
                        // device data arrives, so interrogation can send over the network path.
                        targetConnected = true;
                        networkClientConfig = config;
                        if(targetConnected != targetConnectionNotifiedState)
                        {
                            externalTargetConnectionNotifierSemaphore.Set();
                        }
                        InterrogateNewDevice();
                    }
                    else
                    {
                        externalConnectionMode = TargetConnectionMode.Usb;
                        result = ConnectionModeChangeResult.Failed;
                    }                    
                    break;
                default:
                    externalConnectionMode = TargetConnectionMode.Usb;
                    result = ConnectionModeChangeResult.FailedInvalidMode;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Commands target configuration requests and notifies system listeners.
        /// </summary>
        private void RequestTargetConfiguration()
        {
            // Only one configuration-path request runs at a time. Further calls return at once
            // until the worker clears the flag, whether it succeeded or timed out.
            if(!targetConfigurationRequested)
            {
                targetConfigurationRequested = true;
                Task.Factory.StartNew(() =>
                {
                    var id = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo
                    {
                        ManagedThreadId = Thread.CurrentThread.ManagedThreadId,
                        HostingFunction = "CDS request target config thread"
                    });
                    // The event is reset before the request is sent, so a reply arriving right
                    // after the send is not lost by a late Reset.
                    targetConfigurationPathReceived.Reset();
                    SystemConfiguration.RequestActiveConfigurationPath();
                    // An empty path means the target has no configuration.
                    // ActiveConfigurationPathChanged handles that case without setting the event,
                    // so here it shows up as a 5000 ms timeout and no file request.
                    if(targetConfigurationPathReceived.WaitOne(TARGET_CONFIG_RCV_WAIT_TIME_ms) && !String.IsNullOrEmpty(targetConfigurationPath))
                    {
                        Trace.WriteLine("Requesting target configuration file at " + targetConfigurationPath +".");
                        // Once the file arrives, HandleIncomingFileReceived matches it against
                        // targetConfigurationPath and parses it as the target configuration.
                        FileTransfer.RequestFileFromTarget(targetConfigurationPath, true);
                    }
                    targetConfigurationRequested = false;
                    ThreadTracker.MarkStopped(id);

                }, shutdownCancellationSource.Token);
            }
        }
        /// <summary>
        /// Commands target configFormat requests and notifies system listeners.
        /// </summary>
        private string GetTargetConfigFormat()
        {
            // The flag allows only one outstanding format request. Concurrent callers do not start
            // a second task; they read the current value after the sleep.
            if (!targetConfigFormatRequested)
            {
                targetConfigFormatRequested = true;
                Task.Factory.StartNew(() =>
                {
                    var id = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo
                    {
                        ManagedThreadId = Thread.CurrentThread.ManagedThreadId,
                        HostingFunction = "CDS request target configFormat thread"
                    });
                    targetConfigFormatReceived.Reset();
                    SystemConfiguration.RequestConfigFormatPath();
                    if (!targetConfigFormatReceived.WaitOne(TARGET_CONFIG_RCV_WAIT_TIME_ms))
                    {
                        Trace.WriteLine("Failed to acquire BRIROTIX configuration format number.");
                        // "0" is the fallback format number reported when the target gives no
                        // reply within TARGET_CONFIG_RCV_WAIT_TIME_ms.
                        ConfigFormatNumber = "0";
                    }
                    targetConfigFormatRequested = false;
                    ThreadTracker.MarkStopped(id);

                }, shutdownCancellationSource.Token);
            }
            // This always sleeps for EXT_CONN_NOTIFIER_ABORT_TIME_ms (2000 ms), even when no
            // request starts. It then returns whatever ConfigFormatNumber holds. That may be a
            // stale value, null before the first reply, or "0" only after a 5000 ms wait has
            // already failed.
            Thread.Sleep(EXT_CONN_NOTIFIER_ABORT_TIME_ms);
            return ConfigFormatNumber;
        }

        /// <summary>
        /// Grabs the current USB connection info structure.
        /// </summary>
        public USBConnectionInfo GetUSBConnectionInfo()
        {
            if(targetConnected)
            {
                return usbConnectionInfo;
            }
            else
            {
                return null;
            }
        }


        private Guid TransferFileToTargetFromRemote(FileTransferData data, Guid uid)
        {
            lock(fileTransferCompletionWatchers)
            {
                // The out UID from StartTransferFromStream becomes the key linking the completion
                // event back to the remote client's uid. A duplicate UID would throw on Add.
                var thisTransferUid = Guid.Empty;
                FileTransfer.StartTransferFromStream(data.Data, false, Linux.GetFileName(data.Path), Linux.GetDirectoryName(data.Path), out thisTransferUid, (int)SystemProgramming.FLASH_MOD_PAYLOAD_SIZE_BYTES);
                // The watcher entry is never removed here, so every completion event for this
                // transfer id notifies the remote client.
                fileTransferCompletionWatchers.Add(thisTransferUid, uid);
                return thisTransferUid;
            }
        }

        /// <summary>
        /// Instructs core to get requested file from the agent.
        /// </summary>
        private void RequestRemoteFileFromRemote(Guid clientUid, string remotePath)
        {
            lock(incomingFileSubscribers)
            {
                var newSubscriber = new IncomingFileSubscriber() { Type = IncomingFileSubscriber.SubscriberType.Remote, RemoteClientUid = clientUid };
                // Several clients can wait on the same remote path. All of them are served by the
                // single transfer that arrives first.
                if (incomingFileSubscribers.ContainsKey(remotePath))
                {
                    if(incomingFileSubscribers[remotePath]== null)
                    {
                        incomingFileSubscribers[remotePath] = new List<IncomingFileSubscriber>();
                    }
                    incomingFileSubscribers[remotePath].Add(newSubscriber);
                }
                else
                {
                    incomingFileSubscribers.Add(remotePath, new List<IncomingFileSubscriber>() { newSubscriber });
                }
            }
            // A new transfer is requested on every call, even when one for this path is already
            // pending.
            FileTransfer.RequestFileFromTarget(remotePath, false);
        }

        private void HandleIncomingFileReceived(string path, MemoryStream data)
        {
            // The configuration path is checked first. A remote subscriber to the same path never
            // receives that file, because this branch does not consult incomingFileSubscribers.
            if (path == targetConfigurationPath)
            {
                Trace.WriteLine("Received target configuration file.");
                var cfg = new TargetConfiguration();
                // Clients are notified only when the XML parses. On a failed parse, clients
                // receive nothing.
                if(cfg.FromXml(data) == 0)
                {
                    // Clients get the remote directory of the configuration as its root, so
                    // relative remote paths inside it can be resolved.
                    cfg.remoteConfigurationPathRoot = Path.GetDirectoryName(path);
                    Trace.WriteLine("Processed target configuration file. Notifying clients.");
                    xapiServer.NotifyTargetConfigurationReceived(cfg);
                    if(TargetConfigurationReceived != null)
                    {
                        TargetConfigurationReceived(cfg);
                    }

                }
            }
            else if(path == Logging.GetCANSummaryPath())
            {
                //Scrape the CAN log summary from the provided stream.
                var buf = new byte[data.Length];
                data.Read(buf, 0, (int)data.Length);
                Logging.SetCANSummaryBytes(buf);
            }
            //Check for incoming CAN log zips.
            // Until a CAN log summary has been requested the log path is null, and Contains(null) throws.
            else if(Logging.GetCANLogInfoPath() != null && path.Contains(Logging.GetCANLogInfoPath()) && path.Contains(".log"))
            {
                //Write out log, notify of availability.
                var outPath = Logging.GetTempCANLogPath();
                Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                using (var fs = new FileStream(outPath, FileMode.Create, FileAccess.Write))
                {
                    var buf = new byte[data.Length];
                    // The stream is rewound before copying, so whatever read position the stream
                    // arrived with is ignored.
                    data.Position = 0;
                    data.Read(buf, 0, (int)data.Length);
                    fs.Write(buf, 0, buf.Length);
                }
                Logging.NotifyCANLogSet();

            }
            else
            {
                // Subscribers are taken out of the map under the lock and invoked outside it. Each
                // request is served once, and callbacks cannot deadlock against
                // RequestRemoteFileFromRemote.
                var subscribers = new List<IncomingFileSubscriber>();
                lock (incomingFileSubscribers)
                {
                    if(incomingFileSubscribers.ContainsKey(path) && incomingFileSubscribers[path] != null)
                    {
                        subscribers = incomingFileSubscribers[path];
                        incomingFileSubscribers.Remove(path);
                    }
                }
                if(subscribers.Count > 0)
                {
                    //Page through subs and invoke callbacks / provide remote file data to remotes.
                    foreach(var item in subscribers)
                    {
                        switch(item.Type)
                        {
                            case IncomingFileSubscriber.SubscriberType.Local:
                                // Every subscriber gets the same stream instance. A callback that
                                // reads it moves the position seen by later subscribers.
                                item.Callback?.Invoke(path, data);
                                break;
                            case IncomingFileSubscriber.SubscriberType.Remote:
                                // A remote subscriber with an empty client UID is dropped
                                // silently.
                                if(item.RemoteClientUid != Guid.Empty)
                                {
                                    xapiServer.DispatchIncomingFileToNative(item.RemoteClientUid, new FileTransferData() { Path = path, Data = data });
                                }                                
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
           
        }

        /// <summary>
        /// Handles the busmaster 'keep alive' received from the device.
        /// </summary>
        /// <param name="opMode"></param>
        private void HandleKeepAlive(TargetOperatingMode opMode)
        {
            //Set the worst latency value if required
            var latency = globalTime.ElapsedMilliseconds - lastKeepAliveReceiveTime;
            keepAliveWorstLatency = latency > keepAliveWorstLatency ? latency : keepAliveWorstLatency;

            //Update timestamps
           
                lastKeepAliveReceiveTime = globalTime.ElapsedMilliseconds;
                keepAliveActive = true;
                targetOperatingMode = opMode;         
        }

        /// <summary>
        /// Started once there are new keep-alives, checks that we are not missing keep-alives for too long during normal operation.
        /// </summary>
        private void KeepAliveWatcher()
        {
            Task.Factory.StartNew(() =>
            {
                var id = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo
                {
                    ManagedThreadId = Thread.CurrentThread.ManagedThreadId,
                    HostingFunction = "CDS keep alive watcher thread"
                });
                var kaAbortSet = false;
                while (!shutdownRequested)
                {
                    // keepAliveActive is set only by a received keep-alive and cleared on USB
                    // disconnect. A target that never answers is never kicked by this watcher.
                    if (keepAliveActive && targetConnected && !FileTransfer.IsTransferInProgress())
                    {
                        // After a pause for a transfer, the stale timer restarts from now, so the
                        // gap during the transfer is not counted.
                        if(kaAbortSet)
                        {
                            lastKeepAliveReceiveTime = globalTime.ElapsedMilliseconds;
                            kaAbortSet = false;
                        }
                        // The link counts as stale once no keep-alive has arrived for more than
                        // MAX_KEEP_ALIVE_STALE_TIME_ms (8000 ms). The check is paused while a file
                        // transfer runs, because transfers can delay keep-alive replies.
                        if (globalTime.ElapsedMilliseconds > lastKeepAliveReceiveTime + MAX_KEEP_ALIVE_STALE_TIME_ms)
                        {
                            // A network link is never kicked here. Only a remote disconnect or a
                            // mode change ends it.
                            if (externalConnectionMode == TargetConnectionMode.Usb)
                            {
                                InternalEventLog.AddEntry("Keep alive was stale. Kicking USB connection.");

                                targetInfo.Empty();
                                isDLAEnabled = false;
                                featureSummary = new SummaryData();

                                /*Force a disconnected state in case the OS didn't trigger USB unplug PnP event.*/
                                UsbDeviceNotificationHandler(UsbDeviceManager.UsbDeviceState.NotConnected, USBConfig.BRIROTIX_VENDOR_ID, USBConfig.BRIROTIX_PRODUCT_ID);

                            }
                        }
                    }
                    else if (FileTransfer.IsTransferInProgress())
                    {
                        kaAbortSet = true;
                    }
                    Thread.Sleep(200);
                }
                ThreadTracker.MarkStopped(id);

            }, shutdownCancellationSource.Token);
        }

        /// <summary>
        /// Handles the BRIROTIX product ID data block received event.
        /// </summary>
        /// <param name="pid"></param>
        private void HandleProductIdDataChanged(ProductIdData pid)
        {
            productIdData = pid;
            xapiServer.NotifyProductIdDataChanged(productIdData);
            if(ProductIdDataChanged != null)
            {
                ProductIdDataChanged(productIdData);
            }
        }

        public void RequestProductIdData()
        {
            SystemInteraction.GetProductIdData();
        }
        /// <summary>
        /// Returns the last received ID data.
        /// </summary>
        public ProductIdData GetProductIdDataCached()
        {
            if (targetConnected)
            {
                // Build numbers below 17 are reported as not supporting product data rather than
                // as missing.
                if (targetInfo.SystemBuildNumber >= 17)
                {
                    //If the target is this current then return the real data.
                    if (!productIdData.IsPopulated)
                    {
                        return null;
                    }
                    else
                    {
                        return productIdData;
                    }
                }
                else
                {
                    return new ProductIdData() { NotSupportedByTarget = true };
                }
            }
            else
            {
                return null;
            }
        }

        #region USB and related services.
        /// <summary>
        /// Initialises the driver USB layer.
        /// </summary>
        private int InitUsb()
        {
            readBuffer = new byte[USB_RAW_XFER_SIZE];
            usbCore = new UsbCommonCoreManaged(USBConfig.BRIROTIX_GUID, USB_IO_TIMEOUT_ms, USB_RAW_XFER_SIZE, UsbCommonCoreManaged.WriteMode.Immediate);

            usbInitSemaphore = new ManualResetEvent(false);

            //Start the USB service that establishes the connection.
            USBService();

            KeepAliveWatcher();
            // The current device state is pushed synchronously at start-up, because a device
            // already plugged in raises no arrival event.
            PushUsbNotification(USBConfig.BRIROTIX_VENDOR_ID, USBConfig.BRIROTIX_PRODUCT_ID, UsbDeviceManager.FindDevice(USBConfig.BRIROTIX_VENDOR_ID, USBConfig.BRIROTIX_PRODUCT_ID) == UsbDeviceManager.UsbDeviceState.Connected);

            return 0;
        }
        /// <summary>
        /// Requests USB connection information from the manager for the BRIROTIX device.
        /// </summary>
        public void RequestUsbConnectionInfo()
        {
            if(!usbConnectionInfoRequested)
            {
                usbConnectionInfoRequested = true;
                Task.Factory.StartNew(() =>
                {
                    var id = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo
                    {
                        ManagedThreadId = Thread.CurrentThread.ManagedThreadId,
                        HostingFunction = "CDS request USB connection info thread"
                    });
                    if (targetConnected)
                    {
                        var zendavikDeviceInfo = UsbDeviceManager.LookupDeviceInfo(USBConfig.BRIROTIX_VENDOR_ID, USBConfig.BRIROTIX_PRODUCT_ID);
                        //Populate the info structure with the necessary details.
                        usbConnectionInfo = new USBConnectionInfo()
                        {
                            DeviceName = zendavikDeviceInfo.Name,
                            Manufacturer = zendavikDeviceInfo.Manufacturer,
                            IsConnected = targetConnected,
                            DeviceId = zendavikDeviceInfo.DeviceID,
                            DriverDate = zendavikDeviceInfo.DriverDate,
                            DriverProvider = zendavikDeviceInfo.DriverProvider,
                            DriverVersion = zendavikDeviceInfo.DriverVersion,
                            Location = zendavikDeviceInfo.Location.Replace("_", " ").Replace(".", " "),
                            SigningAuthority = zendavikDeviceInfo.SigningAuthority
                        };
                        xapiServer.NotifyUSBConnectionInfoChanged(usbConnectionInfo);
                        if(UsbConnectionInfoReceived!= null)
                        {
                            UsbConnectionInfoReceived(usbConnectionInfo);
                        }
                    }
                    usbConnectionInfoRequested = false;
                    ThreadTracker.MarkStopped(id);

                }, shutdownCancellationSource.Token);
            }
        }

        public bool ForceUsbDeviceReset()
        {
            Thread.Sleep(KEEP_ALIVE_TX_PERIOD_ms);
            return true;
        }
        /// <summary>
        /// Sets up the USB service.
        /// </summary>
        private void USBService()
        {
            Task.Factory.StartNew(() =>
            {
                var id = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo
                {
                    ManagedThreadId = Thread.CurrentThread.ManagedThreadId,
                    HostingFunction = "CDS USB service thread"
                });
                Thread.CurrentThread.Priority = ThreadPriority.Highest;
                int r;

                var abortDetected = false;

                var txPeriodicAbortChecker = new Stopwatch();
                txPeriodicAbortChecker.Start();
                while (!shutdownRequested)
                {
                    if (targetConnected && externalConnectionMode == TargetConnectionMode.Usb)
                    {
                        //Run the core communications thread while the device is connected.
                        if (usbCore.IsConnected())
                        {
                            lock (usbReadLock)
                            {
                                r = usbCore.ReadData(ref readBuffer);
                                if (r > 0)
                                {
                                    var packet = new RawDataPacket()
                                    {
                                        Source = TargetConnectionMode.Usb,
                                        RawData = new byte[r],
                                        RawDataLen = r
                                    };
                                    // A fresh array is allocated per packet because readBuffer is
                                    // reused on the next read.
                                    System.Buffer.BlockCopy(readBuffer, 0, packet.RawData, 0, r);
                                    lock (rawPacketBuffer)
                                    {
                                        rawPacketBuffer.Enqueue(packet);
                                        processDataSemaphore.Set();
                                    }
                                }
                                else if(r < 0)
                                {
                                    switch ((-r))
                                    {
                                        //Timeout error, ignore.
                                        case 0x78://LIBUSB_ERROR_TIMEOUT
                                            break;
                                        //Connection dropped.
                                        case 5:
                                            abortDetected = true;
                                            break;
                                        default:
                                            InternalEventLog.AddEntry("An unknown USB error occurred (" + (-r) + ").");
                                            // After an unrecognised error, a 1000 ms back-off
                                            // stops the loop spinning on a persistent error.
                                            Thread.Sleep(KEEP_ALIVE_TX_PERIOD_ms);
                                            break;
                                    }
                                }
                            }
                        }
                        else if(externalConnectionMode == TargetConnectionMode.Usb)
                        {
                            // The core reports itself disconnected in USB mode: tear down and tell
                            // the clients, as an unplug notification would.
                            UpdateUsbConnectionState(UsbDeviceManager.UsbDeviceState.NotConnected);
                        }
                        else
                        {
                            Thread.Sleep(USB_INIT_WAIT_TIME_ms);
                        }
                        if (abortDetected)
                        {
                            abortDetected = false;

                            if (usbCore != null && usbCore.IsConnected())
                            {
                                ForceUsbDeviceReset();
                                InternalEventLog.AddEntry("USB link was severed. Attempted to reattach.");
                            }
                        }
                    }
                    else
                    {
                        Thread.Sleep(USB_INIT_WAIT_TIME_ms);
                    }
                }
                ThreadTracker.MarkStopped(id);

            }, shutdownCancellationSource.Token);
        }
        #endregion
        #region Internal task scheduling.
        /// <summary>
        /// Once we have a new connection, we need to find out stuff about it.
        /// </summary>
        private void InterrogateNewDevice()
        {
            connectionTimer.Restart();
            Task.Factory.StartNew(() =>
            {
                var id = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo
                {
                    ManagedThreadId = Thread.CurrentThread.ManagedThreadId,
                    HostingFunction = "CDS interrogate new device thread"
                });

                isDLAEnabled = false;

                // The tracker is cleared so AllValid reflects only replies from this connection.
                coreInfoTracker.ClearAll();

                // In USB mode the connection details are fetched after a 1000 ms settle, before
                // interrogation. Network mode skips this.
                if (externalConnectionMode == TargetConnectionMode.Usb)
                {
                    Thread.Sleep(KEEP_ALIVE_TX_PERIOD_ms);
                    RequestUsbConnectionInfo();
                }

                //Max tries on device interrogate before giving up.
                int attempts = 0;
                // The same batch of queries is sent up to 10 times, 600 ms apart, about 6 s at
                // most. It stops early once every CoreSystemInfoType field has been seen. Replies
                // only set tracker flags, so duplicate replies are harmless.
                while (attempts < 10)
                {
                    SystemInteraction.GetSystemVersionInformation();
                    SystemInteraction.GetSerialNumber();
                    SystemInteraction.GetConfigurationInfo();
                    SystemInteraction.GetProductIdData();
                    SystemInteraction.UserGetLoggedInUserData();
                    SystemInteraction.GetCANBitRates();
                    SystemInteraction.QueryProductLicenceState();
                    SystemInteraction.RequestFeatureStateSummary();
                    Thread.Sleep(600);
                    attempts++;
                    if (coreInfoTracker.AllValid())
                    {
                        break;
                    }
                }
                ThreadTracker.MarkStopped(id);

            }, shutdownCancellationSource.Token);

            // The operating time is polled each second only while connected. The loop ends on its
            // own after a disconnect, and it is not tied to the shutdown token.
            Task.Factory.StartNew(() =>
            {
                while (targetConnected)
                {
                    Thread.Sleep(KEEP_ALIVE_TX_PERIOD_ms);
                    SystemInteraction.GetElapsedOperatingTime();
                }
            });
        }
        #endregion
        #region Connection state change handlers.
        /// <summary>
        /// Handles connection state transitions for the USB comms interface.
        /// </summary>
        /// <param name="state"></param>
        private void UpdateUsbConnectionState(UsbDeviceManager.UsbDeviceState state)
        {
            lock(usbConnectionNotifierLock)
            {
                //Update connection state.
                var connectionStateWasConnected = targetConnected;
                // Connection state follows the reported USB state directly. The previous value is
                // kept so that only real transitions start interrogation or teardown.
                targetConnected = state == UsbDeviceManager.UsbDeviceState.Connected;

                //Process interface activation / de-acticvation.
                //NB: we must also accommodate 'reboot' type interface resets, eventually, the driver must support rundown and restart of disconnected services.
                if (targetConnected != connectionStateWasConnected || externalConnectionMode != TargetConnectionMode.Usb)
                {
                    if (externalConnectionMode != TargetConnectionMode.Usb)
                    {
                        if (externalConnectionMode == TargetConnectionMode.Network)
                        {
                            secureMessageHandler.CloseSession(SecureMessaging.CloseSessionReason.ModeSwitchToNetwork);
                            userManager.ClearInfo();
                            targetInfo.Empty();
                            networkClient.Shutdown();
                        }                        
                    }

                    // The timestamp is recorded under the notifier lock. Only state handling
                    // happens under this lock; client notification runs on the notifier thread.
                    externalConnectionLastStateUpdateTime = globalTime.ElapsedMilliseconds;
                    externalConnectionMode = TargetConnectionMode.Usb;
                    if (usbCore != null)
                    {
                        if (targetConnected)
                        {
                            try
                            {
                                // Initialise failures are swallowed so that interrogation still
                                // starts. The keep-alive baseline is reset only when Initialise
                                // succeeds.
                                usbCore.Initialise();
                                keepAliveWorstLatency = 0;
                                lastKeepAliveReceiveTime = globalTime.ElapsedMilliseconds;
                            }
                            catch { }
                            InterrogateNewDevice();
                        }
                        else
                        {
                            secureMessageHandler.CloseSession(SecureMessaging.CloseSessionReason.USBConnectionClosed);
                            userManager.ClearInfo();
                            targetInfo.Empty();
                            isDLAEnabled = false;
                            featureSummary = new SummaryData();
                            keepAliveActive = false;
                            // The cached product data is cleared on disconnect, so
                            // GetProductIdDataCached cannot return the previous device's data to
                            // the next one.
                            productIdData = new ProductIdData();
                            try
                            {
                                errorManager.TargetErrors.Clear();
                            }
                            catch { }
                            // The USB core is shut down last, after session and user state have
                            // been cleared.
                            usbCore.Shutdown();
                        }
                    }


                }
                //Only notify clients, etc if the state actually changed.
                if(targetConnected != targetConnectionNotifiedState)
                {
                    externalTargetConnectionNotifierSemaphore.Set();
                }
              
            }            
        }
        #endregion
        #region CDS task scheduler
        private void ExternalTargetConnectionNotifier()
        {
            Task.Factory.StartNew(() =>
            {
                var id = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo
                {
                    ManagedThreadId = Thread.CurrentThread.ManagedThreadId,
                    HostingFunction = "CDS external target connection notifier thread"
                });
                while (!shutdownRequested)
                {
                    // The 2000 ms timeout exists only so the loop can see shutdownRequested.
                    // Notifications happen only when the event was actually set.
                    if(externalTargetConnectionNotifierSemaphore.WaitOne(EXT_CONN_NOTIFIER_ABORT_TIME_ms))
                    {
                        externalTargetConnectionNotifierSemaphore.Reset();
                        // The notified state is recorded before the clients are told. A change
                        // that lands during the notify sets the event again and is reported on the
                        // next pass.
                        targetConnectionNotifiedState = targetConnected;
                        //Notify XAPI connections that connection state has changed.
                        xapiServer.NotifyTargetConnectionStateChanged(targetConnected, targetConnected ? targetInfo : null);
                        xapiServer.NotifyHardwareState(targetConnected, usbConnectionInfo);
                        if (HardwareConnectionStateChanged != null)
                        {
                            HardwareConnectionStateChanged(targetConnected, targetConnected ? targetInfo : null);
                        }
                    }
                }
                ThreadTracker.MarkStopped(id);

            }, shutdownCancellationSource.Token);
        }
        /// <summary>
        /// USB device manager async device state notify handler.
        /// </summary>
        /// <param name="vid"></param>
        /// <param name="pid"></param>
        /// <param name="connected"></param>
        public void PushUsbNotification(UInt32 vid, UInt32 pid, bool connected)
        {
            UsbDeviceNotificationHandler(connected ? UsbDeviceManager.UsbDeviceState.Connected : UsbDeviceManager.UsbDeviceState.NotConnected, vid, pid);
        }

        /// <summary>
        /// USB device change notification handler. This must be instantial, not asynchronous.
        /// ComInit 'open/close' is hypersensitive to parallel execution therefore it must appear to have synchronous access
        /// to the link.
        /// </summary>
        /// <param name="state">State the USB device has changed to.</param>
        /// <param name="vid">The device VID.</param>
        /// <param name="pid">The device PID.</param>
        private void UsbDeviceNotificationHandler(UsbDeviceManager.UsbDeviceState state, uint vid, uint pid)
        {
            if (vid == USBConfig.BRIROTIX_VENDOR_ID && pid == USBConfig.BRIROTIX_PRODUCT_ID)
            {
                UpdateUsbConnectionState(state);
            }
        }

        /// <summary>
        /// Handles USB driver restarts.
        /// </summary>
        private void UsbAbortHandler()
        {
            InternalEventLog.AddEntry("USB driver aborted. Attempting to reinitialise.");
        }
        /// <summary>
        /// Handles the 'keep alive' functionality.
        /// </summary>
        private void KeepAlive()
        {
            Task.Factory.StartNew(() =>
            {
                var id = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo
                {
                    ManagedThreadId = Thread.CurrentThread.ManagedThreadId,
                    HostingFunction = "CDS keep alive thread"
                });

                while (!shutdownRequested)
                {
                    SystemInteraction.KeepAlive();
                    Thread.Sleep(KEEP_ALIVE_TX_PERIOD_ms);
                }
                ThreadTracker.MarkStopped(id);

            }, shutdownCancellationSource.Token);
        }

        /// <summary>
        /// Test USB transfer for large payloads.
        /// </summary>
        private void RagUSB()
        {
            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(TARGET_CONFIG_RCV_WAIT_TIME_ms);
                Guid id;
                FileTransfer.StartTransferFromFile("C:\\Temp\\DoIP_in_Practice.pdf", false, "test.pdf", "/storage/emmc", out id);
            });
        }
        #endregion

        #region IPC function proxies
        private bool SetSystemSettings(SystemSettings s, bool writeImmediately)
        {
            //Update in-memory settings.
            systemSettings.UpdateFrom(s);           
            systemSettings.NotifyUpdated();
            return systemSettingsManager.SetSettings(s, writeImmediately);
        }
        #endregion
        #region Public members.
        /// <summary>
        /// Initiates the soft shutdown of the target core communications drivers.
        /// </summary>
        public void Shutdown()
        {
            shutdownRequested = true;
            // The flag is set before the token is cancelled. Loops that are already running see
            // the flag and exit at their next check.
            shutdownCancellationSource.Cancel();
            // Setting the event releases the protocol handler thread from its wait, so it can see
            // the shutdown flag.
            processDataSemaphore.Set();
            //Terminate the file transfer handler worker threads.
            FileTransfer.Shutdown();
            SystemProgramming.Shutdown();
            xapiServer.Shutdown();
            usbCore.Shutdown();
            networkClient.Shutdown();
            CANMessaging.Shutdown();
            // Settings are written last, after every transport has stopped.
            systemSettingsManager.WriteSettings();
        }
        #endregion
        #region Private members.
        /// <summary>
        /// Core driver timestamping worker thread.
        /// </summary>
        private void Sweeper()
        {
            Task.Factory.StartNew(() =>
            {
                var id = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo
                {
                    ManagedThreadId = Thread.CurrentThread.ManagedThreadId,
                    HostingFunction = "CDS sweeper thread"
                });

                while (!shutdownRequested)
                {
                    //Check for configuration update timeout expiry.
                    if (targetConfigUpdateInProgress && globalTime.ElapsedMilliseconds >= targetConfigUpdateLastStatusTime + TARGET_CONFIG_UPDATE_TIMEOUT_ms)
                    {
                        NotifyConfigTransferState(ConfigurationTransferState.TimedOut, "Configuration update timed out", 100);
                        targetConfigUpdateInProgress = false;
                    }

                    Thread.Sleep(SWEEPER_PERIOD_ms);
                }
                ThreadTracker.MarkStopped(id);
                
            }, shutdownCancellationSource.Token);
        }
        /// <summary>
        /// Clients that are updating the target configuration communicate with us, we send the messages onto CGAS driver internal.
        /// Core drivers configure the device according to the XML layouts.
        /// </summary>
        /// <param name="state"></param>
        /// <param name="description"></param>
        /// <param name="percentageComplete"></param>
        private void NotifyConfigTransferState(ConfigurationTransferState state, string description, int percentageComplete)
        {
            //Notify the client.
            xapiServer.NotifyConfigTransferState(state, description, percentageComplete);
        }
        /// <summary>
        /// Performs a deferred 'wait' before initiating configuration upload to target USB.
        /// This allows the Cyclone ROM time to flush status transfers.
        /// </summary>
        private void DelayedTargetConfigUpdate(int delayMs, TargetConfiguration config, string username)
        {
            Thread.Sleep(delayMs);
            // The in-progress flag is checked and set on this worker without a lock. Two updates
            // started within the same window can both pass the check.
            if (!targetConfigUpdateInProgress)
            {
                if (IsHardwareConnected())
                {
                    //Begin the transfer process.
                    targetConfigUpdateInProgress = true;
                    targetConfigUpdateLastStatusTime = globalTime.ElapsedMilliseconds;
                    NotifyConfigTransferState(ConfigurationTransferState.FlatteningConfiguration, "Flattening configuration", 10);
                    // targetConfigStream must be generated before the update request. The target's
                    // ApprovedTransfer reply then streams it out from
                    // ConfigurationUpdateStatusListener.
                    config.GenerateTargetConfigurationFile(out targetConfigStream);
                    if(config.TemplateVersionCorrect)
                        SystemConfiguration.RequestConfigurationUpdate(username);
                    else
                    {
                        NotifyConfigTransferState(ConfigurationTransferState.InvalidTemplateVersion, "Invalid template version. " + config.TemplateVersionDetail, 100);
                        targetConfigUpdateInProgress = false;
                    }
                }
                else
                {
                    NotifyConfigTransferState(ConfigurationTransferState.HardwareNotConnected, "Hardware not connected", 100);
                }
            }
            else
            {
                NotifyConfigTransferState(ConfigurationTransferState.UpdateAlreadyInProgress, "Update already in progress", 100);
            }
        }
        /// <summary>
        /// Initiates the 'write-flash' style target configuration update.
        /// </summary>
        public void UpdateTargetConfiguration(TargetConfiguration config, string username)
        {
            //To allow the target to empty any pending requests before sending, we deffer the transfer by 500ms
            //We must do this to guarantee our file transfer arrives in the same collation as any rogue data from a client or BM.
            Task.Factory.StartNew(() =>
            {
                var id = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo
                {
                    ManagedThreadId = Thread.CurrentThread.ManagedThreadId,
                    HostingFunction = "CDS delayed target config update thread"
                });
                // A 500 ms delay runs before the in-progress check and the transfer.
                DelayedTargetConfigUpdate(500, config, username);
                ThreadTracker.MarkStopped(id);

            }, shutdownCancellationSource.Token);
        }
        /// <summary>
        /// Core file transfer completion / state update event.
        /// Here we can continue the staged configuration transfer process.
        /// </summary>
        private void FileTransferStateChangedListener(Guid id, bool success, FileTransferStates state)
        {
            //Invoke the configuration update state machine when the core-file transfer completes.
            if (id == configFileTransferId)
            {
                if (success)
                {
                    NotifyConfigTransferState(ConfigurationTransferState.FileTransferred, "File transferred to target", 40);
                    SystemConfiguration.SignalFileTransferCompleted();
                }
                else
                {
                    NotifyConfigTransferState(ConfigurationTransferState.Failed, "File transfer to target failed", 100);
                    targetConfigUpdateInProgress = false;
                }
            }
            //Invoke the external listener(s).
            else
            {
                if(FileTransferStateChanged != null)
                {
                    FileTransferStateChanged(id, success, state);
                }
                lock(fileTransferCompletionWatchers)
                {
                    if(fileTransferCompletionWatchers.ContainsKey(id))
                    {
                        xapiServer.NotifyFileTransferComplete(fileTransferCompletionWatchers[id], id, success);
                    }
                }
            }

        }

        /// <summary>
        /// CDS configuration update state machine - governs driver behaviour according to core signals.
        /// </summary>
        private void ConfigurationUpdateStatusListener(ConfigurationUpdateState state, string remotePath, int phaseData)
        {
            //Setup default locals.
            string stateDescr = "Unknown state";
            // A state with no case keeps Failed, "Unknown state" and 0 progress. It is
            // still forwarded to clients.
            ConfigurationTransferState transferState = ConfigurationTransferState.Failed;
            int progress = 0;

            //Move through state machine and notify accordingly.
            switch (state)
            {
                #region Host configuration update request (starts the actual postprocessor and device-side-sync state).
                case ConfigurationUpdateState.ApprovedTransfer:
                    NotifyConfigTransferState(ConfigurationTransferState.ConfigurationPath, remotePath, 20);
                    stateDescr = SystemProgramming.ConfigTransferStateLookup[state];
                    transferState = ConfigurationTransferState.StartingFileTransfer;
                    progress = 20;
                    // The flattened stream produced in DelayedTargetConfigUpdate is sent here. The
                    // UID is stored in configFileTransferId so the completion event can be routed
                    // back to this state machine.
                    FileTransfer.StartTransferFromStream(targetConfigStream, true, Linux.GetFileName(remotePath), Linux.GetDirectoryName(remotePath), out configFileTransferId, (int)SystemProgramming.FLASH_MOD_PAYLOAD_SIZE_BYTES);
                    break;
                #endregion
                #region Target postprocessing status update (2).
                case ConfigurationUpdateState.Processing:
                    //phaseData will be the postprocessor (PHP) return value, if non-zero this indicates it failed.

                    stateDescr = SystemProgramming.ConfigTransferStateLookup[state];
                    transferState = ConfigurationTransferState.ProcessingOnTarget;
                    progress = 60;
                    break;
                case ConfigurationUpdateState.GeneratingRoutingConfig:
                    stateDescr = SystemProgramming.ConfigTransferStateLookup[state];
                    transferState = ConfigurationTransferState.TransferringToRouter;
                    progress = 70;
                    break;
                case ConfigurationUpdateState.GeneratingRoutingConfigAct:
                    stateDescr = SystemProgramming.ConfigTransferStateLookup[state];
                    transferState = ConfigurationTransferState.TransferringToRouter;
                    // GeneratingRoutingConfigAct maps the target's 0..100 phase into the 70..100 band. For
                    // example, a phaseData of 50 gives 70 + 15 = 85.
                    progress = 70 + (int)((Convert.ToDouble(phaseData) / 100.0) * 30.0);
                    break;
                case ConfigurationUpdateState.UpdatedNoBuild:
                case ConfigurationUpdateState.UpdatedWithBuild:
                case ConfigurationUpdateState.UpdatedWithBuildRequest:
                case ConfigurationUpdateState.RebootPendingUpdated:
                    stateDescr = SystemProgramming.ConfigTransferStateLookup[state];
                    transferState = ConfigurationTransferState.Complete;
                    progress = 100;
                    targetConfigUpdateInProgress = false;
                    break;
                #endregion
                #region Update Failures.
                case ConfigurationUpdateState.UpdateInProgress:
                    stateDescr = SystemProgramming.ConfigTransferStateLookup[state];
                    transferState = ConfigurationTransferState.UpdateAlreadyInProgress;
                    progress = 100;
                    targetConfigUpdateInProgress = false;
                    break;
                case ConfigurationUpdateState.Rejected:
                    stateDescr = SystemProgramming.ConfigTransferStateLookup[state];
                    transferState = ConfigurationTransferState.Failed;
                    progress = 100;
                    targetConfigUpdateInProgress = false;
                    break;
                case ConfigurationUpdateState.UpdateFailed:
                    stateDescr = SystemProgramming.ConfigTransferStateLookup[state];
                    transferState = ConfigurationTransferState.Failed;
                    progress = 100;
                    targetConfigUpdateInProgress = false;
                    break;
                #endregion
                #region Informational.
                case ConfigurationUpdateState.Negotiating:
                    stateDescr = SystemProgramming.ConfigTransferStateLookup[state];
                    break;
                #endregion
                case ConfigurationUpdateState.InvalidTemplate:
                    stateDescr = SystemProgramming.ConfigTransferStateLookup[state];
                    transferState = ConfigurationTransferState.Failed;
                    progress = 100;
                    targetConfigUpdateInProgress = false;
                    break;
            }

            //Update the timestamp for the sweeper abort logic.
            targetConfigUpdateLastStatusTime = globalTime.ElapsedMilliseconds;
            
            //Notify of config state.
            NotifyConfigTransferState(transferState, stateDescr, progress);

            //Invoke external listeners.
            if(ConfigurationUpdateStateChanged != null)
            {
                ConfigurationUpdateStateChanged(state, stateDescr);
            }
        }
        /// <summary>
        /// Returns the external connection mode.
        /// </summary>
        public TargetConnectionMode GetExternalConnectionMode()
        {
            // Clients see NoInterface while disconnected, whatever mode was last selected.
            if (!targetConnected)
            {
                return TargetConnectionMode.NoInterface;
            }
            else
            {
                return externalConnectionMode;
            }
        }
        /// <summary>
        /// Gets or sets the current user mode for the connection.
        /// </summary>
        /// <value>
        /// The Raw based user mode for connections.
        /// </value>
        public TargetUserConnectionMode ActiveUserConnectionMode
        {
            get
            {
                return userConnectionMode;
            }

            set
            {
                userConnectionMode = value;
            }
        }

        /// <summary>
        /// Function called by XAPI when the connection profile has changed.
        /// </summary>
        private void UpdateXAPIConnections(List<XAPIConnectionInfo> connections)
        {
            //Re-sync the currently selected bus of any client that has restarted their UI with fresh data.
            SelectedCANBusChanged(null);
            xapiServer.NotifyXAPIConnectionsChanged(connections);
            if(XAPIConnectionsChanged != null)
            {
                XAPIConnectionsChanged(connections);
            }
        }

        public int WriteProductData(byte id, string secret, string data)
        {
            return SystemInteraction.WriteProductData(id, secret, data);
        }
        public int WriteProductDataBinary(byte id, string secret, byte[] data)
        {
            return SystemInteraction.WriteProductData(id, secret, data);
        }


        /// <summary>
        /// Instructs the XAPIServer on which XAPI clients to terminate (if any)
        /// </summary>
        /// <param name="ci"></param>
        public void TerminateXapiClient(List<XAPIConnectionInfo> ci)
        {
            xapiServer.TerminateClients(ci);
        }

        /// <summary>
        /// Subscribes a data consumer to the USB/Network stack.
        /// </summary>
        /// <param name="type">The type of data to subscribe to.</param>
        /// <param name="id">The unique subsription ID.</param>
        private void SubscribeData(DataSubscriptionTypes type, DataSubscriberIdentifier id)
        {
            switch (type)
            {
                case DataSubscriptionTypes.Heartbeat:
                    break;
                case DataSubscriptionTypes.RawCAN:
                    // The Start command goes out only when a new id is added. A repeat subscribe
                    // by the same id sends nothing. This list has no lock.
                    if (!dataSubscribersCAN.Contains(id))
                    {
                        dataSubscribersCAN.Add(id);

                        //Now that this is the first subscriber, we can ask the core for data to flow into the driver.
                        //This is needed to handle CAN data that the core might have buffered whilst the agent was unconnected.
                        SendMessageToDevice(new CLDMessage()
                        {
                            Command = (byte)CLDRootCommands.Commands.CANMessaging,
                            Data = new List<byte>(),
                            ChildMessages = new List<CLDMessage>()
                            {
                                new CLDMessage()
                                {
                                    Command = (byte)UGASCommon.SubCommands.Start,
                                    Data = new List<byte>()
                                }
                            }
                        });
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Removes a subscription.
        /// </summary>
        private void UnsubscribeData(DataSubscriptionTypes type, DataSubscriberIdentifier id)
        {
            switch (type)
            {
                case DataSubscriptionTypes.Heartbeat:
                    break;
                case DataSubscriptionTypes.RawCAN:
                    if (dataSubscribersCAN.Contains(id))
                    {
                        dataSubscribersCAN.Remove(id);
                    }
                    break;
                default:
                    break;
            }
        }

        private void HandleSystemInfoUpdate(Dictionary<SystemInfoType, string>data)
        {
            foreach(var item in data)
            {
                switch (item.Key)
                {
                    case SystemInfoType.SerialNumber:
                        targetInfo.SerialNumber = item.Value;
                        coreInfoTracker.State[CoreSystemInfoType.SerialNumber] = true;
                        break;
                    case SystemInfoType.SystemVersion:
                        //Break into parts.
                        var verParts = item.Value.Split(',');
                        // Version info is used only when it has exactly two comma-separated parts:
                        // part number then version. Otherwise the fields keep their old values,
                        // but the flag is still set.
                        if(verParts.Count() == 2)
                        {
                            targetInfo.SystemPartNumber = verParts[0];
                            targetInfo.SystemVersion = verParts[1];                            
                        }
                        coreInfoTracker.State[CoreSystemInfoType.SystemVersion] = true;
                        break;
                    case SystemInfoType.ConfigurationFileName:
                        targetInfo.ConfigurationFileName = item.Value;
                        coreInfoTracker.State[CoreSystemInfoType.ConfigurationFile] = true;
                        break;
                    case SystemInfoType.ConfigurationFileLabel:
                        targetInfo.ConfigurationLabel = item.Value;
                        coreInfoTracker.State[CoreSystemInfoType.ConfigurationLabel] = true;
                        break;
                    case SystemInfoType.ConfigurationFileTimestamp:
                        targetInfo.ConfigurationTimestamp = item.Value;
                        coreInfoTracker.State[CoreSystemInfoType.ConfigurationTimestamp] = true;
                        break;
                    case SystemInfoType.ConfigurationFileVersion:
                        targetInfo.ConfigurationVersion = item.Value;
                        coreInfoTracker.State[CoreSystemInfoType.ConfigurationVersion] = true;
                        //Work out whether the revision has been touched.
                        try
                        {
                            var parts = item.Value.Split('.');
                            // The runtime revision is the last dot-separated part. For example,
                            // "1.2.3" gives 3, which marks the configuration as modified. Any
                            // parse failure gives 0, meaning not modified.
                            targetInfo.ConfigurationRuntimeVersion = Convert.ToInt32(parts[parts.Count() - 1]);
                            targetInfo.IsConfigurationRuntimeModified = targetInfo.ConfigurationRuntimeVersion > 0;
                        }
                        catch
                        {
                            targetInfo.ConfigurationRuntimeVersion = 0;
                            targetInfo.IsConfigurationRuntimeModified = false;
                        }                        
                        break;
                    case SystemInfoType.ConfigurationFinalVariant:
                        targetInfo.Variant = item.Value;
                        coreInfoTracker.State[CoreSystemInfoType.ProductIdData] = true;
                        break;
                    case SystemInfoType.ElapsedTargetOperatingTime:
                        // Elapsed seconds must parse as an unsigned integer. A bad value throws
                        // out of this handler and drops the rest of the batch.
                        var secs = Convert.ToUInt64(item.Value);
                        targetInfo.ElapsedOperatingTime = new TimeSpan().Add(TimeSpan.FromSeconds(secs));
                        break;
                    default:
                        break;
                }
            }
            // A copy marked IsSoftUpdate is sent, so clients can tell a detail refresh from a real
            // connect or disconnect.
            var soft = new TargetInfo(targetInfo)
            {
                IsSoftUpdate = true                
            };
            //Notify XAPI connections that the targetInfo has been updated.
            xapiServer.NotifyTargetConnectionStateChanged(targetConnected, soft);
            if(HardwareConnectionStateChanged != null)
            {
                HardwareConnectionStateChanged(targetConnected, soft);
            }
        }

        /// <summary>
        /// Callback triggered by core indali when client subscribes to data.
        /// </summary>
        /// <param name="c"></param>
        private void SelectedCANBusChanged(XAPIConnectionInfo c)
        {
            // The CAN decode path is blocked, the filter is rebuilt from the XAPI server's
            // selected-bus list, and then the path is released. The lock is taken on the old set,
            // which is then replaced, so later lockers use a different object.
            processCANDataSemaphore.Reset();
            lock (topLevelCANBusFilter)
            {
                // A new HashSet is assigned rather than the old one being mutated. A reader that
                // already holds the old reference keeps a stable snapshot.
                topLevelCANBusFilter = new HashSet<TargetCANBus>(xapiServer.GetSelectedCANBusList());
            }
            xapiServer.ClientSelectedCANBusChanged(c);
            processCANDataSemaphore.Set();
        }
        #endregion

        #region XAPI proxy functions.
        /// <summary>
        /// Core driver connection status checker.
        /// </summary>
        public bool IsHardwareConnected()
        {
            bool result = false;

            switch (externalConnectionMode)
            {
                case TargetConnectionMode.Usb:
                    result = targetConnected;
                    break;
                case TargetConnectionMode.Network:
                    // Both transports report the same flag. Any other mode reports disconnected.
                    result = targetConnected;
                    break;
            }

            return result;
        }

        public void SubscribeToCANMessages()
        {
            //Now that this is the first subscriber, we can ask the core for data to flow into the driver.
            //This is needed to handle CAN data that the core might have buffered whilst the agent was unconnected.
            SendMessageToDevice(new CLDMessage()
            {
                Command = (byte)CLDRootCommands.Commands.CANMessaging,
                Data = new List<byte>(),
                ChildMessages = new List<CLDMessage>()
                            {
                                new CLDMessage()
                                {
                                    Command = (byte)UGASCommon.SubCommands.Start,
                                    Data = new List<byte>()
                                }
                            }
            });
        }

        /// <summary>
        /// CLD message handler dispatcher function.
        /// </summary>
        /// <param name="message"></param>
        private void HandleCLDMessage(CLDMessage message)
        {
            switch ((CLDRootCommands.Commands)message.Command)
            {
                case CLDRootCommands.Commands.CANMessaging:
                    // CAN decoding blocks here while SelectedCANBusChanged is swapping the bus
                    // filter. This stops the handler reading a half-built filter set. Because the
                    // event stays unset until Init sets it, CAN frames that arrive earlier would
                    // stall this whole decode thread.
                    processCANDataSemaphore.WaitOne();
                    // The filter is passed by ref, so the handler always sees the current field,
                    // including a set replaced by SelectedCANBusChanged.
                    CANMessaging.Handler(message.Data, ref topLevelCANBusFilter);
                    break;
                case CLDRootCommands.Commands.FileTransfer:
                    FileTransfer.Handler(message.Data);
                    break;
                case CLDRootCommands.Commands.SystemProgramming:
                    SystemProgramming.Handler(message.Data);
                    break;
                case CLDRootCommands.Commands.SystemInteraction:
                    SystemInteraction.Handler(message.Data);
                    break;
                case CLDRootCommands.Commands.SystemConfiguration:
                    SystemConfiguration.Handler(message.Data);
                    break;               
                case CLDRootCommands.Commands.Logging:
                    Logging.Handler(message.Data);
                    break;
                case CLDRootCommands.Commands.J1708Messaging:
                    J1708Messaging.Handler(message.Data);
                    break;
                case CLDRootCommands.Commands.SecureMessaging:
                    try
                    {
                        secureMessageHandler.HandleIncoming(message.Data);
                    }
                    catch { }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// USB packet queue handler task (device->host).
        /// </summary>
        private void DeviceSendManager()
        {
            Task.Factory.StartNew(() =>
            {
                var id = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo
                {
                    ManagedThreadId = Thread.CurrentThread.ManagedThreadId,
                    HostingFunction = "CDS request target config thread"
                });

                while (!shutdownRequested)
                {

                }
                ThreadTracker.MarkStopped(id);

            }, shutdownCancellationSource.Token);
        }

        /// <summary>
        /// Sends message(s) to the core device.
        /// </summary>
        /// <param name="m"></param>
        /// <param name="secure"></param>
        /// <remarks>
        /// This function will send a message made up of a lead overhead, then every child message in the m.ChildMessages collection will go into the core message as a payload entity.
        /// </remarks>
        private int SendMessageToDevice(CLDMessage m, bool secure = false)
        {
            int r = -1;
            switch (externalConnectionMode)
            {
                case TargetConnectionMode.Usb:
                    // With no transport connected, -1 is returned and nothing is sent.
                    if (usbCore != null && targetConnected)
                    {
                        if (secure)
                        {
                            r = secureMessageHandler.SendSecureMessage(m);
                        }
                        else
                        {
                            lock (usbWriteLock)
                            {
                                var bytes = m.Serialise(true).ToArray();
                                var result = usbCore.WriteData(bytes);

                                // A complete write maps to 0. A short write returns the byte count
                                // written, and a failure returns whatever the core reported.
                                r = (result == bytes.Length ? 0 : result);
                            }
                        }
                    }
                    break;
                case TargetConnectionMode.Network:
                    if (networkClient != null && targetConnected)
                    {
                        if (secure)
                        {
                            r = secureMessageHandler.SendSecureMessage(m);
                        }
                        else
                        {
                            lock (networkClientWriteLock)
                            {
                                var bytes = m.Serialise(true).ToArray();
                                // Network sends return only 0 or -1, unlike USB.
                                r = networkClient.SendMessage(bytes.ToList()) ? 0 : -1;
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
            return r;
        }

        public void Bombard()
        {
        }

        #region USB reprog handling
        private void HandleReprogrammingUpdate(SystemProgramming.ReprogrammingState state, int percentageComplete, uint phaseData, bool timedOut)
        {
            var remainSeconds = 0.0;
            var errorCode = 0;
            ReprogrammingOperationState operationState = ReprogrammingOperationState.InProgress;
            string changeMessage = "Unknown operation";
            // A timeout overrides the state and always reports Failed, with no error code and no
            // remaining time.
            if (timedOut)
            {
                changeMessage = "Operation timed out.";
                operationState = ReprogrammingOperationState.Failed;
            }
            else
            {
                switch (state)
                {
                    case SystemProgramming.ReprogrammingState.Starting:
                        changeMessage = "Starting...";
                        break;
                    case SystemProgramming.ReprogrammingState.TransferPreloader:
                        changeMessage = "Transferring pre-loader";
                        break;
                    case SystemProgramming.ReprogrammingState.EraseFlash:
                        changeMessage = "Erasing flash";
                        break;
                    case SystemProgramming.ReprogrammingState.TransferApp:
                        changeMessage = "Transferring application";
                        break;
                    case SystemProgramming.ReprogrammingState.Complete:
                        changeMessage = "Complete!";
                        operationState = ReprogrammingOperationState.Successful;
                        // On completion, phaseData is read as milliseconds and reported as
                        // seconds. For example, 2500 becomes 2.5.
                        remainSeconds = ((Convert.ToDouble(phaseData)) / 1000);
                        break;
                    case SystemProgramming.ReprogrammingState.Failed:
                        changeMessage = "Failed!";
                        operationState = ReprogrammingOperationState.Failed;
                        errorCode = (int)phaseData;
                        break;
                    case SystemProgramming.ReprogrammingState.FailedBadAuth:
                        changeMessage = "Failed - Bad Authentication";
                        operationState = ReprogrammingOperationState.Failed;
                        break;
                }
            }

            //Notify clients.
            if (targetConfigUpdateInProgress)
            {
                ConfigurationUpdateStatusListener(ConfigurationUpdateState.GeneratingRoutingConfigAct, string.Empty, percentageComplete);
            }
            if (ReprogrammingStateChanged != null)
            {
                ReprogrammingStateChanged(operationState, changeMessage, percentageComplete, remainSeconds, errorCode);
            }
            xapiServer.NotifyReprogrammingOperationStateChanged(operationState, changeMessage, percentageComplete, remainSeconds, errorCode);
        }
        /// <summary>
        /// Used for testing the router reprog flow (legacy path before CAN becomes available).
        /// </summary>
        /// <param name="fileSize"></param>
        public void TestRouterReprog(long fileSize)
        {
            SystemProgramming.StartReprogramming(SystemProgramming.ReprogrammingTarget.Router, fileSize);
        }

        /// <summary>
        /// Used for testing the coprocessor reprog flow (legacy coproc firmware updates for older systems).
        /// </summary>
        /// <param name="fileSize"></param>
        public void TestCoproReprog(long fileSize)
        {
            SystemProgramming.StartReprogramming(SystemProgramming.ReprogrammingTarget.Copro, fileSize);
        }
        #endregion
        #endregion
        #region Time sync
        /// <summary>
        /// Temporary function to sync target clock with driver host time.
        /// </summary>
        public void SyncTargetClock()
        {
            SystemInteraction.SetTargetRealTimeClock(DateTime.Now);
        }
        #endregion
        #region Data processor decode methods
        /// <summary>
        /// Event handler for a single can message.
        /// </summary>
        /// <param name="cf"></param>
        private void ProcessCANMessage(CANFrame cf)
        {
            isDLAEnabled = CANMessaging.IsDLAEnabled();
            xapiServer.ProcessCANMessage(cf, isDLAEnabled);
        }
        /// <summary>
        /// Passes this bundle of CAN frames to XAPI server
        /// </summary>
        /// <param name="frames">List of CAN frames to be passed to the XAPI server</param>
        private void ProcessCANMessages(List<CANFrame> frames)
        {
            isDLAEnabled = CANMessaging.IsDLAEnabled();
            xapiServer.ProcessCANMessages(frames, isDLAEnabled);
        }

        private void ProcessJ1708Message(J1708Types.J1708Message msg, bool isDLAEnabled)
        {
            this.isDLAEnabled = isDLAEnabled;
            xapiServer.ProcessJ1708Message(msg, this.isDLAEnabled);
        }
        #endregion
        #region CLD protocol handlers
        /// <summary>
        /// Core driver data processing method, this handler's main job is to convert
        /// raw target data into something meaningful for the CGAS core to work with.
        /// </summary>
        private void ProtocolHandler()
        {
            CANMessaging.CANMessageReceived += ProcessCANMessage;
            CANMessaging.CANMessagesReceived += ProcessCANMessages;

            J1708Messaging.J1708MessageReceived += ProcessJ1708Message;

            Task.Factory.StartNew(() =>
            {
                var id = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo
                {
                    ManagedThreadId = Thread.CurrentThread.ManagedThreadId,
                    HostingFunction = "CDS protocol handler thread"
                });

                while (!shutdownRequested)
                {

                    bool bufferEmpty = false;
                    int maxIterations = 0;

                    // Each pass decodes at most 50 queued packets before going back to the wait.
                    // The loop also ends on the first null or zero-length dequeue.
                    do
                    {
                        //Pull raw data structure frames out of the queue, if we got valid raw data, process it.
                        RawDataPacket packet = null;
                        lock (rawPacketBuffer)
                        {
                            packet = rawPacketBuffer.Dequeue();
                        }
                        if (packet != null && packet.RawDataLen > 0)
                        {
                            // One raw packet can hold several CLD messages, or none. Each message
                            // is dispatched in order on this thread, so every protocol handler
                            // runs on a single consumer thread.
                            var messages = cldProcessor.CLDGetComponents(packet.RawData, packet.RawDataLen, true, false, true);
                            //Only if we find something new do we execute the packet decoder.
                            foreach (var msg in messages)
                            {
                                HandleCLDMessage(msg);
                            }

                            //Check to see if we need to loop back round or just wait on the next packet of data:
                            lock (rawPacketBuffer)
                            {
                                bufferEmpty = rawPacketBuffer.Count == 0;
                            }
                            maxIterations++;
                        }
                        else
                        {
                            bufferEmpty = true;
                        }

                    } while (!bufferEmpty && maxIterations < 50 && !shutdownRequested);



                    // After at most 50 packets the loop falls through to here. While data remains
                    // the wait is skipped, because the event was reset before this pass. A Set
                    // that this Reset clears still has its packet drained on the next pass.
                    if (bufferEmpty)
                    {
                        processDataSemaphore.WaitOne();
                    }
                    processDataSemaphore.Reset();
                }
                ThreadTracker.MarkStopped(id);

            }, shutdownCancellationSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        #endregion
    }
}
