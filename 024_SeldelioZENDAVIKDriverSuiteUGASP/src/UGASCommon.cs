using Seldelio.ZENDAVIK.DriverSuite.ProtocolTypes;

namespace Seldelio.ZENDAVIK.DriverSuite.UGAS.ProtocolHandlers {
    public static class UGASCommon {
        public delegate int SendMessageToDeviceDelegate(CLDProtocol.CLDMessage m, bool secure = false);
    }
}
