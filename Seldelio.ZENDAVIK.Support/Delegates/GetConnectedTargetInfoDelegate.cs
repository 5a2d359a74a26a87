using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// Returns what is known of the connected target.
    /// </summary>
    public delegate TargetInfo GetConnectedTargetInfoDelegate();
}
