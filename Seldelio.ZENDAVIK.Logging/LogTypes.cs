/*
 * Plain data types describe logged events, requests for CAN log records and counts of stored logs.
 * Event carries the common fields of one entry plus nested FaultData and CanData, and SetEventType
 * maps a raw type byte onto CoreLogType. EventLog wraps a list of events with a range accessor,
 * and TranslationUnit rewrites the Content and Username of those events in place. The copy
 * constructors put nested objects into new instances, while a copied EventLog holds the same Event
 * objects as its source.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Seldelio.ZENDAVIK.CAN.Types;
using Seldelio.ZENDAVIK.Support.Types;

#endregion

namespace Seldelio.ZENDAVIK.Logging
{
    /// <summary>
    /// Has no members of its own and only groups the nested types below.
    /// </summary>
    public class LogTypes
    {
        #region Structs

        /// <summary>
        /// Describes a request for CAN log records, chosen either by a starting time or by a log
        /// number through Type and Data.
        /// </summary>
        public class CANLogRequestData
        {
            #region Private Types

            public struct LogNumber
            {
                public uint Log;
                public uint RelativeTime;
                public uint MaxRecords;
            }

            public struct RealTime
            {
                public Int64 StartingTimestamp;
                public uint MaxRecords;
            }

            /// <summary>
            /// Both views start at offset 0 and share the same bytes, so writing one overwrites the
            /// other; the Type field beside Data has one CANLogRequestDataType value for each view.
            /// </summary>
            [StructLayout(LayoutKind.Explicit)]
            public struct RequestData
            {
                [FieldOffset(0)] public RealTime ByRealTime;
                [FieldOffset(0)] public LogNumber ByLogNumber;
            }

            #endregion

            #region Public Fields

            public CANLogRequestDataType Type;
            public RequestData Data;

            /// <summary>
            /// The buses whose CAN log is asked for; the second and third are optional.
            /// </summary>
            public TargetCANBus targetBus1;
            public TargetCANBus? targetBus2;
            public TargetCANBus? targetBus3;

            /// <summary>
            /// The sample rate; 0 asks for every record.
            /// </summary>
            public byte sampleRate;

            /// <summary>
            /// True to ask for the records as they are logged.
            /// </summary>
            public bool realtime;

            #endregion
        }

        public class CANLogInfo
        {
            #region Public Fields

            public uint firstLogNum;
            public uint count;

            #endregion
        }

        #endregion

        #region Enums

        /// <summary>
        /// SetEventType only ever produces System, Fault, CANByRealTime, CANLogSet or Unknown;
        /// KeepAlive is never set by it.
        /// </summary>
        public enum CoreLogType
        {
            System,
            Fault,
            CANByRealTime,
            CANLogSet,
            KeepAlive,
            Unknown
        }


        public enum LogSeverity
        {
            Info,
            Warning,
            Critical
        }

        public enum LogCategory
        {
            System,
            USB,
            J1939,
            Programming,
            Configuration,
            CustomApps
        }

        public enum LogInfoType
        {
            LogCount,
            Unknown
        }

        public enum CANLogRequestDataType
        {
            RealTime,
            LogNumber
        }

        #endregion

        /// <summary>
        /// One log entry; both constructors create Fault and CAN, so they are non-null whatever
        /// LogType holds.
        /// </summary>
        public class Event
        {
            public CoreLogType LogType;
            public int Uid;
            public LogCategory Category;
            public LogSeverity Severity;
            public Int64 SystemTimestamp;
            public Int64 RelativeTimestamp;
            public Int64 ElapsedTimestamp;
            public string Username;
            public string Content;
            public FaultData Fault;
            public CanData CAN;
            #region Public Methods

            /// <summary>
            /// Username and Content stay null here, but TranslateLog calls StartsWith on both, so
            /// they must be set before a log is translated.
            /// </summary>
            public Event()
            {
                LogType = CoreLogType.Unknown;
                Fault = new FaultData();
                CAN = new CanData();
            }

            /// <summary>
            /// Fault and CAN get new instances, so editing them on the copy leaves the source entry
            /// unchanged; the strings are shared, which strings allow because they are immutable.
            /// </summary>
            public Event(Event e)
            {
                LogType = e.LogType;
                Uid = e.Uid;
                Category = e.Category;
                Severity = e.Severity;
                SystemTimestamp = e.SystemTimestamp;
                RelativeTimestamp = e.RelativeTimestamp;
                ElapsedTimestamp = e.ElapsedTimestamp;
                Username = e.Username;
                Content = e.Content;
                Fault = new FaultData(e.Fault);
                CAN = new CanData(e.CAN);
            }

            #endregion

            #region Public Classes

            public class FaultData
            {
                #region Private Classes

                public class FaultMetadata
                {
                    public Int64 EngineHours;

                    public FaultMetadata()
                    {
                    }

                    public FaultMetadata(FaultMetadata m)
                    {
                        EngineHours = m.EngineHours;
                    }
                }

                #endregion

                #region Public Fields

                public TargetCANBus SourceBus;
                public byte SourceAddress;
                public uint SPN;
                public byte FMI;
                public string Code;
                public int OccurrenceCount;
                public FaultMetadata Metadata;

                #endregion

                #region Public Methods

                /// <summary>
                /// SAE is the default source bus, and Metadata is created because the copy
                /// constructor reads it without a null check.
                /// </summary>
                public FaultData()
                {
                    SourceBus = TargetCANBus.SAE;
                    Metadata = new FaultMetadata();
                }

                /// <summary>
                /// Only Metadata needs a new object; every other field is a value type or an
                /// immutable string.
                /// </summary>
                public FaultData(FaultData f)
                {
                    SourceBus = f.SourceBus;
                    SourceAddress = f.SourceAddress;
                    SPN = f.SPN;
                    FMI = f.FMI;
                    Code = f.Code;
                    OccurrenceCount = f.OccurrenceCount;
                    Metadata = new FaultMetadata(f.Metadata);
                }

                #endregion
            }

            public class CanData
            {
                #region Public Fields

                public TargetCANBus sourceBus;
                public byte length;
                public CANFrameType frameType;
                public uint identifier;
                public string data;

                #endregion

                #region Public Methods

                /// <summary>
                /// data starts empty rather than null because the copy constructor calls Clone on
                /// it.
                /// </summary>
                public CanData()
                {
                    sourceBus = TargetCANBus.SAE;
                    frameType = CANFrameType.Standard;
                    data = string.Empty;
                }

                public CanData(CanData c)
                {
                    sourceBus = c.sourceBus;
                    length = c.length;
                    frameType = c.frameType;
                    identifier = c.identifier;
                    // c.data must be non-null here, as Clone is called on it.
                    data = (string)c.data.Clone();
                }

                #endregion
            }

            #endregion
            #region Public Methods

            /// <summary>
            /// Maps the raw type byte: 0 System, 1 Fault, 2 CANByRealTime, 3 CANLogSet; every other
            /// byte, such as 4 or 255, gives Unknown.
            /// </summary>
            public void SetEventType(byte type)
            {
                switch (type)
                {
                    case 0:
                        LogType = CoreLogType.System;
                        break;
                    case 1:
                        LogType = CoreLogType.Fault;
                        break;
                    case 2:
                        LogType = CoreLogType.CANByRealTime;
                        break;
                    case 3:
                        LogType = CoreLogType.CANLogSet;
                        break;
                    default:
                        LogType = CoreLogType.Unknown;
                        break;
                }
            }
            #endregion
        }

        /// <summary>
        /// Count always follows Log, while Remaining is only set and read by callers and is never
        /// derived from Log here.
        /// </summary>
        public class EventLog
        {
            #region Constructors

            public EventLog()
            {
                Log = new List<Event>();
            }

            /// <summary>
            /// The new list holds the same Event objects, not copies, so edits to an event, such as
            /// those made by TranslateLog, show in both logs; only adding or removing entries stays
            /// separate.
            /// </summary>
            public EventLog(EventLog log)
            {
                Log = new List<Event>();
                foreach (var d in log.Log)
                    Log.Add(d);
            }

            #endregion

            #region Public Properties

            public int Count
            {
                get { return Log.Count; }
            }

            public int Remaining { get; set; }

            #endregion

            #region Public Fields

            public List<Event> Log;

            #endregion

            /// <summary>
            /// Returns count events from position start only when the whole range fits, otherwise
            /// an empty list rather than a shorter one; the returned list is new but its events are
            /// shared with Log.
            /// </summary>
            public List<Event> GetPartial(int start, int count)
            {
                // With Count 10 and start 8, count 2 passes as 10 >= 10 and gives two events,
                // while count 3 fails as 10 >= 11 is false and gives an empty list.
                if (Count >= start + count)
                {
                    return Log.GetRange(start, count);
                }
                return new List<Event>();
            }
        }

        /// <summary>
        /// Holds a count of stored logs and the first log number; both start at 0.
        /// </summary>
        public class LogInfoData
        {
            #region Constructors

            public LogInfoData()
            {
                LogCount = 0;
                FirstLogNumber = 0;
            }

            public LogInfoData(LogInfoData d)
            {
                LogCount = d.LogCount;
                FirstLogNumber = d.FirstLogNumber;
            }

            #endregion

            #region Public Fields

            public uint LogCount;
            public uint FirstLogNumber;

            #endregion
        }
    }
}
