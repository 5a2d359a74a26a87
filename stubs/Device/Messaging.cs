// Stand-in for the ZENDAVIK adapter device: CAN (CLD category 10) and J1708 (category 20) traffic.
// Frames written to the device come back as received traffic, with the Data Link Adapter bit set
// as the device is told (--dla, settings, or "dla on|off" on standard input).
using System;
using System.Collections.Generic;
using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;

namespace Seldelio.ZENDAVIK.Stubs.Device
{
    public partial class Device
    {
        private const ushort ReceiveCANMessage = 0x01;
        private const ushort SendCANMessage = 0x04;

        /// <summary>
        /// A sent frame (16 bytes: identifier LE, extended flag, bus mask, unused, DLC, data) is
        /// returned as a received one on the same buses; byte 6 bit 0 is the Data Link Adapter bit.
        /// </summary>
        private void HandleCAN(Connection c, CLDMessage m)
        {
            if (m.Command == SendCANMessage && m.Data.Count == 16)
            {
                // A node on a real bus does not receive its own frames. An echoed J1939 address
                // claim (extended frame, PGN 0xEE00) would reach the claiming node as a contending
                // claim with its own NAME, so claims are not returned.
                if (m.Data[4] == 0x01 && m.Data[2] == 0xEE)
                {
                    return;
                }
                var frame = new List<byte>(m.Data);
                frame[6] = (byte)(dataLinkAdapter ? 0x01 : 0x00);
                c.Send(CANMessagingCategory, ReceiveCANMessage, frame);
            }
            else
            {
                Console.WriteLine("device: CAN command 0x" + m.Command.ToString("X2") + " (" + m.Data.Count + " bytes)");
            }
        }

        private const ushort ReceiveJ1708Message = 0x01;
        private const ushort SendJ1708Message = 0x04;

        /// <summary>
        /// A sent message (priority, then the J1708 bytes with their checksum) is returned as a
        /// received one: a flags byte (bit 0 the Data Link Adapter bit), then the same bytes.
        /// </summary>
        private void HandleJ1708(Connection c, CLDMessage m)
        {
            if (m.Command == SendJ1708Message && m.Data.Count >= 3)
            {
                var message = new List<byte> { (byte)(dataLinkAdapter ? 0x01 : 0x00) };
                message.AddRange(m.Data.GetRange(1, m.Data.Count - 1));
                c.Send(J1708MessagingCategory, ReceiveJ1708Message, message);
            }
            else
            {
                Console.WriteLine("device: J1708 command 0x" + m.Command.ToString("X2") + " (" + m.Data.Count + " bytes)");
            }
        }
    }
}
