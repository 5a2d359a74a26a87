/*
 * Collects the delegate types that XAPI components use to hand calls and events to one another,
 * and most of them mirror an operation of IXAPIServiceContractNative or its callback. A delegate
 * instance binds only to a method with a matching signature, so each type here fixes the
 * parameters and return value a handler must have. Several differ from their WCF counterparts:
 * SetSystemSettingsDelegate adds writeImmediately, GetMissingModuleSummaryDelegate returns int
 * where GetMissingSystemModuleSummary is void, and TransferFileToTargetFromRemoteDelegate takes a
 * whole FileTransferData instead of chunks.
 */
using System;
using System.Collections.Generic;
using Seldelio.ZENDAVIK.Config;
using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;
using Seldelio.ZENDAVIK.FeatureLicensing.Common;
using static Seldelio.ZENDAVIK.FeatureLicensing.Common.VariantFeature;
using static Seldelio.ZENDAVIK.Logging.LogTypes;
using Seldelio.ZENDAVIK.ModuleIdentification;
using Seldelio.ZENDAVIK.Support.SystemSecurity;
using Seldelio.ZENDAVIK.Support.Types;
using Seldelio.ZENDAVIK.TCPIP.Discovery;

namespace Seldelio.ZENDAVIK.DriverSuite.XAPI.Common
{
    /// <summary>
    /// All members are nested delegate types referred to as XAPIDelegates.Name, and the static
    /// class holds no fields or state.
    /// </summary>
    public static class XAPIDelegates
    {
        //From the XAPI Session

        public delegate void XAPIConnectionInfoChangedDelegate(List<XAPIConnectionInfo> xapiConnections);

        public delegate void NotifyConfigTransferStateDelegate(XAPICommon.ConfigurationTransferState state, string description,
            int percentageComplete);

        public delegate void TransferConfigurationFileDelegate(TargetConfiguration config, string username);

        public delegate void SelectedCANBusChangedDelegate(XAPIConnectionInfo c);

        public delegate List<CANBusMetric> GetCANBusMetricsDelegate();

        public delegate SystemSettings GetSystemSettingsDelegate();

        /// <summary>
        /// writeImmediately has no counterpart in the contract's SetSystemSettings, so whatever
        /// adapts that call to this delegate has to choose its value.
        /// </summary>
        public delegate bool SetSystemSettingsDelegate(SystemSettings s, bool writeImmediately);

        //For File Transfer

        public delegate Guid TransferFileToTargetFromRemoteDelegate(FileTransferData data, Guid uid);

        /// <summary>
        /// Has the same (Guid, string) shape as the contract's RequestRemoteFile, so a method
        /// implementing that operation can be bound to it directly.
        /// </summary>
        public delegate void RequestRemoteFileDelegate(Guid uid, string remotePath);

        public delegate void IncomingFileReceivedDelegate(Guid uid, FileTransferData data);

        public delegate void FileTransferCompleteDelegate(Guid transferId, bool success);

        /// <summary>
        /// One type serves both the begin and the complete notification of an incoming file, since
        /// the callback contract gives those two calls the same parameters.
        /// </summary>
        public delegate void IncomingFileReceivedOperationDelegate(Guid uid, FileTransferData.FileTransferAttributes attr);

        public delegate void IncomingFileReceivedChunkDelegate(Guid uid, byte[] data);

        //For module programming

        public delegate void RequestModuleReprogramDelegate(int address, TargetCANBus busId);

        /// <summary>
        /// Has the same signature as RequestModuleReprogramDelegate but is a distinct type: C# will
        /// not convert an instance of one to the other, though one method can be bound to both.
        /// </summary>
        public delegate void CancelModuleReprogramDelegate(int address, TargetCANBus busId);

        public delegate void ModuleOperationStateChangedDelegate(int address, TargetCANBus busId, ModuleOperationState state,
            int percentageComplete);

        //For XAPI Logging

        public delegate void RequestEventLogDelegate(CoreLogType type, CANLogRequestData CANLogReqData);

