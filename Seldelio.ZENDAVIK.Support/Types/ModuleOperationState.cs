namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// State of an operation on a system module, as the target reports it in its module operation
    /// event (state byte). Unknown means no state has been reported yet; STATE_INVALID_STATE
    /// stands for a state byte the driver does not know.
    /// </summary>
    public enum ModuleOperationState
    {
        None = 0,
        ReadingInformation = 1,
        Programming = 2,
        ProgrammingCompleted = 3,
        ProgrammingError = 4,
        Unknown = 0xFE,
        STATE_INVALID_STATE = 0xFF
    }
}
