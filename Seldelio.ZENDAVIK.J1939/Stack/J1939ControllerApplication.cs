using System;
using System.Collections.Generic;
using System.Linq;
using Seldelio.ZENDAVIK.Support.Types;
using Seldelio.ZENDAVIK.J1939.Types;
using System.Media;

namespace Seldelio.ZENDAVIK.J1939.Stack
{
    /// <summary>
    /// The Control Application, or CA has responsibility for J1939 and long
    /// messaging services.
    /// 
    /// Each CA will maintain its existing version of the stack to support
    /// J1939 Network Management, where each one represents a connection
    /// and its own bus.
    /// </summary>
    public class J1939ControllerApplication
    {
        /// <summary>
        /// Delegate for transmitting a single message.
        /// </summary>
        private J1939Stack.SendMessageToBusDelegate StackSendMessage;
        /// <summary>
        /// Delegate for transmitting multiple messages.
        /// </summary>
        private J1939Stack.SendMessagesToBusDelegate StackSendMessages;

        /// <summary>
        /// Delegate for periodically reexamining the bus to determine which
        /// bus the CA communicates on.  This allows the CA to switch if it
        /// sees address claim requests on another bus.
        /// </summary>
        /// <returns>The target bus.</returns>
        public delegate TargetCANBus GetTargetBusDelegate();
        /// <summary>
        /// Delegate for the LMO to report a long message.
        /// </summary>
        /// <param name="msg">The reconstructed message.</param>
        /// <param name="bus">The CA's bus.</param>
        public delegate void PostReconstructedMessageDelegate(J1939Message msg, TargetCANBus bus);

        /// <summary>
        /// The Name must be set before the stack can operate.
        /// This is the J1939 properties of the CA.
        /// </summary>
        public J1939Name Name { get; set; }

        /// <summary>
        /// The SourceAddress must be set before the stack can operate.
        /// This will be used to assign the address when sending the
        /// Address Claim at startup.
        /// </summary>
        public byte SourceAddress { get; set; }

        /// <summary>
        /// Flag indicating whether the CA has been granted exclusive use of
        /// its address.
        /// </summary>
        public bool AddressClaimed
        {
            get { return addressClaimed; }
        }

        /// <summary>
        /// Flag indicating whether the CA originally claimed an address
        /// </summary>
        public bool InitialAddressClaimed
        {
            get { return initialAddressClaimComplete; }
        }

        /// <summary>
        /// Event listener for providing a long message and its associated
        /// bus when a long message is reconstructed.
        /// </summary>
        private J1939Stack.ListenForLongMessagesDelegate LongMessageListener;

        /// <summary>
        /// Flag indicating whether the application is reporting long reconstructed messages.
        /// </summary>
        private bool longMessageListenerActive;

        /// <summary>
        /// Address Claim status
        /// </summary>
        private bool addressClaimed;

        /// <summary>
        /// Flag indicating whether the CA originally claimed an address
        /// </summary>
        private bool initialAddressClaimComplete;

        /// <summary>
        /// Handles long messages.
        /// </summary>
        private J1939TransportProtocolManager transportProtocolManager;
        /// <summary>
        /// Each CA scans the bus to determine whether it is communicating
        /// on a single bus or on two diffrerent buses.  It will connect
        /// to the bus on which it first receives an address claim.
        /// </summary>
        private TargetCANBus caBus;

        /// <summary>
        /// Determines whether the CA should receive and reconstruct
        /// long, broadcast messages.
        /// </summary>
        private bool receiveLongBroadcastMessages;
        
        /// <summary>
        /// Used to ignore long messages which have been addressed directly to the CA
        /// </summary>
        private bool silentReceiveLongDirectedMessages;

        /// <summary>
        /// Lets loader repost messages when the stack is shut down
        /// </summary>
        private J1939Stack.J1939MessageRepostDelegate RepostMessageProvider;

        // Disable the LMO for testing.
        private bool longMessageHandlerEnabled = true;