        public delegate void RequestLogInfoDelegate(CoreLogType type, LogInfoType info);

        /// <summary>
        /// Returns the summary as raw bytes, just as RequestCANLogSummary does, and leaves their
        /// meaning to the caller.
        /// </summary>
        public delegate byte[] RequestCANLogSummaryDelegate();

        public delegate void RequestCANLogFileDelegate(string CANLogFileName, string toPath);

        public delegate int RequestCanLogFlashHealthDelegate();

        /// <summary>
        /// Fits both the begin and the complete step of a log transfer, which carry only the log
        /// type.
        /// </summary>
        public delegate void EventLogReceivedOperationDelegate(CoreLogType type);

        public delegate void EventLogReceivedChunkDelegate(CoreLogType type, EventLog ev);

        /// <summary>
        /// Matches EventLogReceivedChunkDelegate exactly, yet as separate types the two cannot be
        /// swapped without wrapping one in the other.
        /// </summary>
        public delegate void EventLogReceivedDelegate(CoreLogType type, EventLog ev);

        public delegate void LogInfoReceivedDelegate(CoreLogType type, LogInfoType info, LogInfoData data);

        public delegate void EraseFaultLogDelegate();

        public delegate void EraseCANLogDelegate();

        //For Module Identification

        public delegate void ProbeModuleIdentificationDataDelegate();

        public delegate void GetModuleIdentificationDataBeginDelegate();

        public delegate void
            ModuleIdentificationDataReceivedDelegate(List<ModuleIdentificationData> data); //also used in XAPISession

        public delegate void TargetConfigurationReceivedDelegate(TargetConfiguration config);

        //For Connection Mode Change

        public delegate XAPICommon.ConnectionModeChangeResult ChangeConnectionModeDelegate(TargetConnectionMode mode,
            NetworkClientProfile tcpipSettings);

        public delegate NetworkClientProfile GetTcpIpConfigDelegate();

        //For XAPI interface

        public delegate bool IsInterestedInTypeDelegate(XAPIInterestedIn interest);
        /// <summary>
        /// Unlike the delegates around it, this one has no matching operation in either WCF
        /// contract, and it returns an int for each CLDMessage sent.
        /// </summary>
        public delegate int SendCLDMessageDelegate(CLDMessage m);

        //To get information about the missing modules and lock the X2-P40

        public delegate int GetMissingModuleSummaryDelegate();

        //Trigger for the X2-P40 modules locked warning
        public delegate
            void PendingModuleProgrammingOperationsReceivedDelegate(
            List<PendingModuleProgrammingOperation>
                pending);

        //Users

        public delegate void UserLoginDelegate(string username, string password);

        /// <summary>
        /// Takes the password as List&lt;byte&gt;, the same form that UserLoginSpecial uses on the
        /// contract.
        /// </summary>
        public delegate void UserLoginSpecialDelegate(string username, List<byte> password);

        public delegate void UserLogoutDelegate();

        /// <summary>
        /// Permission resolves through the Support.SystemSecurity using, which is the same type the
        /// contract writes as Support.SystemSecurity.Permission.
        /// </summary>
        public delegate bool UserQueryPermissionDelegate(Permission perm);

        public delegate bool UserIsLoggedInDelegate();

        public delegate XAPIUserLoginInfo UserGetCurrentInfoDelegate();

        public delegate void UserLoginStateChangedDelegate(XAPIUserLoginInfo userInfo);

        public delegate bool IsSecureSessionEstablishedDelegate();

        //For feature licensing

        public delegate void ForceSecureSessionStartDelegate();

        /// <summary>
        /// SummaryData resolves through the static using of VariantFeature, which is the type the
        /// contracts spell out in full.
        /// </summary>
        public delegate void FeatureStateSummaryChangedDelegate(SummaryData summary);

        public delegate SummaryData GetCachedFeatureStateSummaryDelegate();

        public delegate void RequestFeatureStateSummaryDelegate();
    }
}
