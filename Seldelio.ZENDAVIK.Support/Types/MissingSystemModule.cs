namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// A module the system configuration expects but the target cannot find: its address on its
    /// CAN bus.
    /// </summary>
    public class MissingSystemModule
    {
        public int Address { get; set; }
        public TargetCANBus Bus { get; set; }
    }
}
