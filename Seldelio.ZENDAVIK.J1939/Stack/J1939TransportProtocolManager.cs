using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Seldelio.ZENDAVIK.J1939.Types;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.Support.Collections;
using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.J1939.Stack
{
    public class J1939TransportProtocolManager
    {
        #region constant
        const int SEND_QUEUE_THREAD_PERIOD_ms = 100;
        #endregion

        #region property
        public byte SourceAddress { get; set; }
        #endregion

        #region member
        /// <summary>
        /// This holds one receive packetiser per partner address, and each is looked up by mode and
        /// source address.
        /// </summary>
        private List<J1939Packetiser> reconstructionPacketisers;
        /// <summary>
        /// A single transmit packetiser serves every outgoing long message, so sessions run one at
        /// a time from the send queue.
        /// </summary>
        private J1939Packetiser deconstructionPacketiser;
        private FixedSizeQueue<J1939MessageQueueObject> longMessageSendQueue;

        private J1939Stack.SendMessageDelegate stackSendMessage;
        private J1939Stack.SendMessagesDelegate StackSendMessages;
        private J1939ControllerApplication.PostReconstructedMessageDelegate reconstructedMessageHandler;

        private class J1939MessageQueueObject
        {
            public J1939Message Msg;
            public J1939MessageAttributes Attr;
            internal J1939MessageQueueObject()
            {
                // Every queued entry gets its own Guid, so two entries carrying the same message
                // can still be told apart.
                Uid = Guid.NewGuid();
            }

            public Guid Uid;
        }
        #endregion

        #region signal
        CancellationTokenSource serviceThreadCancellationSource;
        ManualResetEvent transmitQueueSemaphore;
        #endregion

        #region function
        J1939ControllerApplication.GetTargetBusDelegate GetTargetBus;
        private bool receiveLongBroadcastMessages;
        private bool silentReceiveLongDirectedMessages;
        #endregion

        #region private
        private bool shutdownRequested;
        private J1939Stack.J1939MessageRepostDelegate RepostMessageProvider;
        #endregion

        #region test variable
        Stopwatch globalTime;
        #endregion

        public J1939TransportProtocolManager(byte sourceAddress, J1939Stack.SendMessageDelegate sendMessage, J1939Stack.SendMessagesDelegate sendMessages, 
            J1939ControllerApplication.PostReconstructedMessageDelegate reconMsgHandler, J1939ControllerApplication.GetTargetBusDelegate getTargetBus,
            bool receiveLongBroadcastMessages, J1939Stack.J1939MessageRepostDelegate repostMessageProvider)
        {
            globalTime = new Stopwatch();
            globalTime.Start();
            serviceThreadCancellationSource = new CancellationTokenSource();

            RepostMessageProvider = repostMessageProvider;
            this.receiveLongBroadcastMessages = receiveLongBroadcastMessages;
            shutdownRequested = false;
            SourceAddress = sourceAddress;
            stackSendMessage = sendMessage;
            StackSendMessages = sendMessages;
            GetTargetBus = getTargetBus;
            reconstructionPacketisers = new List<J1939Packetiser>();
            // Partner address 0 is only the starting value; CTS and EOMA frames are accepted only
            // when they come from the packetiser's current partner.
            deconstructionPacketiser = new J1939Packetiser(J1939Packetiser.PacketiserOpMode.Transmit,0,SourceAddress, 
                stackSendMessage, StackSendMessages, HandleLongIncoming, GetTargetBus, this.receiveLongBroadcastMessages, RepostMessageProvider);
            longMessageSendQueue = new FixedSizeQueue<J1939MessageQueueObject>();
            reconstructedMessageHandler = reconMsgHandler;
            transmitQueueSemaphore = new ManualResetEvent(false);

            // The send thread starts inside the constructor, so the queue is already being
            // serviced before the constructor returns.
            startServiceThread();
        }

        internal void SetBAMInterPacketSpace(int space)
        {
            deconstructionPacketiser.SetBAMInterPacketSpace(space);
        }

        public void Shutdown()
        {
            shutdownRequested = true;
            // Setting the event wakes the send thread at once, so it sees the shutdown flag
            // without waiting out its period.
            transmitQueueSemaphore.Set();
            serviceThreadCancellationSource.Cancel();
        }

        private J1939Packetiser FindPacketiser(J1939Packetiser.PacketiserOpMode mode, byte sourceAddress, bool createIfNotFound)
        {
            lock (reconstructionPacketisers)
            {
                // SingleOrDefault throws if two packetisers share a mode and partner address;
                // creating them under this lock keeps that from happening.
                var packetiser =
                    reconstructionPacketisers.SingleOrDefault(x => x.PacketiserMode == mode && x.PartnerAddress == sourceAddress);
                if (packetiser == null && createIfNotFound)
                {
                    packetiser = new J1939Packetiser(mode,
                        sourceAddress, SourceAddress, stackSendMessage, 
                        StackSendMessages, HandleLongIncoming,
                        GetTargetBus, receiveLongBroadcastMessages, RepostMessageProvider);
                    // A silent (dummy) receiver only listens: it has no address of its own to answer from
                    packetiser.PreventTransmit = silentReceiveLongDirectedMessages;
                    reconstructionPacketisers.Add(packetiser);
                }

                return packetiser;
            }
        }

        public bool SilentReceiveLongDirectedMessages
        {
            get => this.silentReceiveLongDirectedMessages;
            set => this.silentReceiveLongDirectedMessages = value;
        }

        private void HandleLongIncoming(J1939Message msg, TargetCANBus bus)
        {
            reconstructedMessageHandler(msg, bus);
        }

        /// <summary>Typically, this function will be called by the J1939Stack when an incoming packet which relates to
        /// the transport protocols is detected. </summary>
	    /// <param name="msg">The message from the reader which processes incoming messages. It shouldn't matter if other data is
	    /// in the message as the TP will interpret that data as it requests. </param>
        /// <remarks>
        /// This function is an event handler invoked synchronously from processMessages() function.
        /// This receive TP message handler function should not be concerned with responding to a request for
        /// PGN ack because the J1939Stack is responding to that message. It's logically far simpler for us to let the
	    /// J1939 Stack respond to the Request for PGN since it knows all we.
        ///
        /// Special note about J1939-21 6.10.2.2b: Sending the EOMA message indicates that the receiver of the long message understands it.
        /// Only send the PGN 60,160 or receive a PGN 60,160 with CM = 0xFF. If there are missing packets then the CTS will take
        /// care of a resend of the rest of the data.
        /// </remarks>
        public void HandleIncoming(J1939Message msg)
        {
            
            // TP.CM and TP.DT frames always carry 8 data bytes, so shorter frames are skipped
            // here, but zombie cleanup still runs for them.
            if (msg.DataLength == 8)
            {
                switch (msg.PGN)
                {
                    case 60160: // data transfer pg = 0xEB00
                    {
                        // Data that arrives with no session open is dropped, because no packetiser
                        // is created for it.
                        J1939Packetiser packetiser = FindPacketiser(J1939Packetiser.PacketiserOpMode.Receive, msg.SourceAddress, false);
                        packetiser?.AcceptData(msg);
                    }
                        break;

                    case 60416: // transport protocol - centralised management pg = 0xEC00
                        switch (msg.Data[0])//control byte
                        {
                            case 18:
                                //request to send only valid if local sa is dest and CTS just restarts the transmit anyway
                                break;
                            case 16: // RTS connection management control byte
                                // An RTS from the global address 255 is ignored, since a
                                // connection needs a specific sender to answer.
                                if (msg.SourceAddress != 255)
                                {
                                    J1939Packetiser packetiser = FindPacketiser(J1939Packetiser.PacketiserOpMode.Receive, msg.SourceAddress, true);
                                    packetiser?.StartNewSession(msg, new J1939MessageAttributes(), false);
                                }
                                break;
                            case 32: // BAM cm = 0x20
                                // A BAM is only reassembled when this application accepts
                                // broadcast long messages and the frame is sent to the global
                                // address.
                                if (receiveLongBroadcastMessages && msg.DestinationAddress == 255)
                                {
                                    J1939Packetiser packetiser = FindPacketiser(J1939Packetiser.PacketiserOpMode.Receive, msg.SourceAddress, true);
                                    packetiser?.StartNewSession(msg,new J1939MessageAttributes(), false);
                                }
                                break;
                            case 17: //CTS connection management control byte
                                if (deconstructionPacketiser.PartnerAddress == msg.SourceAddress)
                                {
                                    deconstructionPacketiser.ProcessCTS(msg);
                                }
                                break;
                            case 19: //EOMA connection management control byte
                                if (deconstructionPacketiser.PartnerAddress == msg.SourceAddress)
                                {
                                    deconstructionPacketiser.ProcessEOMA(msg);
                                }
                                break;
                            case 255://abort
                            {
                                J1939Packetiser packetiser = FindPacketiser(J1939Packetiser.PacketiserOpMode.Receive, msg.SourceAddress, false);
                                packetiser?.ProcessAbort(msg);
                            }
                                break;
                        }

                        break;
                }
            }

            // remove any packetisers which are marked as zombies.
            var zombiePackets = new List<J1939Packetiser>();
            // This reads and changes the list without taking the lock that FindPacketiser uses.
            foreach (J1939Packetiser packetiser in reconstructionPacketisers.Where(p => p.Zombie))
            {
                zombiePackets.Add(packetiser);
            }

            foreach (J1939Packetiser packetiser in zombiePackets)
            {
                reconstructionPacketisers.Remove(packetiser);
            }
        }

        private void SendQueueProcessor()
        {
            Guid threadId = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo
            {
                ManagedThreadId = Thread.CurrentThread.ManagedThreadId,
                HostingFunction = "J1939 send queue processor thread"
            });

            while (!shutdownRequested)
            {
                // Waits at most 100 ms, so a queued message is picked up even if the wake-up
                // signal was missed.
                transmitQueueSemaphore.WaitOne(SEND_QUEUE_THREAD_PERIOD_ms);
                J1939MessageQueueObject queueObject = longMessageSendQueue.Dequeue();
                if (queueObject != null && (object)queueObject.Msg != null)
                {
                    // Each session runs to completion on this thread before the next entry is
                    // taken from the queue.
                    deconstructionPacketiser.StartNewSession(queueObject.Msg, queueObject.Attr, false);
                    deconstructionPacketiser.ServicePacketiser();
                }
                else
                {
                    // The event is reset only when the queue is found empty, so a burst of sends
                    // is drained without any waiting between entries.
                    transmitQueueSemaphore.Reset();
                }
            }

            ThreadTracker.MarkStopped(threadId);
        }

        /// <summary>starts a maintanence thread for the service functions</summary>
        private void startServiceThread()
        {
            // Long running: the loop holds its thread for the manager's life, and each CA has one,
            // so it must not take a thread pool thread.
            Task.Factory.StartNew(SendQueueProcessor, serviceThreadCancellationSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>This function allows an application to post a message that is intended to be send through the TP 
        /// rules but needs to be put into a queue to be processed if there's already a session in progress.</summary>
        /// <param name="msg">Compiled long-sized message to send</param>
        /// <remarks>This function and HandleOutgoing because they are similar functionality. It deals with when a TP session needs to be 
        /// queued for transmit.</remarks>
        public void HandleOutgoing(J1939Message msg, J1939MessageAttributes attr)
        {
            // Silent receive-only applications never transmit long messages, so their sends are
            // dropped here.
            if (!silentReceiveLongDirectedMessages)
            {
                J1939MessageQueueObject queueObject = new J1939MessageQueueObject { Msg = msg, Attr = attr };
                longMessageSendQueue.Enqueue(queueObject);
                transmitQueueSemaphore.Set();
            }
        }
    }
}
