namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// A module the target still has to program: its address on its CAN bus.
    /// </summary>
    public class PendingModuleProgrammingOperation
    {
        public int Address { get; set; }
        public TargetCANBus Bus { get; set; }
    }
}
