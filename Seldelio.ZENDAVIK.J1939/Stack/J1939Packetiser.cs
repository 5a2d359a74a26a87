using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using Seldelio.ZENDAVIK.J1939.Types;
using Seldelio.ZENDAVIK.Support;

// This class handles the TP (BAM/RTS-CTS sessions)
namespace Seldelio.ZENDAVIK.J1939.Stack
{
    /// <summary>
    /// Provides a mechanism for sessions to reconstruct the original message from 
    /// the TP send session
    /// </summary>
    public class J1939MessageAttributes
    {
        public object ClientLink;
        public ZENDAVIK.Support.Types.TargetCANBus SourceBus;
    }

    public class J1939Packetiser
    {
        #region Constants

        private const int TP_TIMEOUT_T1_ms = 750;       // Originator waits for DT
        private const int TP_TIMEOUT_T2_ms = 1250;      // Receiver delay waiting for data packet
        private const int TP_TIMEOUT_T3_ms = 1250;      // Time between data packets from originator
        private const int TP_TIMEOUT_T4_ms = 1050;      // Time before next CTS is sent

        private const int TP_CTS_EOM_WAIT_TIME_ms = 10;   // Time to wait between CTS messages

        private const int TP_MAX_CTS_RETRIES = 2;       // Number of times to retry sending CTS
        private const int TP_MAX_DATA_RETRIES = 3;      // Number of times to retry when waiting for DT

        private const int TP_CM_MULTIPLEX_DATA_SIZE = 4;
        private const byte TP_CM_PACKETS_PER_SEGMENT_LIMIT = 16;

        private const byte TP_DT_DATA_BYTES_PER_PACKET = 7;
        private const byte TP_DT_PACKET_PAD_DATA = 0xFF;

        #endregion

        #region Public Enumerations
        public enum AbortReason : byte
        {
            AlreadyInConnection = 1,
            NoResources = 2,
            Timeout = 3,
            IllegalCTS = 4,
            MaxRetries = 5
        }
        #endregion

        #region Private Enumerations / Structures

        public enum PacketiserControlIdentifiers
        {
            RTS = 16,
            CTS = 17,
            EOMA = 19,
            Abort = 255,
            BAM = 32
        }

        public enum PacketiserOpMode
        {
            Receive,
            Transmit,
            Zombie
        }

        public enum SessionRunMode
        {
            None,
            P2P,
            Broadcast
        }

        public enum PacketiserTimerMode
        {
            None,
            Data,           // Waiting for Data
            CTS,            // Waiting for CTS
            EOMA,
            WaitForRTS,     // After sending RTS or a segment, time to wait for CTS
        }

        #endregion

        #region Type Instance Variables

        private UInt32 pgn;                         // The packetiser is only concerned with a single PGN

        private byte sendPriority;
        private UInt16 totalMessageSize;
        private byte totalMessagePackets;
        private byte maxPacketsPerSegment;
        private int nextPacket;                     // The expected packet, when transmitting the next packet we send
        private int nextPacketForCTS;               // Used by receiver side, the next packet to issue CTS for.
        private UInt16 bytesReceived;
        private bool sendAuthorised;
        private int bytesSent;
        private SessionRunMode sessionMode;
        private bool sessionInProgress;             // Tx or Rx can have a session in-progress
        private bool zombie;
        private byte packetAuthEnd;
        private int sessionRestartCount;
        private BTimer timer;                       // Used to track T1-T4
        private PacketiserTimerMode timerMode;
        private bool waitingForNextPacketAfterCTS;  // Flags when T2 must recommence after a packet has been received
        private int ctsRetriesRemaining;            // A count of the number of times we can retry sending a CTS
        private int dataRetriesRemaining;           // A count of the number of times we can retry receiving a data packet
        private bool receiveLongBroadcastMessages;
        private bool preventTransmit;
        private bool efficientSendMode;             // Boosts sent throughput

        public Byte PartnerAddress { get; set; }    // In Rx mode, client, in Tx mode, server
        public PacketiserOpMode PacketiserMode { get; set; }
        public Byte LocalAddress { get; set; }
        private J1939Message longMessage;
        private LockHolder lockHolder;
        private readonly object sessionLock = new object();    // Held while lockHolder names the holder
        private ManualResetEvent control;
        private int bamInterPacketSpace;

