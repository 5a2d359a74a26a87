using System.Collections.Generic;
using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// The target reported the bit rate of each CAN bus.
    /// </summary>
    public delegate void CANBitRatesReceivedDelegate(Dictionary<TargetCANBus, int> bitRates);
}
