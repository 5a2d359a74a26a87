/*
 * Groups the protocol's constant words: HID report IDs for each direction, the acknowledgements
 * the device returns after status and write commands, and the two HAB state values.
 */
namespace Seldelio.ZENDAVIK.GUS.Backend
{
    class SDPConstants
    {
        public enum ReportIdentifiers : byte
        {
            HostToDeviceCommand = 0x01,
            HostToDeviceData = 0x02,
            HABSecurityConfig = 0x03,
            DeviceToHostData = 0x04
        }

        public enum CommandAcknowledgements : uint
        {
            ROMStatus = 0x88888888u,
            ROMWrite = 0x128A8A12u
        }

        public enum HABValues : uint
        {
            HighAssuranceBootEnabled = 0x12343412u,
            HighAssuranceBootDisabled = 0x56787856u
        }
    }
}
