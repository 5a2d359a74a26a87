using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// Returns the target's operating mode.
    /// </summary>
    public delegate TargetOperatingMode GetOperatingModeDelegate();
}
