/*
 * Describes one XAPI client connection: the caller's assembly name and process id, whether it is
 * native or RP1210-style, a random Uid, the selected CAN bus, and, for RP1210 clients, a
 * LegacyInfo block with client id, protocol, per-protocol counters and display strings. Changing
 * SelectedCANBus calls back through a single delegate registered with SetSelectedCANBusChanged.
 * The AsString properties turn raw values into display text, such as hex addresses and message
 * counts with a singular or plural word.
 */
using System;
using Seldelio.ZENDAVIK.Support.Types;
using Seldelio.ZENDAVIK.DriverSuite.RP1210.Shared;


namespace Seldelio.ZENDAVIK.DriverSuite.XAPI.Common
{
    /// <summary>
    /// Snapshot of a user's login state, with no logic of its own.
    /// </summary>
    public class XAPIUserLoginInfo
    {
        public bool IsUserLoggedIn;
        public int UserId;
        public string Username;
        public string DisplayName;
    }

    public class XAPIConnectionInfo
    {
        /// <summary>
        /// Private and set only through SetSelectedCANBusChanged, so at most one handler is
        /// attached; a later call replaces the earlier one, and passing null detaches it.
        /// </summary>
        private XAPIDelegates.SelectedCANBusChangedDelegate SelectedCANBusChanged;

        public string CallingAssemblyName { get; set; }
        public int CallingAssemblyProcessId { get; set; }
        public XAPIConnectionType ConnectionType { get; set; }
        public LegacyInfo Legacy { get; set; }
        /// <summary>
        /// Assigned a new random Guid in the constructor, so each instance starts with its own
        /// identity.
        /// </summary>
        public Guid Uid { get; set; }

        public XAPIConnectionInfo()
        {
            Legacy = new LegacyInfo();
            Uid = System.Guid.NewGuid();
            // Runs through the property setter, but the callback field is still null at this
            // point, so no notification fires during construction.
            SelectedCANBus = TargetCANBus.Primary;
        }

        public void SetSelectedCANBusChanged(XAPIDelegates.SelectedCANBusChangedDelegate selectedCANBusChanged)
        {
            SelectedCANBusChanged = selectedCANBusChanged;
        }

        // This field holds the actual data.
        private TargetCANBus selectedCANBus;

        public TargetCANBus SelectedCANBus
        {
            get
            {
                return selectedCANBus;
            }
            set
            {
                // The callback fires on every assignment, including one that repeats the current
                // value; the field is updated first, so the handler, which is given this object,
                // reads the new bus.
                selectedCANBus = value;
                if (SelectedCANBusChanged != null)
                {
                    SelectedCANBusChanged(this);
                }
            }
        }

        public string ConnectionTypeDisplayString
        {
            get
            {
                // Legacy connections display as "RP1210"; any value other than Native or Legacy
                // gives "** Unknown **".
                switch (ConnectionType)
                {
                    case XAPIConnectionType.Native:
                        return "Native";

                    case XAPIConnectionType.Legacy:
                        return "RP1210";

                    default:
                        return "** Unknown **";
                }
            }
        }

        public class LegacyInfo
        {
            /// <summary>
            /// All three per-protocol blocks are created up front, so J1939, CAN and J1708 are not
            /// null unless replaced through their setters.
            /// </summary>
            public LegacyInfo()
            {
                // Defaults:
                J1939 = new J1939Info();
                CAN = new CANInfo();
                J1708 = new J1708info();
            }
                        
            public short ClientId { get; set; }
            public RP1210Parameters.ConnectionProtocol Protocol { get; set; }
            public J1939Info J1939 { get; set; }
            public CANInfo CAN { get; set; }
            public J1708info J1708 { get; set; }
            public string RawProtocolString { get; set; }
            public int IntialChannel { get; set; }

            public string ProtocolAsString
            {
                get
                {
                    // Protocol values other than CAN, J1939 and J1708 fall through to "Unknown".
                    switch (Protocol)
                    {                        
                        case RP1210Parameters.ConnectionProtocol.CAN: return "CAN";
                        case RP1210Parameters.ConnectionProtocol.J1939: return "J1939";
                        case RP1210Parameters.ConnectionProtocol.J1708: return "J1708";
                    }
                    return "Unknown";
                }
            }

            public string ClientIdAsString
            {
                get { return this.ClientId.ToString(); }
            }


            public class J1939Info
            {
                public J1939Info()
                {
                    IsAddressClaimed = false;
                    MessagesReceived = 0;
                    MessagesSent = 0;
                }

                public byte SourceAddress { get; set; }
                public bool IsAddressClaimed { get; set; }
                public ulong MessagesSent { get; set; }
                public ulong MessagesReceived { get; set; }

                /// <summary>
                /// Shows "- -" until IsAddressClaimed is set, whatever SourceAddress holds; once
                /// claimed, address 11 shows as "0x0B", with two uppercase hex digits.
                /// </summary>
                public string SourceAddressAsString
                {
                    get
                    {
                        if (IsAddressClaimed == false)
                        {
                            return "- -";
                        }
                        return "0x" + SourceAddress.ToString("X2");
                    }
                }

                public string MessagesSentAsString
                {
                    get
                    {
                        // "n0" formats with the current culture's group separator and no decimals,
                        // so 1234 gives "1,234 messages" under en-US; only exactly 1 takes the
                        // singular, so 0 gives "0 messages".
                        return MessagesSent.ToString("n0") + ((MessagesSent == 1) ? " message" : " messages");
                    }
                }

                public string MessagesReceivedAsString
                {
                    get
                    {
                        return MessagesReceived.ToString("n0") + ((MessagesReceived == 1) ? " message" : " messages");
                    }
                }

            }

            public class CANInfo
            {
                public CANInfo()
                {
                    MessagesReceived = 0;
                    MessagesSent = 0;
                }

                public ulong MessagesSent { get; set; }
                public ulong MessagesReceived { get; set; }

                public string MessagesSentAsString
                {
                    get
                    {
                        // Same wording rule as the J1939 counters: the singular is used only for a
                        // count of 1.
                        return MessagesSent.ToString("n0") + ((MessagesSent == 1) ? " message" : " messages");
                    }
                }

                public string MessagesReceivedAsString
                {
                    get
                    {
                        return MessagesReceived.ToString("n0") + ((MessagesReceived == 1) ? " message" : " messages");
                    }
                }
            }

            public class J1708info
            {
                public J1708info()
                {
                    MessagesReceived = 0;
                    MessagesSent = 0;
                }

                public ulong MessagesSent { get; set; }
                public ulong MessagesReceived { get; set; }

                public string MessagesSentAsString
                {
                    get
                    {
                        // Formatted the same way as the CAN and J1939 counters.
                        return MessagesSent.ToString("n0") + ((MessagesSent == 1) ? " message" : " messages");
                    }
                }

                public string MessagesReceivedAsString
                {
                    get
                    {
                        return MessagesReceived.ToString("n0") + ((MessagesReceived == 1) ? " message" : " messages");
                    }
                }

            }
        }

    }

}