        #endregion

        #region Private Instance Variables / Delegates
        public bool Zombie { get { return zombie; } set { zombie = value; } }
        private J1939Stack.SendMessageDelegate stackSendMessage;
        private J1939Stack.SendMessagesDelegate StackSendMessages;
        private J1939ControllerApplication.PostReconstructedMessageDelegate reconstructedMessageHandler;
        private J1939ControllerApplication.GetTargetBusDelegate GetTargetBus;
        private J1939MessageAttributes attr;
        private bool reposted;
        private J1939Stack.J1939MessageRepostDelegate RepostMessage;
        #endregion

        #region Public Properties

        /// <summary>
        /// Is the packetiser still running a connection
        /// </summary>
        public bool IsInSession
        {
            get { return sessionInProgress; }
        }

        #endregion

        #region Enumerations

        /// <summary>
        /// Used to manage the locking of functions to prevent re-entrant behaviour.
        /// </summary>
        enum LockHolder
        {
            None,
            ProcessCTS,
            TimerHandler,
            StartNewSessionRx,
            StartNewSessionTx,
            ServicePacketiser,
            ProcessEOMA,
            AcceptData,
            ProcessAbort
        }
        #endregion

        #region Constructor

        public J1939Packetiser(
            PacketiserOpMode mode,
            Byte partnerAddress,
            Byte localAddress,
            J1939Stack.SendMessageDelegate sendMessage,
            J1939Stack.SendMessagesDelegate sendMessages,
            J1939ControllerApplication.PostReconstructedMessageDelegate reconMsgHandler,
            J1939ControllerApplication.GetTargetBusDelegate getTargetBus,
            bool receiveLongBroadcastMessages,
            J1939Stack.J1939MessageRepostDelegate repostMessageProvider)
        {
            this.RepostMessage = repostMessageProvider;
            this.PacketiserMode = mode;
            this.PartnerAddress = partnerAddress;
            this.LocalAddress = localAddress;
            this.stackSendMessage = sendMessage;
            this.StackSendMessages = sendMessages;
            this.sessionInProgress = false;
            this.zombie = false;
            this.timer = new BTimer(ZENDAVIK.Support.BTimer.PacketiserTimerMode.Regular, TimerHandler);
            this.sessionRestartCount = 0;
            this.timerMode = PacketiserTimerMode.None;
            this.waitingForNextPacketAfterCTS = false;
            this.reconstructedMessageHandler = reconMsgHandler;
            this.GetTargetBus = getTargetBus;
            this.receiveLongBroadcastMessages = receiveLongBroadcastMessages;
            this.lockHolder = LockHolder.None;
            this.control = new ManualResetEvent(false);
            this.reposted = false;
        }
        #endregion

