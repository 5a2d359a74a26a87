/*
 * Declares the calls the XAPI server makes back into each native client over the session opened
 * through IXAPIServiceContractNative. No operation sets IsOneWay, so the server waits for the
 * client's handler to return on every notification, and a handler that blocks holds up that server
 * call. Bulk data arrives in sequences: event logs as a begin call, one EventLog per chunk call,
 * then a complete call, keyed by CoreLogType, and incoming files as begin, byte chunks, then
 * complete, keyed by a Guid.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Seldelio.ZENDAVIK.Config;
using static Seldelio.ZENDAVIK.Logging.LogTypes;
using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.DriverSuite.XAPI.Common
{
    /// <summary>
    /// This is the callback service interface that is present on the native XAPI client. It enables a XAPI server
    /// implementation to broadcast events to connected clients.
    /// </summary>
    [ServiceContract(Namespace = "Seldelio.ZENDAVIK.DriverSuite.XAPI.Server.Native.Server")]
    public interface IXAPIServiceContractNativeCallback
    {
        [OperationContract]
        void NotifyHardwareState(bool connected);

        /// <summary>
        /// The percentage travels with each state update, so a client can show progress without
        /// tracking the transfer itself.
        /// </summary>
        [OperationContract]
        void NotifyConfigTransferState(XAPICommon.ConfigurationTransferState state, string description,
            int percentageComplete);

        [OperationContract]
        void NotifyActiveConfigurationReceived(TargetConfiguration config);

        [OperationContract]
        void NotifyXAPIConnectionsChanged(List<XAPIConnectionInfo> connections);

        [OperationContract]
        void NotifyTargetConnectionStateChanged(bool connected, TargetInfo targetInfo);

        /// <summary>
        /// One call carries the state, a status string, progress, a completion time and a failure
        /// code together.
        /// </summary>
        [OperationContract]
        void NotifyReprogrammingOperationStateChanged(ReprogrammingOperationState state, string status,
            int percentageComplete, double completionTime, int failureCode);

        [OperationContract]
        void NotifyUSBConnectionInfoChanged(USBConnectionInfo usb);

        [OperationContract]
        void NotifyProductIdDataChanged(ProductIdData pid);

        //From the LogController interface

        [OperationContract]
        void EventLogsReceivedBeginProvider(CoreLogType type);

        [OperationContract]
        void EventLogsReceivedChunkProvider(CoreLogType type, EventLog ev);

        [OperationContract]
        void EventLogsReceivedCompleteProvider(CoreLogType type);

        [OperationContract]
        void LogInfoReceivedProvider(CoreLogType type, LogInfoType info, LogInfoData data);

        //From the ModuleIdentificationController interface

        [OperationContract]
        void ModuleIdentificationReceivedProvider(List<Seldelio.ZENDAVIK.ModuleIdentification.ModuleIdentificationData> data);

        //From FileTransferController

        [OperationContract]
        void IncomingFileReceivedProvider(Guid uid, FileTransferData data);

        [OperationContract]
        void FileTransferCompleteProvider(Guid transferId, bool success);

        [OperationContract]
        void IncomingFileReceivedBeginProvider(Guid uid, FileTransferData.FileTransferAttributes attr);

        [OperationContract]
        void IncomingFileReceivedCompleteProvider(Guid uid, FileTransferData.FileTransferAttributes attr);

        /// <summary>
        /// The chunk carries only the uid and bytes, with no offset or length, so a receiver must
        /// append chunks in the order the calls arrive.
        /// </summary>
        [OperationContract]
        void IncomingFileReceivedDataChunkProvider(Guid uid, byte[] data);

        //From the ModuleProgrammingController interface.

        [OperationContract]
        void ModuleOperationStateChangedProvider(int address, TargetCANBus busId, ModuleOperationState state,
            int percentageComplete);

        /// <summary>
        /// This is the only callback that returns a value: the server gets the client's answer as a
        /// bool and blocks until the client replies.
        /// </summary>
        [OperationContract]
        bool IsInterestedIn(XAPIInterestedIn interest);

        [OperationContract]
        void PendingModuleProgrammingOperationsReceivedProvider(List<PendingModuleProgrammingOperation> pending);

        [OperationContract]
        void SecureSessionStateChangedProvider(bool sessionEstablished);

        [OperationContract]
        void UserLoginStateChangedProvider(XAPIUserLoginInfo userInfo);

        [OperationContract]
        void MissingModuleSummaryDataReceivedProvider(List<MissingSystemModule> missing);

        /// <summary>
        /// Reports the licence state and uid, while the outcome of an InstallProductLicence call
        /// comes separately through ProductLicenceInstallationResultReceivedProvider.
        /// </summary>
        [OperationContract]
        void ProductLicenceSummaryReceivedProvider(ProductLicenceState state, string uid);

        [OperationContract]
        void ProductLicenceInstallationResultReceivedProvider(bool success);

        /// <summary>
        /// Uses the same SummaryData type that GetCachedFeatureStateSummary returns, so pushed and
        /// pulled summaries can share one handler.
        /// </summary>
        [OperationContract]
        void FeatureStateSummaryChangedProvider(Seldelio.ZENDAVIK.FeatureLicensing.Common.VariantFeature.SummaryData summary);
    }
}
