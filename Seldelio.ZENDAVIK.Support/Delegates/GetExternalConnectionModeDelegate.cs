using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// Returns how the driver reaches the target.
    /// </summary>
    public delegate TargetConnectionMode GetExternalConnectionModeDelegate();
}
