using System.Collections.Generic;
namespace Seldelio.ZENDAVIK.DriverSuite.RP1210.Shared
{
    /// <summary>
    /// This structure is used to store commands that are supported by the DLL.
    /// These values will be used and passed between all connections into and out of
    /// this DLL.
    /// </summary>
    public static class RP1210Parameters
    {
        #region Structures
        /// <summary>
        /// This structure describes the status of the API.
        /// </summary>
        public class APIStatus
        {
            /// <summary>
            /// A plain status snapshot; the values are filled in by whoever builds the report and
            /// are not kept in step with ClientManager or ClientInfoLookup.
            /// </summary>
            public bool HardwareLocated { get; set; }
            public int NumClients { get; set; }
            public bool J1939LinkActive { get; set; }
            public bool J1939TrafficDetected { get; set; }
            public int NumJ1939Clients { get; set; }
            public bool CANLinkActive { get; set; }
            public bool CANTrafficDetected { get; set; }
            public int NumCANClients { get; set; }
        }

        /// <summary>
        /// This structure describes the filtering that needs to be done on a J1939 message.
        /// </summary>
        public class J1939Filter
        {
            /// <summary>
            /// These values key FilterModes; the Filter* properties below read and write the same
            /// dictionary.
            /// </summary>
            public enum FilterIndex
            {
                PGN = 0,
                Priority = 1,
                SourceAddress = 2,
                DestinationAddress = 3
            }
            /// <summary>
            /// Default constructor
            /// </summary>
            public J1939Filter()
            {
                // Every index is added up front with filtering off, so the Filter* getters never
                // hit a missing key. A FilterModes dictionary replaced through the setter must
                // contain all four keys, or those getters throw KeyNotFoundException.
                FilterModes = new Dictionary<FilterIndex, bool>()
                {
                    {FilterIndex.PGN, false},
                    {FilterIndex.Priority, false},
                    {FilterIndex.SourceAddress, false},
                    {FilterIndex.DestinationAddress, false}
                };
            }
            public Dictionary<FilterIndex, bool> FilterModes { get; set; }
            /// <summary>
            /// These match values are only meant to apply when the matching Filter* flag is true.
            /// </summary>
            public uint PGN { get; set; }
            public byte SourceAddress { get; set; }
            public byte DestinationAddress { get; set; }
            public byte Priority { get; set; }
            public bool FilterPGN
            {
                get { return FilterModes[FilterIndex.PGN]; }
                set { FilterModes[FilterIndex.PGN] = value; }
            }
            public bool FilterSourceAddress
            {
                get { return FilterModes[FilterIndex.SourceAddress]; }
                set { FilterModes[FilterIndex.SourceAddress] = value; }
            }

            public bool FilterDestinationAddress
            {
                get { return FilterModes[FilterIndex.DestinationAddress]; }
                set { FilterModes[FilterIndex.DestinationAddress] = value; }
            }

            public bool FilterPriority
            {
                get { return FilterModes[FilterIndex.Priority]; }
                set { FilterModes[FilterIndex.Priority] = value; }
            }
        }
        #endregion

        #region Enumerations

        /// <summary>
        /// These are the commands that are accepted by the DLL.  Do not change the order of these values.
        /// </summary>
        public enum Commands : int
        {
            /// <summary>
            /// Commands are passed as their integer values between connections, so renumbering a
            /// member breaks callers that send the old number.
            /// </summary>
            ResetDevice = 0,
            SetAllFiltersToPass = 1,
            SetJ1939Filtering = 2,
            SetCANFiltering = 3,
            SetJ1708Filtering = 4,
            /// <summary>
            /// The name stands as written and is matched by its number, 5, not by its name.
            /// </summary>
            SetJ1798Mode = 5,
            ConfigureEcho = 6,
            SetAllFiltersToDiscard = 7,
            SetMessageReceive = 8,
            ProtectJ1939Address = 9,
            SetJ1708Broadcast = 10,
            SetCANBroadcast = 11,
            SetJ1939Broadcast = 12,
            SetJ1708FilterType = 13,
            SetCANFilterType = 14,
            FlushTxRxBuffers = 15,
            GetProtocolSpeed = 16,
            GetWirelessState = 17,
            /// <summary>
            /// Gives back the address ProtectJ1939Address claimed (the legacy contract's
            /// RP1210ReleaseJ1939Address).
            /// </summary>
            ReleaseJ1939Address = 18,
        }

        /// <summary>
        /// This enum describes the receive mode of a connection into/out of the DLL.
        /// </summary>
        public enum ReceiveMode : int
        {
            /// <summary>
            /// Messages must be polled for explicitly.
            /// </summary>
            Poll = 0,
            /// <summary>
            /// Messages are signaled via event.
            /// </summary>
            Event = 1
        }

        /// <summary>
        /// This structure describes how to handle J1708 messages.
        /// </summary>
        public enum J1708Mode : int
        {
            /// <summary>
            /// Converted is the default applied to new and unknown clients in ClientInfoLookup.
            /// </summary>
            Raw = 0,
            Converted = 1
        }

        /// <summary>
        /// This enum describes a set of protocols that may be used with a driver connection.
        /// </summary>
        public enum ConnectionProtocol : int
        {
            /// <summary>
            /// None is the default value of this enum, and ClientInfoLookup.GetProtocol reports it
            /// for an unknown client.
            /// </summary>
            None = 0,
            J1939 = 1,
            CAN = 2,
            J1708 = 3,
        }

        /// <summary>
        /// This enum describes the filter types that a DLL client may set.
        /// </summary>
        public enum ProtocolFilterType : int
        {
            /// <summary>
            /// Inclusive is 0, so a default-initialised ProtocolFilterType is Inclusive.
            /// </summary>
            Inclusive = 0,
            Exclusive = 1
        }
        #endregion
    }
}
