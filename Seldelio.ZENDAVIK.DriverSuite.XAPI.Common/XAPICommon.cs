/*
 * Declares two enums shared by XAPI code: the stages and outcomes of a configuration transfer, and
 * the results of a connection-mode change.
 */
namespace Seldelio.ZENDAVIK.DriverSuite.XAPI.Common
{
    public class XAPICommon
    {
        /// <summary>
        /// Members take implicit values from 0 in declaration order, so inserting or reordering
        /// entries changes the number that any stored or transmitted value maps to.
        /// </summary>
        public enum ConfigurationTransferState
        {
            NotStarted,
            FlatteningConfiguration,
            StartingFileTransfer,
            FileTransferred,
            ProcessingOnTarget,
            Complete,
            Failed,
            Rejected,
            PopulatingConfiguration,
            BadConfigSource,
            UpdateAlreadyInProgress,
            TimedOut,
            HardwareNotConnected,
            TransferringToRouter,
            InvalidTemplateVersion,
            ConfigurationPath
        }


        public enum ConnectionModeChangeResult
        {
            Success,
            Failed,
            FailedUsbAlreadyConnected,
            FailedModeAlreadySelected,
            FailedInvalidMode,
            FailedConnectionAlreadyChanging
        }
    }
}
