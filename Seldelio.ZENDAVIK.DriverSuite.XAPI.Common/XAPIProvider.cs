/*
 * Acts as a switchboard between the XAPI service and the code that implements its operations. Each
 * outbound operation is a public delegate field that the owning code assigns and callers invoke
 * directly; these cover sending CAN, J1708 or device messages, module reprogramming, user login,
 * licensing and log retrieval, among others. Inbound notifications go the other way: each is a C#
 * event, and because an event can only be raised from inside its class, a matching public Invoke
 * method lets outside code raise it. Subscribers run synchronously on the thread that calls
 * Invoke.
 */
using System.Collections.Generic;
using Seldelio.ZENDAVIK.CAN.Types;
using Seldelio.ZENDAVIK.FeatureLicensing.Common;
using Seldelio.ZENDAVIK.DriverSuite.RP1210.Shared;
using Seldelio.ZENDAVIK.J1939.Types;
using Seldelio.ZENDAVIK.J1708.Types;
using static Seldelio.ZENDAVIK.Logging.LogTypes;
using Seldelio.ZENDAVIK.ModuleIdentification;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.Support.Types;



namespace Seldelio.ZENDAVIK.DriverSuite.XAPI.Common
{
    public class XAPIProvider
    {
        /// <summary>
        /// These are plain fields, not events, so any code holding the provider can replace or
        /// clear one; an unassigned field is null, and invoking it throws NullReferenceException.
        /// </summary>
        public XAPIDelegates.SendCLDMessageDelegate SendMessageToDevice;
        public IsHardwareConnectedDelegate IsHardwareConnected;
        public SubscribeDataDelegate SubscribeData;
        public UnsubscribeDataDelegate UnsubscribeData;
        public XAPIDelegates.SelectedCANBusChangedDelegate SelectedCANBusChanged;
        public XAPIDelegates.TransferConfigurationFileDelegate TransferConfigurationFile;
        public GenericProxyFunctionDelegate EnterBootModeProvider;
        public GenericProxyFunctionDelegate EnterRunModeProvider;
        public GenericProxyFunctionDelegate SystemRebootProvider;
        public GetProductIdDataDelegate GetProductIdDataProvider;
        public WriteProductIdDataDelegate WriteProductIdDataProvider;
        public WriteProductIdDataBinaryDelegate WriteProductIdDataBinaryProvider;
        public GenericProxyFunctionDelegate ForceProductIdDataReadProvider;
        public GenericProxyFunctionDelegate RequestTargetConfiguration;
        public StringProxyFunctionDelegate GetTargetConfigFormat;
        public GetActiveTargetErrorsDelegate GetActiveTargetErrors;
        public GetExternalConnectionModeDelegate GetExternalConnectionMode;
        public TerminateXAPIClientDelegate TerminateXAPIClients;
        public GetConnectedTargetInfoDelegate GetConnectedTargetInfo;
        public GetUSBConnectionInfoDelegate GetUSBConnectionInfo;
        public GetXAPIConnectionsDelegate GetXAPIConnections;
        public XAPIDelegates.ChangeConnectionModeDelegate ChangeConnectionMode;
        public XAPIDelegates.GetTcpIpConfigDelegate GetTcpIpConfig;
        public GetOperatingModeDelegate GetOperatingMode;
        public XAPIDelegates.RequestEventLogDelegate RequestEventLog;
        /// <summary>
        /// Shares its delegate type with RequestEventLog, so the same method can be assigned to
        /// either field.
        /// </summary>
        public XAPIDelegates.RequestEventLogDelegate RequestEventLogV2;
        public XAPIDelegates.RequestLogInfoDelegate RequestLogInfo;
        public XAPIDelegates.RequestCANLogSummaryDelegate RequestCANLogSummary;
        public XAPIDelegates.RequestCANLogFileDelegate RequestCANLogFile;
        public XAPIDelegates.RequestCanLogFlashHealthDelegate RequestCanLogFlashHealth;
        public XAPIDelegates.GetCANBusMetricsDelegate GetCANBusMetrics;
        public XAPIDelegates.GetSystemSettingsDelegate GetSystemSettings;
        public XAPIDelegates.SetSystemSettingsDelegate SetSystemSettings;
        public XAPIDelegates.GetModuleIdentificationDataBeginDelegate GetModuleIdentificationDataBegin;
        public XAPIDelegates.ProbeModuleIdentificationDataDelegate ProbeModuleIdentificationData;
        public J1708Types.J1708MessageXferDelegate SendJ1708Message;
        public XAPIDelegates.RequestRemoteFileDelegate RequestRemoteFile;
        public XAPIDelegates.TransferFileToTargetFromRemoteDelegate TransferFileToTargetFromRemote;
        public XAPIDelegates.RequestModuleReprogramDelegate RequestModuleReprogram;
        public XAPIDelegates.CancelModuleReprogramDelegate CancelModuleReprogram;
        /// <summary>
        /// SendCANFrame and SendCANFrames are separate fields, so assigning one leaves the other
        /// null until it is set too.
        /// </summary>
        public CANFrameFunctions.SendCANFrameDelegate SendCANFrame;
        public CANFrameFunctions.SendCANFramesDelegate SendCANFrames;
        public XAPIDelegates.IsSecureSessionEstablishedDelegate IsSecureSessionEstablished;
        public XAPIDelegates.UserLoginDelegate UserLogin;
        public XAPIDelegates.UserLoginSpecialDelegate UserLoginSpecial;
        public XAPIDelegates.UserLogoutDelegate UserLogout;
        public XAPIDelegates.UserQueryPermissionDelegate UserQueryPermission;
        public XAPIDelegates.UserIsLoggedInDelegate UserIsLoggedIn;
        public XAPIDelegates.UserGetCurrentInfoDelegate UserGetCurrentInfo;

