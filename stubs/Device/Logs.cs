// Stand-in for the ZENDAVIK adapter device: the logging engine (CLD category 19), with the event,
// fault and CAN log records the settings give, answered in the layouts 024's Logging parses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;
using Seldelio.ZENDAVIK.Support;

namespace Seldelio.ZENDAVIK.Stubs.Device
{
    public partial class Device
    {
        /// <summary>Logging.ProtocolCommands.</summary>
        private const ushort RetrieveLogsRequest = 0x01;
        private const ushort LogRetrieveStart = 0x02;
        private const ushort LogFrameXfer = 0x03;
        private const ushort ClearLog = 0x05;
        private const ushort RetrieveLogsRequestV2 = 0x06;
        private const ushort LogRetrieveStartV2 = 0x07;
        private const ushort LogFrameXferV2 = 0x08;
        private const ushort LogInfoRequest = 0x09;
        private const ushort LogInfo = 0x0A;
        private const ushort LogFilePathRequest = 0x0B;
        private const ushort LogFilePath = 0x0C;
        private const ushort GenerateCanLogSummaryFile = 0x0D;
        private const ushort GenerateCanLogSummaryResponse = 0x0E;
        private const ushort RequestCanLogFlashHealth = 0x13;
        private const ushort CanLogFlashHealthResponse = 0x14;

        /// <summary>Log types on the wire (019 CoreLogType: System = events, Fault = faults).</summary>
        private const byte LogTypeSystem = 0;
        private const byte LogTypeFault = 1;

        /// <summary>Records per log frame, so that each frame stays well inside one message.</summary>
        private const int MaxLogFrameBytes = 12000;

        private const string CANLogSummaryName = "CAN_log_summary.xml";

        private void HandleLogging(Connection c, CLDMessage m)
        {
            switch (m.Command)
            {
                case RetrieveLogsRequest:
                case RetrieveLogsRequestV2:
                    if (m.Data.Count >= 1)
                    {
                        SendLogs(c, m.Data[0], m.Command == RetrieveLogsRequestV2);
                    }
                    break;
                case LogInfoRequest:
                    if (m.Data.Count == 2)
                    {
                        // Log type, info type, then the count and the first record number (uint32 each).
                        List<XElement> records = Records(m.Data[0]);
                        var data = new List<byte> { m.Data[0], m.Data[1] };
                        data.AddRange(ByteStuffing.PrimitiveToLittleArray((uint)records.Count));
                        data.AddRange(ByteStuffing.PrimitiveToLittleArray(records.Count == 0 ? 0u : (uint)DeviceSettings.Long(records[0], "uid", 0)));
                        c.Send(LoggingCategory, LogInfo, data, 20, 15);
                    }
                    break;
                case LogFilePathRequest:
                    c.Send(LoggingCategory, LogFilePath, Encoding.ASCII.GetBytes(settings.CANLogPath).Concat(new byte[] { 0 }), 20, 15);
                    break;
                case GenerateCanLogSummaryFile:
                    c.Send(LoggingCategory, GenerateCanLogSummaryResponse, new[] { WriteCANLogSummary() ? (byte)1 : (byte)0 }, 20, 15);
                    break;
                case RequestCanLogFlashHealth:
                    c.Send(LoggingCategory, CanLogFlashHealthResponse, new[] { settings.CANLogFlashHealth }, 20, 15);
                    break;
                case ClearLog:
                    // Erasing a log is accepted only inside a secure session.
                    Console.WriteLine("device: log erase outside a secure session refused");
                    break;
                default:
                    Console.WriteLine("device: logging command " + m.Command + " not handled");
                    break;
            }
        }

        private List<XElement> Records(byte type)
        {
            return type == LogTypeSystem ? settings.Events : type == LogTypeFault ? settings.Faults : new List<XElement>();
        }

