/*
 * Holds one CAN frame in a settable property, with no other state or behavior.
 */
using Seldelio.ZENDAVIK.CAN.Types;
using Seldelio.ZENDAVIK.DriverSuite.RP1210.Shared;
using Seldelio.ZENDAVIK.J1939.Types;
using Seldelio.ZENDAVIK.J1708.Types;


namespace Seldelio.ZENDAVIK.DriverSuite.XAPI.Common
{
    public class XAPITransportObject
    {
        public CANFrame canFrame { get; set; }

    }
}