        public XAPIDelegates.EraseFaultLogDelegate EraseFaultLog;
        public XAPIDelegates.EraseCANLogDelegate EraseCANLog;              
        public XAPIDelegates.GetMissingModuleSummaryDelegate GetMissingModuleSummary;
        public GetElapsedTimeDelegate GetConnectionTime;
        public InstallProductLicenceDelegate InstallProductLicence;
        public XAPIDelegates.ForceSecureSessionStartDelegate ForceSecureSessionStart;
        public XAPIDelegates.RequestFeatureStateSummaryDelegate RequestFeatureStateSummary;
        public XAPIDelegates.GetCachedFeatureStateSummaryDelegate GetCachedFeatureStateSummary;                
                
        /// <summary>
        /// Outside code can only attach and detach handlers with += and -=; only this class can
        /// raise these events, which is why each has an Invoke wrapper below.
        /// </summary>
        public event XAPIDelegates.EventLogReceivedDelegate EventLogReceived;
        public event XAPIDelegates.LogInfoReceivedDelegate LogInfoReceived;
        public event XAPIDelegates.ModuleIdentificationDataReceivedDelegate ModuleIdentificationDataReceived;
        public event XAPIDelegates.ModuleOperationStateChangedDelegate ModuleOperationStateChanged;
        public event PendingModuleProgrammingOperationsReceivedDelegate PendingModuleProgrammingOperationsReceived;
        public event MissingSystemModuleDataReceivedDelegate MissingSystemModuleDataReceived;
        public event SecureSessionStateChangedDelegate SecureSessionStateChanged;        
        public event XAPIDelegates.UserLoginStateChangedDelegate UserLoginStateChanged;
        public event ProductLicenceStateReceivedDelegate ProductLicenceSummaryReceived;
        public event ProductLicenceInstallationResultDelegate ProductLicenceInstallationResultReceived;
        public event XAPIDelegates.FeatureStateSummaryChangedDelegate FeatureStateSummaryChanged;



