namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// Traffic figures of one CAN bus over the last metrics period.
    /// </summary>
    public class CANBusMetric
    {
        public TargetCANBus Bus { get; set; }
        public int MessagesPerSecond { get; set; }

        /// <summary>
        /// Bus load in percent.
        /// </summary>
        public double BusLoad { get; set; }
    }
}
