using System;

namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// The CAN buses of the target, one bit each, as in the bus mask of a CAN frame on the wire:
    /// bit n is bus n + 1.
    /// </summary>
    [Flags]
    public enum TargetCANBus : int
    {
        Unknown = 0x00,
        BusA = 0x01,
        BusB = 0x02,
        BusC = 0x04,
        BusD = 0x08,
        Aux = 0x10,
        Primary = 0x20,
        SAE = 0x40
    }
}