        /// <summary>
        /// Constructor for Normal (non-promiscuous) Operation.
        /// 
        /// This CA will not listen for long broadcast messages.
        /// </summary>
        /// <param name="sendMessage">Delegate providing the mechanism for sending a single complete message.</param>
        /// <param name="sendMessages">Delegate providing the mechanism for sending multiple messages simultaneously.</param>
        /// <param name="caBus">The preferred bus over which to connect.</param>
        public J1939ControllerApplication(
            byte sourceAddress,
            J1939Name name,
            J1939Stack.SendMessageToBusDelegate sendMessage,
            J1939Stack.SendMessagesToBusDelegate sendMessages,
            TargetCANBus caBus,
            J1939Stack.J1939MessageRepostDelegate repostMessageProvider)
        {
            // The transport manager built below receives these fields, so they must all be set
            // before it is created.
            this.RepostMessageProvider = repostMessageProvider;
            this.receiveLongBroadcastMessages = false;
            SourceAddress = sourceAddress;
            Name = name;
            this.caBus = caBus;
            this.StackSendMessage = sendMessage;
            this.StackSendMessages = sendMessages;
            // The manager is handed the source address as it stands now; changing SourceAddress
            // later does not update the copy it was given.
            this.transportProtocolManager = new J1939TransportProtocolManager(this.SourceAddress, SendMessageWrapper, SendMessagesWrapper, HandleIncoming, GetBus, receiveLongBroadcastMessages, RepostMessageProvider);

            // The claim goes out inside the constructor, so the send delegates and Name must
            // already be usable at this point.
            ClaimAddress();
            this.initialAddressClaimComplete = true;
        }

        /// <summary>
        /// Constructor for Promiscuos Operation.
        /// 
        /// This constructor can be used for situations where the stack 
        /// application needs to listen for long broadcast messages sent 
        /// over the bus.  The CA is created without an address or
        /// a name.
        /// 
        /// It will not send an address claim.
        /// </summary>
        /// <param name="sendMessage">Delegate providing the mechanism for sending a single complete message.</param>
        /// <param name="sendMessages">Delegate providing the mechanism for sending multiple messages simultaneously.</param>
        /// <param name="caBus">The preferred bus over which to connect.</param>
        public J1939ControllerApplication(
            J1939Stack.SendMessageToBusDelegate sendMessage,
            J1939Stack.SendMessagesToBusDelegate sendMessages,
            TargetCANBus caBus,
            J1939Stack.J1939MessageRepostDelegate repostMessageProvider)
        {
            // Promiscuous mode never sets Name, so ClaimAddress and address contention would fail
            // on a null Name if they ran for this CA.
            this.RepostMessageProvider = repostMessageProvider;
            this.receiveLongBroadcastMessages = true;
            this.caBus = caBus;
            StackSendMessage = sendMessage;
            StackSendMessages = sendMessages;
            // SourceAddress is still its default of zero here, and that is the address handed to
            // the manager.
            this.transportProtocolManager = new J1939TransportProtocolManager(this.SourceAddress, SendMessageWrapper, SendMessagesWrapper, HandleIncoming, GetBus, receiveLongBroadcastMessages, RepostMessageProvider);
            // No claim is sent, so both claim flags start false.
            this.initialAddressClaimComplete = false;
            this.addressClaimed = false;
        }

        internal void SetBAMInterPacketSpace(int space)
        {
            if (transportProtocolManager != null)
                transportProtocolManager.SetBAMInterPacketSpace(space);
        }

        public void Shutdown()
        {
            if (transportProtocolManager != null)
                transportProtocolManager.Shutdown();
        }

        /// <summary>
        /// Only clears the flag; nothing is sent on the bus, and a later ClaimAddress sets it
        /// again.
        /// </summary>
        public void VoidAddressClaim()
        {
            addressClaimed = false;
        }

        /// <summary>
        /// Provides the preferred bus.
        /// </summary>
        /// <returns>The target bus of the operation.</returns>
        public TargetCANBus GetBus()
        {
            return caBus;
        }

        /// <summary>
        /// Wrapper for passing the sent message to the outside world for
        /// transmission on the bus.  The CA's target bus and address are
        /// provided in order to maintain strict type safety.
        /// </summary>
        /// <param name="msg">The message to send.</param>
        private void SendMessageWrapper(J1939Message msg)
        {
            // Every outgoing frame carries the CA's current bus and address, so a change to Bus or
            // SourceAddress takes effect on the next send.
            StackSendMessage.Invoke(msg, caBus, SourceAddress);
        }

        /// <summary>
        /// Wrapper for passing the sent messages to the outside world
        /// for transmission on the bus.  The CA's target bus and address
        /// are provided in order to maintain strict type safety.
        /// </summary>
        /// <param name="msg">The messages to send.</param>
        private void SendMessagesWrapper(List<J1939Message> msg)
        {
            StackSendMessages.Invoke(msg, caBus, SourceAddress);
        }