        #region BAM methods
        internal void SetBAMInterPacketSpace(int space)
        {
            this.bamInterPacketSpace = space;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Prevent the packetiser from transmitting connection management messages.
        /// </summary>
        public bool PreventTransmit
        {
            get { return preventTransmit; }
            set { preventTransmit = value; }
        }


        /// <summary>
        /// Handles the T1-T4 timer events.
        /// </summary>
        private void TimerHandler()
        {
            lock (sessionLock)
            {
                lockHolder = LockHolder.TimerHandler;
                if (longMessage != null)
                {
                    switch (timerMode)
                    {
                        case PacketiserTimerMode.CTS:
                            if (this.sessionMode == SessionRunMode.P2P)
                            {
                                if (ctsRetriesRemaining > 0)
                                {
                                    SendCTS(false);                 // Restate next packet expectation
                                    ctsRetriesRemaining--;
                                    timerMode = PacketiserTimerMode.CTS;
                                    timer.Arm(TP_TIMEOUT_T2_ms);
                                    waitingForNextPacketAfterCTS = true;
                                }
                                else
                                {
                                    QueueForDeletion();  // Session will be deleted on next Service
                                    this.SendAbort(AbortReason.MaxRetries);
                                }
                            }
                            else
                            {
                                QueueForDeletion();
                            }
                            break;
                        case PacketiserTimerMode.Data:
                            if ((this.sessionMode == SessionRunMode.P2P) && (this.sessionInProgress))
                            {
                                if (dataRetriesRemaining > 0)
                                {
                                    SendCTS(false);
                                    timerMode = PacketiserTimerMode.CTS;
                                    timer.Arm(TP_TIMEOUT_T2_ms);
                                    waitingForNextPacketAfterCTS = true;
                                    dataRetriesRemaining--;
                                }
                                else
                                {
                                    QueueForDeletion();  // Session will be deleted on next Service
                                    SendAbort(AbortReason.Timeout);
                                }

                            }
                            else
                            {
                                QueueForDeletion();
                            }

                            break;
                        case PacketiserTimerMode.EOMA:
                            this.ParkHandler();
                            break;
                        case PacketiserTimerMode.WaitForRTS:
                            this.ParkHandler();
                            break;
                    }
                }
                lockHolder = LockHolder.None;
            }
        }

        private void QueueForDeletion()
        {
            this.sessionInProgress = false;
            this.sessionMode = SessionRunMode.None;
            this.zombie = true; // Service will kill this
            this.timerMode = PacketiserTimerMode.None;
            this.timer.Disarm();
            this.PacketiserMode = PacketiserOpMode.Zombie;
            this.longMessage = null;
            control.Set();
        }

        private void ParkHandler()
        {
            this.timerMode = PacketiserTimerMode.None;
            this.timer.Disarm();
            this.longMessage = null;
            this.zombie = true;
            this.sessionInProgress = false;
            control.Set();
        }

        /// <summary>
        /// When an abort is sent, the session is deleted by the receiver 
        /// </summary>
        private void SendAbort(AbortReason reason)
        {
            byte[] extra = new byte[] { (byte)reason, 0xFF, 0xFF, 0xFF };
            SendConnectionManagementMessage(PacketiserControlIdentifiers.Abort, extra.ToList());
        }

        /// <summary>
        /// PGN is in the last 3 bytes of the message encoded LSB first
        /// </summary>
        private UInt32 PGNFromConnectionManagementMsg(ref J1939Message msg)
        {
            return ((UInt32)msg.Data[5] + ((UInt32)(msg.Data[6]) << 8) + ((UInt32)(msg.Data[7]) << 16));
        }

        /// <summary>
        /// This sends a RTS-IDt type message,
        /// </summary>
        private void SendConnectionManagementMessage(PacketiserControlIdentifiers control, List<Byte> data)
        {
            J1939Message msg = new J1939Message()
            {
                PGN = 0xEC00,
                SourceAddress = this.LocalAddress,
                DestinationAddress = this.PartnerAddress,
                Priority = this.sendPriority,
                Data = new List<Byte>()
            };
            msg.Data.Add((byte)control);
            msg.Data.AddRange(data);
            msg.Data.Add((byte)(this.pgn & 0xFF));
            msg.Data.Add((byte)((this.pgn >> 8) & 0xFF));
            msg.Data.Add((byte)((this.pgn >> 16) & 0xFF));
            if (!this.preventTransmit)
            {
                stackSendMessage(msg);
            }
        }

        /// <summary>
        /// Sends a CTS mesage, of the nextPacket of message.
        /// </summary>
        private void SendCTS(bool expected)
        {
            Byte packetsRequested = 0;

            if (expected)
            {
                packetsRequested = (Byte)Math.Min(TP_CM_PACKETS_PER_SEGMENT_LIMIT, Math.Min(this.totalMessagePackets - nextPacket + 1, this.maxPacketsPerSegment));
                nextPacketForCTS = (Byte)(nextPacket + packetsRequested);
            }
            else // Unexpected, right packet during reception, we send out last packet requested. Wrong, we hope next right one will appear and save us.
            {
                packetsRequested = (Byte)(nextPacketForCTS - nextPacket); 
            }

			byte[] extra = new byte[] { packetsRequested, (Byte)nextPacket, 0xFF, 0xFF };
            SendConnectionManagementMessage(PacketiserControlIdentifiers.CTS, extra.ToList());
        }

        /// <summary>
        /// Sends an RTS in response to a request by the Application to send a message of this PGN to this partner
        /// </summary>
        private void SendRTS()
        {
            byte[] extra = new byte[] { 
                (Byte)(this.totalMessageSize & 0xFF), 
                (Byte)((this.totalMessageSize >> 8) & 0xFF), 
                this.totalMessagePackets, 
                this.maxPacketsPerSegment 
            };
            SendConnectionManagementMessage(PacketiserControlIdentifiers.RTS, extra.ToList());
        }

        private void SendEOMA()
        {
            byte[] data = new byte[] { 
                (Byte)(this.totalMessageSize & 0xFF), 
                (Byte)((this.totalMessageSize >> 8) & 0xFF), 
                this.totalMessagePackets,
                0xFF
            };
            SendConnectionManagementMessage(PacketiserControlIdentifiers.EOMA, data.ToList());
        }

        private void SendBAM()
        {
            byte[] data = new byte[] { 
                (Byte)(this.totalMessageSize & 0xFF), 
                (Byte)((this.totalMessageSize >> 8) & 0xFF), 
                this.totalMessagePackets,
                0xFF
            };
            SendConnectionManagementMessage(PacketiserControlIdentifiers.BAM, data.ToList());
        }

        /// <summary>
        /// Starts a new session
        /// </summary>
        public void StartNewSession(J1939Message msg, J1939MessageAttributes attr, bool efficientSendMode)
        {
            this.zombie = false;

            switch (this.PacketiserMode)
            {
                case PacketiserOpMode.Receive:
                    this.pgn = PGNFromConnectionManagementMsg(ref msg);
                    this.sessionMode = msg.DestinationAddress == 0xFF ? SessionRunMode.Broadcast : SessionRunMode.P2P;
                    this.PartnerAddress = msg.SourceAddress;
                    this.sendPriority = msg.Priority;
                    this.totalMessageSize = (UInt16)(msg.Data[1] + (msg.Data[2] << 8));
                    this.totalMessagePackets = msg.Data[3];
                    this.maxPacketsPerSegment = msg.Data[4];
                    this.bytesReceived = 0;
                    this.ctsRetriesRemaining = TP_MAX_CTS_RETRIES;
                    this.dataRetriesRemaining = TP_MAX_DATA_RETRIES;
                    this.attr = attr;
                    this.reposted = false;

                    // Surrender the longMessage as soon as possible.
                    lock (sessionLock)
                    {
                        this.lockHolder = LockHolder.StartNewSessionRx;
                        // Reset message
                        this.longMessage = new J1939Message()
                        {
                            PGN = pgn,
                            DestinationAddress = msg.DestinationAddress,
                            SourceAddress = msg.SourceAddress,
                            Data = new List<byte>(totalMessageSize),
                            Priority = msg.Priority
                        };
                        this.lockHolder = LockHolder.None;
                    }

                    this.nextPacket = 1;

                    // If we are P2P, we have to issue an initial CTS
                    if (this.sessionMode == SessionRunMode.P2P)
                    {
                        SendCTS(true);
                        timerMode = PacketiserTimerMode.CTS;
                        timer.Arm(TP_TIMEOUT_T2_ms);
                        waitingForNextPacketAfterCTS = true;    // Wait for Data Packet before processing timer.
                    }

                    this.sessionInProgress = true;
                    break;
                case PacketiserOpMode.Transmit:
                    lock (sessionLock)
                    {
                        this.lockHolder = LockHolder.StartNewSessionTx;
                        this.longMessage = msg;
                        this.pgn = this.longMessage.PGN;

                        // Set the mode
                        switch (this.longMessage.LongMessageSendMode)
                        {
                            case J1939Message.HowToSend.BAM:
                                this.sessionMode = SessionRunMode.Broadcast;
                                break;
                            case J1939Message.HowToSend.TPCM:
                                this.sessionMode = this.longMessage.DestinationAddress == 0xFF ? SessionRunMode.Broadcast : SessionRunMode.P2P;
                                break;
                        }

                        this.totalMessageSize = (UInt16)this.longMessage.DataLength;
                        this.PartnerAddress = this.longMessage.DestinationAddress;
                        this.sendPriority = this.longMessage.Priority;
                        this.maxPacketsPerSegment = TP_CM_PACKETS_PER_SEGMENT_LIMIT;
                        this.bytesSent = 0;
                        this.nextPacket = 1;
                        this.sendAuthorised = false;
                        this.efficientSendMode = efficientSendMode;
                        this.attr = attr;
                        this.reposted = false;

                        // Calculate number of packets required, the number above may not be evenly divisible by 7
                        this.totalMessagePackets = (byte)(this.totalMessageSize / TP_DT_DATA_BYTES_PER_PACKET);
                        if (this.totalMessageSize % TP_DT_DATA_BYTES_PER_PACKET > 0)
                        {
                            this.totalMessagePackets++;
                        }

                        // Issue an RTS
                        if (this.sessionMode == SessionRunMode.P2P)
                        {
                            SendRTS();
                            this.timerMode = PacketiserTimerMode.WaitForRTS;
                            this.timer.Arm(TP_TIMEOUT_T3_ms);
                        }
                        else if (this.sessionMode == SessionRunMode.Broadcast)
                        {
                            this.SendBAM();
                        }

                        this.sessionInProgress = true;
                        this.lockHolder = LockHolder.None;
                    }
                    break;
            }
        }

        /// <summary>
        /// Handles a CTS sent by another ECU. 
        /// This begins (or restarts) packet transmission of the message being sent.
        /// </summary>
        public void ProcessCTS(J1939Message msg)
        {
            lock (sessionLock)
            {
                lockHolder = LockHolder.ProcessCTS;
                if ((pgn == PGNFromConnectionManagementMsg(ref msg)) && (this.PartnerAddress == msg.SourceAddress))
                {

                    if (timerMode == PacketiserTimerMode.WaitForRTS)
                    {
                        timer.Disarm();
                    }

                    maxPacketsPerSegment = Math.Min(msg.Data[1], totalMessagePackets);

                    // Next packet optimisation, if we need to adjust the nextPacket back, then redo the bytes sent count
                    // so that the virtual send can performs correctly.
                    if (nextPacket != msg.Data[2])
                    {
                        nextPacket = msg.Data[2];
                        bytesSent = (nextPacket - 1) * TP_DT_DATA_BYTES_PER_PACKET;
                    }
                    packetAuthEnd = (byte)(nextPacket + maxPacketsPerSegment - 1);

                    if ((nextPacket >= 1) && (nextPacket <= totalMessagePackets))      // If this is not true, then the CTS is wrong
                    {
                        // A CTS for 0 packets holds the connection open until the next CTS (T4)
                        sendAuthorised = maxPacketsPerSegment > 0;
                        if (!sendAuthorised)
                        {
                            timerMode = PacketiserTimerMode.WaitForRTS;
                            timer.Arm(TP_TIMEOUT_T4_ms);
                        }
                    }

                    control.Set();
                }
                lockHolder = LockHolder.None;
            }
        }

        /// <summary>
        /// Parks this packetiser
        /// </summary>
        public void ProcessEOMA(J1939Message msg)
        {
            if (longMessage != null)
            {
                try
                {
                    lock (sessionLock)
                    {
                        lockHolder = LockHolder.ProcessEOMA;
                        J1939Message resendMessage = null; ;

                        if (!reposted)
                        {
                            resendMessage = new J1939Message(this.longMessage);
                            this.reposted = true;
                        }
                        if ((pgn == PGNFromConnectionManagementMsg(ref msg)) && (this.PartnerAddress == msg.SourceAddress))
                        {
                            // If this is the right EOMA (everything went OK
                            this.ParkHandler();
                            if (resendMessage != null)
                            {
                                this.RepostMessage(resendMessage, attr);
                            }
                            this.control.Set();
                        }
                        lockHolder = LockHolder.None;
                    }
                }
                catch
                {
                    // Ignore cross thread exceptions
                }
            }
        }

        public void ProcessAbort(J1939Message msg)
        {
            lock (sessionLock)
            {
                lockHolder = LockHolder.ProcessAbort;
                this.QueueForDeletion();
                this.control.Set();
                lockHolder = LockHolder.None;
            }
        }

        /// <summary>
        /// Accepts a data packet for reconstruction
        /// </summary>
        public void AcceptData(J1939Message msg)
        {
            lock (sessionLock)
            {
                lockHolder = LockHolder.AcceptData;
                // Filtered on source address only, so don't need to refilter here, destination has already been verified
                if (this.longMessage != null)
                    if (this.sessionInProgress)
                        if (msg.SourceAddress == this.PartnerAddress)
                            if ((msg.Data != null) && (msg.Data.Count > 0))
                            if (!this.zombie)
                            {
                                // All OK so far
                                byte packetNumber = msg.Data[0];

                                if ((timerMode == PacketiserTimerMode.Data) ||
                                    ((timerMode == PacketiserTimerMode.CTS) && waitingForNextPacketAfterCTS))
                                {
                                    timer.Disarm();
                                    waitingForNextPacketAfterCTS = false;
                                }

                                // receive
                                if (packetNumber == nextPacket)
                                {
                                    dataRetriesRemaining = TP_MAX_DATA_RETRIES;

                                    int remainingBytes = Math.Max(0, totalMessageSize - bytesReceived);
                                    Byte DataToAdd = (Byte)Math.Min(Math.Min(TP_DT_DATA_BYTES_PER_PACKET, msg.Data.Count - 1), remainingBytes);
                                    this.longMessage.Data.AddRange(msg.Data.GetRange(1, DataToAdd));
                                    bytesReceived += DataToAdd;
                                    nextPacket++;

                                    if (packetNumber == totalMessagePackets)
                                    {
                                        this.timer.Disarm();
                                        // issue EOMA/Delivered
                                        if (this.sessionMode == SessionRunMode.P2P)
                                        {
                                            // Send EOMA
                                            SendEOMA();
                                        }
                                        // Message successfully reconstructed, now give to client
                                        // Get the target ECU side channel
                                        reconstructedMessageHandler(longMessage, GetTargetBus());

                                        QueueForDeletion(); // Mark this session as dead at next convenient point in time
                                    }
                                    else // not the last packet
                                    {
                                        // Examine whether a CTS is required
                                        if ((nextPacket == nextPacketForCTS) && (this.sessionMode == SessionRunMode.P2P))
                                        {
                                            SendCTS(true);

                                            timerMode = PacketiserTimerMode.CTS;
                                            timer.Arm(TP_TIMEOUT_T2_ms);
                                            waitingForNextPacketAfterCTS = true; // Wait for the next packet after CTS
                                        }
                                        else
                                        {
                                            timerMode = PacketiserTimerMode.Data;
                                            timer.Arm(TP_TIMEOUT_T1_ms);
                                        }
                                    }
                                }
                                else // CTS handling
                                {
                                    if (this.sessionMode == SessionRunMode.P2P)
                                    {
                                        SendCTS(false);

                                        timerMode = PacketiserTimerMode.CTS;
                                        timer.Arm(TP_TIMEOUT_T2_ms);
                                        waitingForNextPacketAfterCTS = true; // Wait for the next packet after CTS
                                    }
                                    else
                                    {
                                        QueueForDeletion();
                                    }
                                }
                            }
                lockHolder = LockHolder.None;
            }
        }

        /// <summary>
        /// Sends a data packet, either immediately it is requested or when permission arrives
        /// via the CTS.
        /// </summary>
        private J1939Message SendDataPacket(byte packetNumber, List<byte> packetData, byte packetLen, bool virtualSend)
        {
            if (packetLen <= TP_DT_DATA_BYTES_PER_PACKET)
            {
                J1939Message msg = new J1939Message()
                {
                    PGN = 0xEB00,
                    SourceAddress = this.LocalAddress,
                    DestinationAddress = this.PartnerAddress,
                    Priority = this.sendPriority
                };
                msg.Data = new List<byte> { packetNumber };
                msg.Data.AddRange(packetData);
                packetLen++; // data plus number

                // Pad out remainder of packet
                for (byte padding = 0; padding < (8 - packetLen); padding++)
                {
                    msg.Data.Add(TP_DT_PACKET_PAD_DATA);
                }

                if (virtualSend)
                {
                    return msg;
                }
                else
                {
                    stackSendMessage(msg);
                }
            }
            return null;
        }

        /// <summary>
        /// Called every so often. This is the main loop of the packetiser.
        /// </summary>
        public void ServicePacketiser()
        {
            while (IsInSession && (longMessage != null))
            {
                if (this.sessionMode == SessionRunMode.P2P)
                {
                    control.WaitOne();
                }

                lock (sessionLock)
                {
                    lockHolder = LockHolder.ServicePacketiser;
                    if (!this.sessionInProgress)
                    {
                        lockHolder = LockHolder.None;
                        return;
                    }
                    else if (this.PacketiserMode != PacketiserOpMode.Transmit) // Check this doesn't mean it's a zombie
                    {
                        lockHolder = LockHolder.None;
                        return;
                    }
                    else if (this.longMessage == null)
                    {
                        lockHolder = LockHolder.None;
                        return;
                    }
                    else if (this.sessionMode == SessionRunMode.P2P)           // We do individual sends of P2P messages versus broadcast ones
                    {
                        if (sendAuthorised)   // There is an opportunity to send messages. Can't use nextPacket <= packetAuthEnd as that will not be right after CTS movement
                        {
                            List<J1939Message> virtualSends = new List<J1939Message>();

                            if (packetAuthEnd > 0)
                            {

                                do
                                {
                                    // Data Packet Construction
                                    List<byte> packettedData = new List<byte>();
                                    UInt16 dataToSend;

                                    dataToSend = (UInt16)((this.nextPacket - 1) * TP_DT_DATA_BYTES_PER_PACKET);
                                    byte bytesToSend = (byte)Math.Min(TP_DT_DATA_BYTES_PER_PACKET, this.totalMessageSize - dataToSend);

                                    packettedData.AddRange(this.longMessage.Data.GetRange((int)dataToSend, bytesToSend));
                                    bytesSent += bytesToSend;

                                    byte packetNumber = (byte)nextPacket;
                                    nextPacket++;

                                    if (this.efficientSendMode)
                                    {
                                        virtualSends.Add(SendDataPacket(packetNumber, packettedData, bytesToSend, true));
                                    }
                                    else
                                    {
                                        SendDataPacket(packetNumber, packettedData, bytesToSend, false);
                                    }

                                    // Time to do a EOMA?
                                    if (nextPacket > totalMessagePackets)
                                    {
                                        this.timerMode = PacketiserTimerMode.EOMA;
                                        timer.Arm(TP_TIMEOUT_T3_ms);
                                        this.sendAuthorised = false;
                                        control.Reset();
                                    }
                                    else if (nextPacket > packetAuthEnd)
                                    {
                                        // The next CTS must come within T3, else the session is parked.
                                        this.timerMode = PacketiserTimerMode.WaitForRTS;
                                        timer.Arm(TP_TIMEOUT_T3_ms);
                                        this.sendAuthorised = false;
                                        control.Reset();
                                    }


                                    // Do the message send when the virtual messages list gets to a sensible size
                                    if (this.efficientSendMode && (virtualSends.Count >= 20))
                                    {
                                        this.StackSendMessages(virtualSends);
                                        virtualSends.Clear();
                                    }
                                }
                                while (this.efficientSendMode && sendAuthorised && (nextPacket <= packetAuthEnd));

                                // If there are any messages left to send, send them
                                if (this.efficientSendMode && (virtualSends.Count > 0))
                                {
                                    // Send down stack
                                    this.StackSendMessages(virtualSends);
                                }

                            }
                            else // restart
                            {
                                this.ParkHandler();
                            }
                        }
                        else // let recipient catch up
                        {
                            System.Threading.Thread.Sleep(TP_CTS_EOM_WAIT_TIME_ms);
                        }
                    }
                    else if (this.sessionMode == SessionRunMode.Broadcast)
                    {
                        if (nextPacket > this.totalMessagePackets)
                        {
                            J1939Message resendMessage = null;
                            if (!this.reposted)
                            {
                                resendMessage = new J1939Message(this.longMessage);
                            }

                            ParkHandler();      // Not parked forever, but for now (we will be deleted out of here)
                            if (!this.reposted)
                            {
                                this.RepostMessage(resendMessage, attr); // Indicate the client may want to send the message again
                                this.reposted = true;
                            }
                        }
                        else
                        {
                            // Data Packet Construction
                            List<byte> packettedData = new List<byte>();
                            UInt16 dataToSend;

                            dataToSend = (UInt16)((this.nextPacket - 1) * TP_DT_DATA_BYTES_PER_PACKET);
                            byte bytesToSend = (byte)Math.Min(TP_DT_DATA_BYTES_PER_PACKET, this.totalMessageSize - dataToSend);

                            packettedData.AddRange(this.longMessage.Data.GetRange((int)dataToSend, bytesToSend));
                            bytesSent += bytesToSend;

                            byte packetNumber = (byte)nextPacket;
                            nextPacket++;

                            SendDataPacket(packetNumber, packettedData, bytesToSend, false);

                            System.Threading.Thread.Sleep(this.bamInterPacketSpace);
                        }
                    }

                    lockHolder = LockHolder.None;
                }
                Thread.Yield();
            }
        }
        #endregion
    }
}