        /// <summary>
        /// The start message (type, count), then frames of records: start position, count, records
        /// in this frame, records. With no records one empty frame says so.
        /// </summary>
        private void SendLogs(Connection c, byte type, bool v2)
        {
            List<XElement> records = Records(type);
            var start = new List<byte> { type };
            start.AddRange(ByteStuffing.PrimitiveToLittleArray(records.Count));
            c.Send(LoggingCategory, v2 ? LogRetrieveStartV2 : LogRetrieveStart, start, 20, 15);

            int pos = 0;
            do
            {
                var body = new List<byte>();
                int n = 0;
                while (pos + n < records.Count && body.Count < MaxLogFrameBytes)
                {
                    body.AddRange(LogRecord(records[pos + n], type, v2));
                    n++;
                }
                var frame = new List<byte>();
                frame.AddRange(ByteStuffing.PrimitiveToLittleArray(pos));
                frame.AddRange(ByteStuffing.PrimitiveToLittleArray(records.Count));
                frame.AddRange(ByteStuffing.PrimitiveToLittleArray(n));
                frame.AddRange(body);
                c.Send(LoggingCategory, v2 ? LogFrameXferV2 : LogFrameXfer, frame, 20, 15);
                pos += n;
            } while (pos < records.Count);
        }

        /// <summary>
        /// One record: uid, type, then for an event severity, category, system and relative
        /// timestamps (and elapsed in V2), user name (40), content length and content; for a fault
        /// SPN, FMI, code (10), occurrence count, the timestamps, zero-based bus, address and
        /// engine hours.
        /// </summary>
        private static List<byte> LogRecord(XElement e, byte type, bool v2)
        {
            var r = new List<byte>();
            r.AddRange(ByteStuffing.PrimitiveToLittleArray(DeviceSettings.Int(e, "uid", 0)));
            r.Add(type);
            if (type == LogTypeSystem)
            {
                r.Add((byte)DeviceSettings.Int(e, "severity", 0));
                r.Add((byte)DeviceSettings.Int(e, "category", 0));
                AddTimestamps(r, e, v2);
                r.AddRange(Fixed(DeviceSettings.Str(e, "username", ""), 40));
                byte[] content = Encoding.ASCII.GetBytes(DeviceSettings.Str(e, "content", ""));
                r.AddRange(ByteStuffing.PrimitiveToLittleArray(content.Length));
                r.AddRange(content);
            }
            else
            {
                r.AddRange(ByteStuffing.PrimitiveToLittleArray((uint)DeviceSettings.Long(e, "spn", 0)));
                r.Add((byte)DeviceSettings.Int(e, "fmi", 0));
                r.AddRange(Fixed(DeviceSettings.Str(e, "code", ""), 10));
                r.AddRange(ByteStuffing.PrimitiveToLittleArray((ushort)DeviceSettings.Int(e, "count", 0)));
                AddTimestamps(r, e, v2);
                r.Add((byte)(DeviceSettings.Int(e, "bus", 1) - 1));
                r.Add((byte)DeviceSettings.Int(e, "address", 0));
                r.AddRange(ByteStuffing.PrimitiveToLittleArray((uint)DeviceSettings.Long(e, "engineHours", 0)));
            }
            return r;
        }

        private static void AddTimestamps(List<byte> r, XElement e, bool v2)
        {
            r.AddRange(ByteStuffing.PrimitiveToLittleArray(DeviceSettings.Long(e, "timestamp", 0)));
            r.AddRange(ByteStuffing.PrimitiveToLittleArray(DeviceSettings.Long(e, "relative", 0)));
            if (v2)
            {
                r.AddRange(ByteStuffing.PrimitiveToLittleArray(DeviceSettings.Long(e, "elapsed", 0)));
            }
        }

        /// <summary>
        /// Writes the CAN log summary (each .log file in the CAN log folder with its size) into the
        /// CAN log folder, where the host fetches it. False when there is no CAN log folder.
        /// </summary>
        private bool WriteCANLogSummary()
        {
            if (settings.CANLogPath == "")
            {
                return false;
            }
            string dir = LocalPath(settings.CANLogPath);
            Directory.CreateDirectory(dir);
            var summary = new XElement("CANLogSummary",
                Directory.GetFiles(dir, "*.log").OrderBy(f => f).Select(f => new XElement("Log", new XAttribute("name", Path.GetFileName(f)), new XAttribute("size", new FileInfo(f).Length))));
            summary.Save(Path.Combine(dir, CANLogSummaryName));
            return true;
        }
    }
}
