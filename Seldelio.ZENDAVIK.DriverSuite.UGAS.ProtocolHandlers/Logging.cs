/*
 * Exchanges log requests and replies with a target device over the CLD protocol. Each request
 * method builds a sub-command, wraps it in an outer message with command 0x0013 and fixed
 * addresses, and sends it through the delegate installed by SetSendMessageFunction. Handler splits
 * incoming raw bytes into sub-commands and does three things with them: it stores replies in
 * static fields, sets the ManualResetEvents that the blocking methods wait on, or raises
 * EventLogReceived and LogInfoReceived. Log retrieval runs in a fixed order: a retrieve-start
 * reply resets the counters and the buffer, frame transfers append parsed events, and the full log
 * is raised once the expected count is reached. All state is static, so every caller shares one
 * conversation with the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;
using System.Threading;
using static Seldelio.ZENDAVIK.Logging.LogTypes;
using Seldelio.ZENDAVIK.Support;


namespace Seldelio.ZENDAVIK.DriverSuite.UGAS.ProtocolHandlers
{
    public static class Logging
    {
        /// <summary>
        /// Used only by Handler, to split raw received bytes into component messages.
        /// </summary>
        static CLDProcessor cldProcessor = new CLDProcessor();

        /// <summary>
        /// Accumulates parsed events during a retrieval and is replaced by a new instance at each
        /// retrieve-start reply. Handler and RequestLogsChunk lock on it while reading or changing
        /// it.
        /// </summary>
        public static EventLog eventLog = new EventLog();

        /// <summary>
        /// Stays null until SetSendMessageFunction is called. Until then every send is skipped and
        /// SendMessage returns -1.
        /// </summary>
        private static UGASCommon.SendMessageToDeviceDelegate SendMessageFunction;
        
        /// <summary>
        /// SummaryResponse, receivedLogFilePath, receivedSummaryFile and LogFlashHealthResponse
        /// follow one pattern. A blocking requester resets the event before it sends. Handler, or
        /// SetCANSummaryBytes, sets the event when the matching reply arrives.
        /// </summary>
        private static ManualResetEvent SummaryResponse = new ManualResetEvent(false);
        private static ManualResetEvent receivedLogFilePath = new ManualResetEvent(false);
        private static ManualResetEvent receivedSummaryFile = new ManualResetEvent(false);
        private static ManualResetEvent receivedLogFile = new ManualResetEvent(false);
        private static ManualResetEvent LogFlashHealthResponse = new ManualResetEvent(false);

        /// <summary>
        /// Set from the retrieve-start reply and passed to EventLogReceived when the collected log
        /// is raised.
        /// </summary>
        private static CoreLogType expectedIncomingLogType = CoreLogType.Fault;
        /// <summary>
        /// Number of events the device announced in its retrieve-start reply. A retrieval counts as
        /// complete when eventLog holds exactly this many events.
        /// </summary>
        private static int expectedIncomingLogCount = 0;
        /// <summary>
        /// How many collected events RequestLogsChunk has already handed out. It is reset to zero
        /// at each retrieve-start reply.
        /// </summary>
        private static int numLogsSent = 0;

        private const int CAN_LOGS_PER_CHUNK = 250;

        /// <summary>
        /// Raised with a partial chunk, with a complete log whose Remaining is 0, or with an empty
        /// log as a completion or notification signal.
        /// </summary>
        public delegate void EventLogReceivedDelegate(CoreLogType type, EventLog ev);
        public static event EventLogReceivedDelegate EventLogReceived;
        public delegate void LogInfoReceivedDelegate(CoreLogType type, LogInfoType info, LogInfoData data);
        public static event LogInfoReceivedDelegate LogInfoReceived;

        //Each of the following values represent which protocol command received. The values are due to the use of the CLD protoocol 
        //delivery method. See the CLD Protocol documentation (Serial_Command_Line_Driver_Protocol) for more information about
        //each command. 
        public enum ProtocolCommands
        {
            /// <summary>
            /// These codes travel as sub-commands inside the outer 0x0013 message. Requests are
            /// sent from this class, and replies are matched by Handler's switch.
            /// </summary>
            RetrieveLogsRequest = 0x0001,
            LogRetrieveStart = 0x0002,
            LogFrameXfer = 0x0003,
            AddLogEntry = 0x0004,
            ClearLog = 0x0005,
            RetrieveLogsRequestV2 = 0x0006,
            LogRetrieveStartV2 = 0x0007,
            LogFrameXferV2 = 0x0008,
            LogInfoRequest = 0x0009,
            LogInfo = 0x000A,
            LogFilePathRequest = 0x000B,
            LogFilePath = 0x000C,
            GenerateCanLogSummaryFile = 0x000D,
            GenerateCanLogSummaryResponse = 0x000E,
            TriggerCanLogRequestForCustomApplication = 0x000F,
            TriggerCanLogResponseForCustomApplication = 0x0010,
            TriggerCanLogRequestForDin = 0x0011,
            TriggerCanLogResponseForDin = 0x0012,
            RequestCanLogFlashHealth = 0x0013,
            CanLogFlashHealthResponse = 0x0014
        };

        /// <summary>
        /// Must be called before any request, or requests are silently not sent.
        /// </summary>
        public static void SetSendMessageFunction(UGASCommon.SendMessageToDeviceDelegate s)
        {
            SendMessageFunction = s;
        }

        /// <summary>
        /// Returns the delegate's result, or -1 when no delegate is set. The secure flag is passed
        /// through unchanged.
        /// </summary>
        private static int SendMessage(CLDMessage m, bool secure = false)
        {
            int ret = -1;

            if(SendMessageFunction != null)
            {
                ret = SendMessageFunction(m, secure);
            }


            return ret;
        }

        /// <summary>
        /// Sends ClearLog with the single data byte 1 and the secure flag set. It does not wait for
        /// a reply and ignores the send result.
        /// </summary>
        public static void EraseFaultLog()
        {
            List<byte> listToSend = new List<byte>();

            listToSend.Add(1);

            CLDMessage subMessage = new CLDMessage() { Command = (ushort)ProtocolCommands.ClearLog, Data = listToSend, Length = 1 };

            CLDMessage fullMessage = new CLDMessage
            {
                Command = 0X0013
            };
            fullMessage.AddChild(subMessage);

            fullMessage.DestinationAddress = 20;
            fullMessage.SourceAddress = 15;

            SendMessage(fullMessage, true);
        }

        /// <summary>
        /// Identical to EraseFaultLog except that the ClearLog data byte is 2.
        /// </summary>
        public static void EraseCANLog()
        {
            List<byte> listToSend = new List<byte>();

            listToSend.Add(2);

            CLDMessage subMessage = new CLDMessage() { Command = (ushort)ProtocolCommands.ClearLog, Data = listToSend, Length = 1 };

            CLDMessage fullMessage = new CLDMessage
            {
                Command = 0X0013
            };
            fullMessage.AddChild(subMessage);

            fullMessage.DestinationAddress = 20;
            fullMessage.SourceAddress = 15;

            SendMessage(fullMessage, true);
        }
        /// <summary>
        /// The payload always starts with the log type byte. Other types send only that one byte,
        /// so CANLogReqData is ignored and may be null for them.
        /// </summary>
        public static void RequestLogs(CoreLogType type, ProtocolCommands command, Seldelio.ZENDAVIK.Logging.LogTypes.CANLogRequestData CANLogReqData)
        {
            List<byte> listToSend = new List<byte>();

            //Append the log type to request
            listToSend.Add((byte)type);

            //If requesting CAN log we need to append Target bus and sample rate as well.
            if (type == CoreLogType.CANByRealTime)
            {
                int targetBus = 0;
                //Some error checking
                if (CANLogReqData == null)
                    return;
                if (CANLogReqData.targetBus2 == null || CANLogReqData.targetBus3 == null)
                    return;
                Utils.TargetCANBusToBusNum(CANLogReqData.targetBus1, out targetBus);
                // The bus number from TargetCANBusToBusNum is truncated to one byte.
                listToSend.Add((byte)targetBus);
                Utils.TargetCANBusToBusNum(CANLogReqData.targetBus2.Value, out targetBus);
                listToSend.Add((byte)targetBus);
                Utils.TargetCANBusToBusNum(CANLogReqData.targetBus3.Value, out targetBus);
                listToSend.Add((byte)targetBus);

                listToSend.Add(CANLogReqData.sampleRate);

                // Inside this branch the type test always holds, so the flag is 1 exactly when
                // sampleRate is nonzero.
                bool requestSample = (type == CoreLogType.CANByRealTime && CANLogReqData.sampleRate != 0);
                listToSend.Add(requestSample ? (byte)1 : (byte)0);

                bool realTime = CANLogReqData.realtime;
                listToSend.Add(realTime ? (byte)1 : (byte)0);
            }

            // Length is taken from the payload count, so it is 1 or 7 here.
            CLDMessage subMessage = new CLDMessage() { Command = (ushort)command, Data = listToSend, Length = (ushort)listToSend.Count };

            CLDMessage fullMessage = new CLDMessage
            {
                Command = 0X0013
            };
            fullMessage.AddChild(subMessage);

            fullMessage.DestinationAddress = 20;
            fullMessage.SourceAddress = 15;

            SendMessage(fullMessage, false);
        }

        /// <summary>
        /// Sends the V1 request. The handler parses V2 frames with an extra 8-byte elapsed
        /// timestamp per event.
        /// </summary>
        public static void RequestLogs(CoreLogType type, Seldelio.ZENDAVIK.Logging.LogTypes.CANLogRequestData CANLogReqData)
        {
            RequestLogs(type, ProtocolCommands.RetrieveLogsRequest, CANLogReqData);
        }

        public static void RequestLogsV2(CoreLogType type, Seldelio.ZENDAVIK.Logging.LogTypes.CANLogRequestData CANLogReqData)
        {
            RequestLogs(type, ProtocolCommands.RetrieveLogsRequestV2, CANLogReqData);
        }

        /// <summary>
        /// Stays null until a LogFilePath reply arrives. It is then used as the prefix for every
        /// file name requested from the target.
        /// </summary>
        static string CANLogInfoPath = null;
        /// <summary>
        /// Sends a two-byte payload of log type and info type. The answer comes back as a LogInfo
        /// reply and is delivered through LogInfoReceived, not returned here.
        /// </summary>
        public static void RequestLogInfo(CoreLogType type, LogInfoType info)
        {
            List<byte> listToSend = new List<byte>();

            //Append the log type to request
            listToSend.Add((byte)type);
            listToSend.Add((byte)info);

            CLDMessage subMessage = new CLDMessage() { Command = (ushort)ProtocolCommands.LogInfoRequest, Data = listToSend,
                Length = (ushort)listToSend.Count};

            CLDMessage fullMessage = new CLDMessage
            {
                Command = 0X0013
            };
            fullMessage.AddChild(subMessage);

            fullMessage.DestinationAddress = 20;
            fullMessage.SourceAddress = 15;

            SendMessage(fullMessage, false);
        }

        /// <summary>
        /// Hands the next slice of collected events to EventLogReceived. It can be called while
        /// frames are still arriving.
        /// </summary>
        public static void RequestLogsChunk(CoreLogType type, int num)
        {
            lock (eventLog)
            {
                // Clamps the request to the events collected but not yet handed out. With 250
                // collected, 200 sent and num 250, num becomes 50.
                if (eventLog.Count - numLogsSent < num)
                {
                    num = eventLog.Count - numLogsSent;
                }

                EventLog chunk = new EventLog();

                // Remaining counts against the announced total, not the collected events. With 600
                // expected, 0 sent and num 250, the chunk reports 350 remaining.
                chunk.Remaining = expectedIncomingLogCount - numLogsSent - num;

                if (num >= 0)
                    chunk.Log = eventLog.GetPartial(numLogsSent, num);

                if (EventLogReceived != null)
                    EventLogReceived(type, chunk);
            }
            // Advancing by the clamped count makes the next call start where this slice ended.
            numLogsSent += num;
        }

        /// <summary>
        /// Compared against the first byte of the GenerateCanLogSummaryResponse reply. Only 1
        /// counts as success.
        /// </summary>
        enum SummaryCreatedState : int
        { 
            SummaryCreatedFail = 0, 
            SummaryCreatedSuccess
        }
        
        /// <summary>
        /// Sends an empty payload and returns at once. The device's result arrives later in
        /// SummaryCreated, and SummaryResponse is signalled.
        /// </summary>
        public static void CreateSummary()
        {
            List<byte> listToSend = new List<byte>();

            //CAN log summary is the only log summary and we currently assume that only CAN log is available on target.

            CLDMessage subMessage = new CLDMessage()
            {
                Command = (ushort)ProtocolCommands.GenerateCanLogSummaryFile,
                Data = listToSend,
                Length = (ushort)listToSend.Count
            };

            CLDMessage fullMessage = new CLDMessage
            {
                Command = 0X0013
            };
            fullMessage.AddChild(subMessage);

            fullMessage.DestinationAddress = 20;
            fullMessage.SourceAddress = 15;

            SendMessage(fullMessage, false);
        }

        /// <summary>
        /// Written by Handler from the summary reply and read by RequestCANLogSummary after
        /// SummaryResponse fires.
        /// </summary>
        static SummaryCreatedState SummaryCreated;
        /// <summary>
        /// Sends one data byte, 2. The reply stores the device's log directory in CANLogInfoPath
        /// and sets receivedLogFilePath.
        /// </summary>
        public static void RequestLogPath()
        {
            List<byte> listToSend = new List<byte>();

            listToSend.Add(2);

            CLDMessage subMessage = new CLDMessage() { Command = (ushort)ProtocolCommands.LogFilePathRequest, Data = listToSend,
                Length = (ushort)listToSend.Count};

            CLDMessage fullMessage = new CLDMessage
            {
                Command = 0X0013
            };
            fullMessage.AddChild(subMessage);

            fullMessage.DestinationAddress = 20;
            fullMessage.SourceAddress = 15;

            SendMessage(fullMessage, false);
        }

        /// <summary>
        /// Written by Handler from the flash-health reply before it signals LogFlashHealthResponse.
        /// </summary>
        static int LogFlashHealthPercent = 0;
        /// <summary>
        /// Holds the copy made by SetCANSummaryBytes, which RequestCANLogSummary returns.
        /// </summary>
        static byte[] CANSummaryBytes = null;
        static byte[] CANLogBytes = null;

        /// <summary>
        /// The waits below are in milliseconds, and each stage of RequestCANLogSummary tries up to
        /// retryCount times.
        /// </summary>
        const int retryCount = 5;
        const int summaryResponseWait = 1000;
        const int fileRequestWait = 1000;
        const int summaryWait = 1500;
        /// <summary>
        /// Runs three blocking stages in order: create the summary, learn the log directory, then
        /// fetch the summary file. It returns the file bytes, or null if any stage times out or the
        /// device reports failure.
        /// </summary>
        public static byte[] RequestCANLogSummary()
        {
            byte[] ret = null;

            //send the summary file request
            SummaryResponse.Reset();
            // The create request is sent only once. Later iterations just keep waiting for its
            // reply.
            CreateSummary();
            bool summaryCreated = false;
            bool foundPath = false;
            bool foundSummary = false;

            for (int i = 0; i < retryCount && !summaryCreated; i++)
            {
                // A failure reply leaves SummaryResponse set, so each remaining iteration returns
                // at once. The method then ends with null and no further waiting.
                if (SummaryResponse.WaitOne(summaryResponseWait) && SummaryCreated == SummaryCreatedState.SummaryCreatedSuccess)
                {
                    receivedLogFilePath.Reset();
                    // The file name is built from CANLogInfoPath, so the directory is asked for
                    // fresh after each successful create.
                    RequestLogPath();
                    summaryCreated = true;
                    for (int j = 0; j < retryCount && !foundPath; j++)
                    {
                        // If the file request fails, receivedLogFilePath stays set and the next
                        // iteration reissues the file request without waiting.
                        if (receivedLogFilePath.WaitOne(fileRequestWait))
                        {
                            if(FileTransfer.RequestFileFromTarget(CANLogInfoPath + "CAN_log_summary.xml", true) > -1)
                            {
                                foundPath = true;

                                //begin listening for the file transfer finish
                                receivedSummaryFile.Reset();
                                // Waits up to five times 1500 ms for SetCANSummaryBytes to deliver
                                // the file contents.
                                for (int k = 0; k < retryCount && !foundSummary; k++)
                                {
                                    if (receivedSummaryFile.WaitOne(summaryWait))
                                    {
                                        ret = CANSummaryBytes;
                                        foundSummary = true;
                                    }
                                }

                            }
                        }
                    }
                }
            }

            return ret;
        }
        
        static string tempCanLogPath = null;
        /// <summary>
        /// Remembers the destination for GetTempCANLogPath and starts the transfer without waiting.
        /// If the log directory is still unknown, nothing is requested, but the destination is
        /// still stored.
        /// </summary>
        public static void RequestCANLogFile(string CANLogFileName, string toPath)
        {
            tempCanLogPath = toPath;
            if (CANLogInfoPath != null)
            {
                FileTransfer.RequestFileFromTarget(CANLogInfoPath + CANLogFileName, true);
            }
        }

        /// <summary>
        /// Sends a request with an empty payload. Its reply is handled by the
        /// CanLogFlashHealthResponse case in Handler.
        /// </summary>
        public static void RequestCanLogFlashHealthCldMsg()
        {
            List<byte> listToSend = new List<byte>();
            CLDMessage subMessage = new CLDMessage()
            {
                Command = (ushort)ProtocolCommands.RequestCanLogFlashHealth,
                Data = listToSend,
                Length = (ushort)listToSend.Count
            };
            CLDMessage fullMessage = new CLDMessage
            {
                Command = 0X0013
            };
            fullMessage.AddChild(subMessage);
            fullMessage.DestinationAddress = 20;
            fullMessage.SourceAddress = 15;
            SendMessage(fullMessage, false);
        }

        /// <summary>
        /// Each of up to five tries resets the event, resends and waits 1000 ms, so a silent device
        /// costs about five seconds. It returns -1 on no reply, otherwise the reply byte from 0 to
        /// 255.
        /// </summary>
        public static int RequestCanLogFlashHealth()
        {
            bool realTimeHealthVal = false;
            int tries = 0, retVal = -1;
            for (tries = 0; tries < 5 && !realTimeHealthVal; tries++)
            {
                LogFlashHealthResponse.Reset();
                RequestCanLogFlashHealthCldMsg();
                if (LogFlashHealthResponse.WaitOne(1000))
                {
                    realTimeHealthVal = true;
                    retVal = LogFlashHealthPercent;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Raises EventLogReceived for the CAN type with an empty log. No device message is
        /// involved.
        /// </summary>
        public static void NotifyCANLogSet()
        {
            if (EventLogReceived != null)
                EventLogReceived(CoreLogType.CANByRealTime, new EventLog());
        }

        /// <summary>
        /// When CANLogInfoPath is null, the concatenation yields just the file name.
        /// </summary>
        public static string GetCANSummaryPath()
        {
            return CANLogInfoPath + "CAN_log_summary.xml";
        }

        public static string GetCANLogInfoPath()
        {
            return CANLogInfoPath;
        }

        /// <summary>
        /// Copies the bytes so later changes to the caller's array do not affect the stored
        /// summary, then wakes RequestCANLogSummary.
        /// </summary>
        public static void SetCANSummaryBytes(byte[] toRead)
        {
            CANSummaryBytes = new byte[toRead.Length];
            Array.Copy(toRead, CANSummaryBytes, toRead.Length);
            receivedSummaryFile.Set();
        }

        public static string GetTempCANLogPath()
        {
            return tempCanLogPath;
        }

        /// <summary>
        /// Each component is dispatched on its command code. Codes not listed in the switch are
        /// ignored.
        /// </summary>
        public static void Handler(List<byte> rawData)
        {
            //if a valid CLD command is properly delivered all the received data will be held in the
            //returned component list.
            List<CLDMessage> componentList = cldProcessor.CLDGetComponents(rawData, false, false, true);

            foreach (var cldCommand in componentList)
            {
                ushort cmd = cldCommand.Command;
                switch(cmd)
                {
                    case (ushort)ProtocolCommands.LogRetrieveStart:
                    case (ushort)ProtocolCommands.LogRetrieveStartV2:
                    {
                        // Only a five-byte start is accepted. For example, Data [type, 0x58, 0x02,
                        // 0, 0] announces 0x258, which is 600 events.
                        if (cldCommand.Length == 5)
                        {
                            lock (eventLog)
                            {
                                expectedIncomingLogType = (CoreLogType)cldCommand.Data[0];
                                //Command length should only be 5..one byte for log type and four
                                //bytes for number of log entries available.
                                expectedIncomingLogCount = cldCommand.Data.GetRange(1, 4).LittleArrayToPrimitive(typeof(int));
                                numLogsSent = 0;
                                // Starting a new log discards events collected in any earlier
                                // retrieval.
                                eventLog = new EventLog();
                            }
                        }
                        break;
                    }
                    case (ushort)ProtocolCommands.LogFrameXfer:
                    case (ushort)ProtocolCommands.LogFrameXferV2:
                    {
                        try
                        {
                            //Command length should be 12.. 4 bytes for starting pos, 4 bytes for number of log entries and 
                            //4 bytes for number of events contained in the frame.
                            if (cldCommand.Length >= 12)
                            {
                                int num = cldCommand.Data.GetRange(0, 4).LittleArrayToPrimitive(typeof(int));
                                int decMax = cldCommand.Data.GetRange(4, 4).LittleArrayToPrimitive(typeof(int));
                                int numOfEventsRaw = cldCommand.Data.GetRange(8, 4).LittleArrayToPrimitive(typeof(int));

                                //frame data starts after all four 4 bytes max number of events
                                List<byte> frameData = cldCommand.Data.GetRange(12, cldCommand.Data.Count - 12);
                                int pos = 0;
                                int numberOfEventsInFrame = 0;
                                bool unknownEventType = false;

                                //Send log if max number of events in frame is zero
                                if (cldCommand.Length == 12)
                                {
                                    //zero is number of events remaining
                                    if (EventLogReceived != null)   
                                        EventLogReceived(expectedIncomingLogType, new EventLog());
                                    break;
                                }

                                //while more data in the frame and want more events...
                                while (pos < frameData.Count && numberOfEventsInFrame < numOfEventsRaw)
                                {
                                    Event newEvent = new Event();
                                    numberOfEventsInFrame++;
                                    int eventLogUid = frameData.GetRange(pos, 4).LittleArrayToPrimitive(typeof(int));
                                    newEvent.Uid = eventLogUid;
                                    pos += 4;
                                    // Every event starts with a 4-byte uid and a 1-byte type,
                                    // which selects the layout that follows.
                                    newEvent.SetEventType(frameData[pos++]);
                                    switch (newEvent.LogType)
                                    {
                                        // A System event occupies 67 bytes plus its content (75
                                        // plus content for V2). That is the uid, type, severity
                                        // and category, two 8-byte timestamps, a 40-byte username,
                                        // and a 4-byte content length followed by the content.
                                        case CoreLogType.System:
                                            //Severity, Facility, Timestamp, RelativeTimestamp, ElapsedTimestamp, username,
                                            //Command Length, and command content
                                            newEvent.Severity = ((LogSeverity)frameData[pos++]);
                                            newEvent.Category = ((LogCategory)frameData[pos++]);

                                            newEvent.SystemTimestamp = frameData.GetRange(pos, 8).LittleArrayToPrimitive(typeof(Int64));
                                            pos += 8;

                                            newEvent.RelativeTimestamp = frameData.GetRange(pos, 8).LittleArrayToPrimitive(typeof(Int64));
                                            pos += 8;

                                            if (cldCommand.Command == (ushort)ProtocolCommands.LogFrameXferV2)
                                            {
                                                newEvent.ElapsedTimestamp = frameData.GetRange(pos, 8).LittleArrayToPrimitive(typeof(Int64));
                                                pos += 8;
                                            }
                                            newEvent.Username = Encoding.ASCII.GetString(frameData.GetRange(pos, 40).ToArray()).PrintableASCIIString(true);
                                            pos += 40;

                                            int contentLength = frameData.GetRange(pos, 4).LittleArrayToPrimitive(typeof(int));
                                            pos += 4;
                                            newEvent.Content = Encoding.ASCII.GetString(frameData.GetRange(pos, contentLength).ToArray()).PrintableASCIIString(true);
                                            pos += contentLength;

                                            // Adds a copy, so the working newEvent is never shared
                                            // with the log.
                                            lock (eventLog)
                                                eventLog.Log.Add(new Event(newEvent));
                                            break;
                                        // A Fault event has a fixed size of 52 bytes, or 60 for
                                        // V2. That counts uid, type, 4-byte SPN, FMI, 10-byte
                                        // code, 2-byte count, two timestamps, bus, address and
                                        // 4-byte engine hours.
                                        case CoreLogType.Fault:
                                            //LogType, Spn, Fmi, Code, OccurrenceCount, SystemTimestamp, RelativeTimestamp,
                                            //SourceBus, SourceAddress, EngineHours
                                            newEvent.Fault.SPN = frameData.GetRange(pos, 4).LittleArrayToPrimitive(typeof(uint));
                                            pos += 4;
                                            newEvent.Fault.FMI = frameData[pos++];
                                            newEvent.Fault.Code = Encoding.ASCII.GetString(frameData.GetRange(pos, 10).ToArray()).PrintableASCIIString(true);
                                            pos += 10;
                                            newEvent.Fault.OccurrenceCount = frameData.GetRange(pos, 2).LittleArrayToPrimitive(typeof(UInt16));
                                            pos += 2;

                                            newEvent.SystemTimestamp = frameData.GetRange(pos, 8).LittleArrayToPrimitive(typeof(Int64));
                                            pos += 8;

                                            newEvent.RelativeTimestamp = frameData.GetRange(pos, 8).LittleArrayToPrimitive(typeof(Int64));
                                            pos += 8;

                                            if (cldCommand.Command == (ushort)ProtocolCommands.LogFrameXferV2)
                                            {
                                                newEvent.ElapsedTimestamp = frameData.GetRange(pos, 8).LittleArrayToPrimitive(typeof(Int64));
                                                pos += 8;
                                            }

                                            byte busNum = frameData[pos++];
                                            // The wire byte is incremented before conversion, so a
                                            // bus byte of 0 reaches BusNumToTargetCANBus as 1.
                                            Seldelio.ZENDAVIK.Support.Utils.BusNumToTargetCANBus(busNum + 1, out newEvent.Fault.SourceBus);
                                            newEvent.Fault.SourceAddress = frameData[pos++];

                                            newEvent.Fault.Metadata.EngineHours = frameData.GetRange(pos, 4).LittleArrayToPrimitive(typeof(UInt32));
                                            pos += 4;
                                            lock (eventLog)
                                                eventLog.Log.Add(new Event(newEvent));
                                            break;
                                        default:
                                            // An unknown type has no known length, so the rest of
                                            // the frame cannot be located and parsing of this
                                            // frame stops.
                                            unknownEventType = true;
                                            break;
                                    }
                                    //end frame parsing code

                                    if (unknownEventType || pos >= frameData.Count || numberOfEventsInFrame >= numOfEventsRaw) break;
                                }
                            }
                            //if last event has been retrieved....
                            if (expectedIncomingLogCount == eventLog.Log.Count)
                            {
                                eventLog.Remaining = 0;
                                if (EventLogReceived != null)
                                    EventLogReceived(expectedIncomingLogType, eventLog);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        break;
                    }
                    case (ushort)ProtocolCommands.LogFilePath:
                    {
                        //happens when the target sends us the full log path
                        if (cldCommand.Data.Last() == 0x00)
                            cldCommand.Data.RemoveAt(cldCommand.Data.Count() - 1);

                        byte[] val = cldCommand.Data.ToArray();

                        // Encoding.Default depends on the runtime and platform. This string
                        // becomes the prefix for every requested log file.
                        CANLogInfoPath = System.Text.Encoding.Default.GetString(val);

                        // Wakes the path stage of RequestCANLogSummary.
                        receivedLogFilePath.Set();
                    }
                    break;
                    case (ushort)ProtocolCommands.LogInfo:
                    {
                        // Log type, info type, then the log count and the first log number as
                        // little-endian uint32s.
                        if (cldCommand.Length >= 10 && LogInfoReceived != null)
                        {
                            LogInfoData data = new LogInfoData
                            {
                                LogCount = cldCommand.Data.GetRange(2, 4).LittleArrayToPrimitive(typeof(uint)),
                                FirstLogNumber = cldCommand.Data.GetRange(6, 4).LittleArrayToPrimitive(typeof(uint))
                            };
                            LogInfoReceived((CoreLogType)cldCommand.Data[0], (LogInfoType)cldCommand.Data[1], data);
                        }
                        break;
                    }
                    case (ushort)ProtocolCommands.GenerateCanLogSummaryResponse:
                    {
                        // The first data byte becomes the state, where 1 means success, and then
                        // the waiting summary stage is released.
                        SummaryCreated = (SummaryCreatedState)cldCommand.Data[0];
                        SummaryResponse.Set();
                        break;
                    }
                    case (ushort)ProtocolCommands.CanLogFlashHealthResponse:
                    {
                        // The first reply byte is the value RequestCanLogFlashHealth returns.
                        LogFlashHealthPercent = cldCommand.Data[0];
                        LogFlashHealthResponse.Set();
                        break;
                    }
                }
            }
        }
    }
}
