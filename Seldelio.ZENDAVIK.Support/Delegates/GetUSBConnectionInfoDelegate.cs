using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// Returns the USB device and driver details.
    /// </summary>
    public delegate USBConnectionInfo GetUSBConnectionInfoDelegate();
}
