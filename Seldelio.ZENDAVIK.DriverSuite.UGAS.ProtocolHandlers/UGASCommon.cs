namespace Seldelio.ZENDAVIK.DriverSuite.UGAS.ProtocolHandlers {
    public static class UGASCommon {
        public delegate int SendMessageToDeviceDelegate(CLDProtocol.CLDMessage m, bool secure = false);

        /// <summary>
        /// Sub-commands common to the root categories: Start asks the target to let the
        /// category's data (e.g. CAN traffic it buffered) flow to the host.
        /// </summary>
        public enum SubCommands {
            Start = 0x02,
        }
    }
}