        /// <summary>
        /// Each Invoke method checks for subscribers first, so raising an event nobody listens to
        /// does nothing; an exception thrown by a handler propagates to the caller of Invoke and
        /// stops any later handlers.
        /// </summary>
        public void InvokeEventLogReceived(CoreLogType type, EventLog ev)
        {
            if (EventLogReceived != null)
            {
                EventLogReceived(type, ev);
            }
        }
        
        /// <summary>
        /// Passes the log type, info kind and payload through unchanged to every subscriber.
        /// </summary>
        public void InvokeLogInfoReceived(CoreLogType type, LogInfoType info, LogInfoData data)
        {
            if (LogInfoReceived != null)
            {
                LogInfoReceived(type, info, data);
            }
        }

        /// <summary>
        /// The list is handed to subscribers by reference, so a handler that changes it changes the
        /// caller's list.
        /// </summary>
        public void InvokeModuleIdentificationDataReceived(List<ModuleIdentificationData> data)
        {
            if (ModuleIdentificationDataReceived != null)
            {
                ModuleIdentificationDataReceived(data);
            }
        }

        /// <summary>
        /// Reports progress of one module operation, identified by its address and bus;
        /// percentageComplete is forwarded with no range check.
        /// </summary>
        public void InvokeModuleOperationStateChanged(int address, TargetCANBus busId, ModuleOperationState state, int percentageComplete)
        {
            if (ModuleOperationStateChanged != null)
            {
                ModuleOperationStateChanged(address, busId, state, percentageComplete);
            }
        }

        /// <summary>
        /// Forwards the pending-programming list by reference, like the other Invoke methods that
        /// carry a list.
        /// </summary>
        public void InvokePendingModuleProgrammingOperationsReceived(List<PendingModuleProgrammingOperation> pending)
        {
            if (PendingModuleProgrammingOperationsReceived != null)
            {
                PendingModuleProgrammingOperationsReceived(pending);
            }
        }

        /// <summary>
        /// Forwards the missing-module list to subscribers unchanged.
        /// </summary>
        public void InvokeMissingSystemModuleDataReceived(List<MissingSystemModule> missing)
        {
            if (MissingSystemModuleDataReceived != null)
            {
                MissingSystemModuleDataReceived(missing);
            }
        }

        /// <summary>
        /// Carries only whether a secure session is now established; no other session detail
        /// reaches subscribers.
        /// </summary>
        public void InvokeSecureSessionStateChanged(bool sessionEstablished)
        {
            if (SecureSessionStateChanged != null)
            {
                SecureSessionStateChanged(sessionEstablished);
            }
        }


        

        /// <summary>
        /// Hands subscribers the XAPIUserLoginInfo object itself, so any handler can change its
        /// public fields.
        /// </summary>
        public void InvokeUserLoginStateChanged(XAPIUserLoginInfo userInfo)
        {
            if (UserLoginStateChanged != null)
            {
                UserLoginStateChanged(userInfo);
            }
        }
        

        /// <summary>
        /// Forwards the licence state together with the uid string it was reported with.
        /// </summary>
        public void InvokeProductLicenceSummaryReceived(ProductLicenceState state, string uid)
        {
            if (ProductLicenceSummaryReceived != null)
            {
                ProductLicenceSummaryReceived(state, uid);
            }
        }
        

        /// <summary>
        /// Reports only the success or failure of a licence installation, with no reason attached.
        /// </summary>
        public void InvokeProductLicenceInstallationResultReceived(bool success)
        {
            if (ProductLicenceInstallationResultReceived != null)
            {
                ProductLicenceInstallationResultReceived(success);
            }
        }
        

        /// <summary>
        /// Forwards the feature summary object to subscribers as received.
        /// </summary>
        public void InvokeFeatureStateSummaryChanged(VariantFeature.SummaryData summary)
        {
            if (FeatureStateSummaryChanged != null)
            {
                FeatureStateSummaryChanged(summary);
            }
        }

    }
}
