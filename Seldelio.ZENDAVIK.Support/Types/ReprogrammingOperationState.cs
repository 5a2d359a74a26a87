namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// Outcome of a target reprogramming operation as reported to clients.
    /// </summary>
    public enum ReprogrammingOperationState
    {
        Idle = 0,
        InProgress,
        Successful,
        Failed
    }
}
