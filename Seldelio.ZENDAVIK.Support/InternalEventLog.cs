using System;
using System.Diagnostics;

namespace Seldelio.ZENDAVIK.Support
{
    /// <summary>
    /// The suite's internal diagnostic log: each entry goes to the trace listeners with its time,
    /// area and type.
    /// </summary>
    public static class InternalEventLog
    {
        /// <summary>
        /// Where an entry came from and what kind it is.
        /// </summary>
        public class InternalEventLogEntry
        {
            public enum EntryArea
            {
                Framework,
                DriverSuite,
                TargetFlashProgramUtility
            }

            public enum EntryType
            {
                Info,
                InformationCommunication,
                CommunicationWarning,
                Error
            }
        }

        /// <summary>
        /// Marks the start of a program's log.
        /// </summary>
        public static void Initialise()
        {
            AddEntry("Internal event log started.");
        }

        /// <summary>
        /// Adds one entry; the area defaults to the driver suite and the type to information.
        /// </summary>
        public static void AddEntry(string text,
            InternalEventLogEntry.EntryArea area = InternalEventLogEntry.EntryArea.DriverSuite,
            InternalEventLogEntry.EntryType type = InternalEventLogEntry.EntryType.Info)
        {
            Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + area + "/" + type + "] " + text);
        }
    }
}
