/*
 * Numeric codes for the root message categories and target addresses used on the CLD wire.
 */
namespace Seldelio.ZENDAVIK.DriverSuite.UGAS.ProtocolHandlers {
    public static class CLDRootCommands {
        public enum Commands {
            SystemInteraction = 0,
            CANMessaging = 10,
            FileTransfer = 14,
            /// <summary>
            /// Values continue implicitly from 14, so SystemProgramming is 15 and SecureMessaging
            /// is 21.
            /// </summary>
            SystemProgramming,
            SystemConfiguration,
            SystemCommand,
            Discovery,
            Logging,
            J1708Messaging,
            SecureMessaging,
        };

        public enum Addresses {
            GenericTarget = 10,
            ExternalDevice = 15,
            LoggingEngine = 20,
        }
    }
}
