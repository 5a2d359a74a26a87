using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// Target connection state changed, with what is known of the target (may be null when disconnected).
    /// </summary>
    public delegate void HardwareConnectedStateDelegate(bool connected, TargetInfo targetInfo);
}