        public bool SilentReceiveLongDirectedMessages
        {
            get { return silentReceiveLongDirectedMessages; }
            set 
            { 
                silentReceiveLongDirectedMessages = value;
                // The value is stored here and also passed to the manager, so both copies stay the
                // same.
                if (transportProtocolManager != null)
                    transportProtocolManager.SilentReceiveLongDirectedMessages = value;
            }
        }

        public TargetCANBus Bus
        {
            get { return caBus; }
            // Sends use caBus, so a new value moves the CA's traffic to that bus straight away.
            set { caBus = value; }
        }

        //! Sets a delegate pointing to a long message event method.
        //! \param listener The long message event method.
        public void ReportLongMessages(J1939Stack.ListenForLongMessagesDelegate listener)
        {
            // Only one listener is held; a later call replaces the earlier one, and nothing here
            // turns reporting off again.
            LongMessageListener = listener;
            longMessageListenerActive = true;
        }

        /// <summary>
        /// Provides a method for testing the "equality" of the claimed name
        /// against another.  If the name provided "wins", the CA will attempt
        /// to claim a new address.
        /// </summary>
        /// <param name="contender">The name with which to compare.</param>
        /// <returns>1, if the contender is lower, or if they are "equal", 0 otherwise.</returns>
        private int HandleAddressContention(J1939Name contender)
        {
            int myResult = 0;
            // A result of 1 means this CA loses: it drops its claim and sends nothing. Any other
            // result re-sends the claim to defend the address.
            if (Name.Compare(ref contender) == 1)
            {
                addressClaimed = false;
                myResult = 1;
            }
            else
                ClaimAddress();
            return myResult;
        }

        /// <summary>
        /// Sends an address claim with the Source Address,
        /// which is assumed to be set before this operation.
        /// </summary>
        public void ClaimAddress()
        {
            // The claim is broadcast to the global address with the serialised Name as its
            // payload, so other nodes can compare names.
            J1939Message msg = new J1939Message();
            msg.PGN = (uint)J1939ParameterGroup.ACL;
            msg.SourceAddress = SourceAddress; // Send the Address Claim on behalf of this CA.
            msg.DestinationAddress = J1939Message.J1939_BROADCAST_ADDRESS;
            msg.Priority = (byte)J1939Constants.DefaultAddressClaimPriority;
            msg.Data = Name.Serialise();
            SendMessageWrapper(msg);
            // The flag is set as soon as the claim is sent, without waiting for an answer; a
            // contending claim later can clear it.
            addressClaimed = true;
        }

        /// <summary>
        /// Sends a message.  This message can be up to 1785 bytes in length.
        /// </summary>
        /// <param name="m"></param>
        /// <param name="attr"></param>
        public void SendMessage(J1939Message m, J1939MessageAttributes attr)
        {
            // Up to 8 bytes fits in a single CAN frame and is sent directly. Anything longer needs
            // the transport protocol.
            if (m.DataLength <= 8)
                SendMessageWrapper(m);
            else
            {
                // When the handler is disabled, a long message is dropped without any error.
                if (longMessageHandlerEnabled)
                {
                    // The sender is overwritten with this CA's address so that transport session
                    // frames match the claimed address.
                    m.SourceAddress = SourceAddress;
                    transportProtocolManager.HandleOutgoing(m, attr);
                }
            }
        }

        /// <summary>
        /// Handles messages received either directly, or from the LMO.
        /// </summary>
        /// <param name="msg">The CAN message that was sent.</param>
        /// <param name="bus">The bus that it was received on.</param>
        public void HandleIncoming(J1939Message msg, TargetCANBus bus)
        {
            // Handle Long Protocol.
            if (msg.DataLength > 8)
            {
                // Long messages here come back already reassembled from the manager. Without a
                // registered listener they are discarded.
                if (longMessageListenerActive)
                {
                    LongMessageListener.Invoke(msg, bus);
                }
            }
            // Do regular message handling.
            else
            switch (msg.PGN)
            {
                // Session control and data frames go to the manager for reassembly. The result
                // returns through this method as a message longer than 8 bytes.
                case (uint)J1939ParameterGroup.TPCM:
                case (uint)J1939ParameterGroup.TPDT:
                    if (longMessageHandlerEnabled)
                        transportProtocolManager.HandleIncoming(msg);
                    break;
                case (uint)J1939ParameterGroup.ACL:
                    // Contention is checked only while this CA holds a claim and the incoming
                    // claim is for the same address.
                    if (addressClaimed && msg.SourceAddress == SourceAddress)
                    {
                        // The claim's data is the contender's serialised name, compared against
                        // this CA's Name.
                        J1939Name contender = new J1939Name(msg.Data, false);
                        HandleAddressContention(contender);
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
