/*
 * Declares two empty classes with no fields or members.
 */
namespace Seldelio.ZENDAVIK.GUS.Backend
{
    class USBDeviceClass
    {
    }

    class USBDevice
    {
    }
}
