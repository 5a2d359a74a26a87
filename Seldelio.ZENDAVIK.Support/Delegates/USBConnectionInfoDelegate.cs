using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// The USB device and driver details changed.
    /// </summary>
    public delegate void USBConnectionInfoDelegate(USBConnectionInfo usb);
}
