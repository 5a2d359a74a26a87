using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// A keep-alive arrived from the target, giving its operating mode.
    /// </summary>
    public delegate void KeepAliveReceivedDelegate(TargetOperatingMode opMode);
}
