/*
 * Defines the duplex WCF contract that native .NET clients call on the XAPI server, covering
 * target connection and mode, configuration, product ID data, logs, CAN bus metrics, settings,
 * module identification, file transfer, module reprogramming, user sessions and licensing. No
 * operation sets IsOneWay, so each one is request/reply and even a void call blocks until the
 * server returns or faults. Void requests such as RequestEventLogs or RequestRemoteFile return
 * nothing to the caller, so any data they produce can only come back through
 * IXAPIServiceContractNativeCallback. A client takes the Guid from Connect and later hands that
 * same value to Disconnect.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Seldelio.ZENDAVIK.Config;
using static Seldelio.ZENDAVIK.Logging.LogTypes;
using Seldelio.ZENDAVIK.Support.Types;
using Seldelio.ZENDAVIK.TCPIP.Discovery;

namespace Seldelio.ZENDAVIK.DriverSuite.XAPI.Common
{
    /// <summary>
    /// SessionMode.Required makes WCF refuse any binding that cannot carry a session, and naming a
    /// CallbackContract means the binding must also be duplex so the server can call back on the
    /// same channel.
    /// </summary>
    [ServiceContract(Namespace = "Seldelio.ZENDAVIK.DriverSuite.XAPI.Server.Native.Server", CallbackContract = typeof(IXAPIServiceContractNativeCallback), SessionMode = SessionMode.Required)]
    public interface IXAPIServiceContractNative
    {
        [OperationContract]
        void KeepAlive();

        [OperationContract]
        void TransferConfiguration(TargetConfiguration config, string username);

        /// <summary>
        /// The returned Guid identifies this client's connection and is the value Disconnect
        /// expects.
        /// </summary>
        [OperationContract]
        Guid Connect();

        [OperationContract]
        void Disconnect(Guid id);

        [OperationContract]
        bool IsHardwareConnected();

        /// <summary>
        /// Boot mode, run mode and reboot each take a uint magic number and report the outcome only
        /// as a bool, so a refused request shows up as false rather than as an exception.
        /// </summary>
        [OperationContract]
        bool EnterBootMode(uint magicNumber);

        [OperationContract]
        bool EnterRunMode(uint magicNumber);

        [OperationContract]
        bool RebootSystem(uint magicNumber);

        [OperationContract]
        ProductIdData GetProductIdData();

        [OperationContract]
        void WriteProductIdData(byte id, string secret, string data);

        /// <summary>
        /// Takes the same id and secret as WriteProductIdData, but sends the payload as raw bytes
        /// instead of a string.
        /// </summary>
        [OperationContract]
        void WriteProductIdDataBinary(byte id, string secret, byte[] data);

        [OperationContract]
        void ForceProductIdDataRead();

        [OperationContract]
        void RequestTargetConfiguration();

        [OperationContract]
        string GetTargetConfigFormat();

        [OperationContract]
        List<TargetErrorCode> GetActiveTargetErrors();

        [OperationContract]
        void TerminateXapiClients(List<XAPIConnectionInfo> ci);

        [OperationContract]
        TargetConnectionMode GetExternalConnectionMode();

        [OperationContract]
        bool IsTargetConnected();

        [OperationContract]
        TargetInfo GetConnectedTargetInfo();

        [OperationContract]
        USBConnectionInfo GetUSBConnectionInfo();

        [OperationContract]
        List<XAPIConnectionInfo> GetXAPIConnections();

        [OperationContract]
        XAPICommon.ConnectionModeChangeResult ChangeConnectionMode(TargetConnectionMode mode, NetworkClientProfile tcpipSettings);

        /// <summary>
        /// Unlike ChangeConnectionMode, this variant returns void, so its caller gets no
        /// ConnectionModeChangeResult and must learn the outcome some other way, such as a later
        /// GetExternalConnectionMode call.
        /// </summary>
        [OperationContract]
        void ChangeConnectionModeBegin(TargetConnectionMode mode, NetworkClientProfile tcpipSettings);

        [OperationContract]
        NetworkClientProfile GetTcpIpConfig();

        [OperationContract]
        TargetOperatingMode GetTargetOperatingMode();


        //For Logging support

        [OperationContract]
        void RequestEventLogs(CoreLogType type, CANLogRequestData CANLogReqData);

        /// <summary>
        /// Has the same parameters as RequestEventLogs; WCF tells the two apart by operation name,
        /// so both stay callable side by side.
        /// </summary>
        [OperationContract]
        void RequestEventLogsV2(CoreLogType type, CANLogRequestData CANLogReqData);

        [OperationContract]
        void RequestLogInfo(CoreLogType type, LogInfoType info);

        [OperationContract]
        byte[] RequestCANLogSummary();

        [OperationContract]
        void RequestCANLogFile(string CANLogFileName, string toPath);

        [OperationContract]
        int RequestCanLogFlashHealth();

        //For Metrics support

        [OperationContract]
        void ClientSelectedCANBusChanged(XAPIConnectionInfo c);

        [OperationContract]
        List<CANBusMetric> GetCANBusMetrics();

        //Handle System Settings

        [OperationContract]
        SystemSettings GetSystemSettings();

        [OperationContract]
        bool SetSystemSettings(SystemSettings s);

        //For Module Identification

        [OperationContract]
        void RequestCachedModuleIdentificationData();

        [OperationContract]
        void ProbeModuleIdentificationData();

        //For File Transfer

        [OperationContract]
        Guid TransferRemoteFileBegin(Guid clientUid, FileTransferData.FileTransferAttributes attr);

        /// <summary>
        /// TransferRemoteFileBegin returns a Guid, and this call and TransferRemoteFileDataChunk
        /// both take a queuedTransferId Guid next to the clientUid, so a transfer runs as begin,
        /// chunks, then complete.
        /// </summary>
        [OperationContract]
        Guid TransferRemoteFileComplete(Guid clientUid, Guid queuedTransferId);

        /// <summary>
        /// Each chunk is its own request/reply call, so a file costs one round trip per chunk, and
        /// no offset is passed, leaving call order to define byte order.
        /// </summary>
        [OperationContract]
        void TransferRemoteFileDataChunk(Guid clientUid, Guid queuedTransferId, byte[] chunk);

        [OperationContract]
        void RequestRemoteFile(Guid clientUid, string remotePath);

        //For Module Programming

        [OperationContract]
        void RequestModuleReprogram(int address, TargetCANBus busId);

        /// <summary>
        /// Takes the same address and bus pair as RequestModuleReprogram, so a module is named by
        /// both values together.
        /// </summary>
        [OperationContract]
        void CancelModuleReprogram(int address, TargetCANBus busId);

        //Users
        
        [OperationContract]
        bool IsSecureSessionEstablished();

        [OperationContract]
        void UserLogin(string username, string password);

        /// <summary>
        /// Differs from UserLogin only in taking the password as a List&lt;byte&gt; rather than a
        /// string.
        /// </summary>
        [OperationContract]
        void UserLoginSpecial(string username, List<byte> password);

        [OperationContract]
        void UserLogout();

        [OperationContract]
        bool UserQueryPermission(Support.SystemSecurity.Permission perm);

        [OperationContract]
        bool UserIsLoggedIn();

        [OperationContract]
        XAPIUserLoginInfo UserGetCurrentInfo();

        [OperationContract]
        void EraseFaultLog();

        [OperationContract]
        void EraseCANLog();

        [OperationContract]
        void GetMissingSystemModuleSummary();

        [OperationContract]
        void InstallProductLicence(string licence);

        [OperationContract]
        void ForceSecureSessionStart();

        [OperationContract]
        void RequestFeatureStateSummary();

        /// <summary>
        /// Returns the summary as a value, whereas RequestFeatureStateSummary just above returns
        /// void.
        /// </summary>
        [OperationContract]
        Seldelio.ZENDAVIK.FeatureLicensing.Common.VariantFeature.SummaryData GetCachedFeatureStateSummary();
    }
}
