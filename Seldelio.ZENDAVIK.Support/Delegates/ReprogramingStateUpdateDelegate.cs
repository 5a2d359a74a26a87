using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// Progress of a target reprogramming operation.
    /// </summary>
    public delegate void ReprogramingStateUpdateDelegate(ReprogrammingOperationState state, string status, int percentageComplete, double completionTime, int failureCode);
}
