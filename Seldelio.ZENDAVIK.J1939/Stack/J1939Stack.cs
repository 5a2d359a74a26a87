using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Seldelio.ZENDAVIK.CAN.Types;
using Seldelio.ZENDAVIK.J1939.Types;
using Seldelio.ZENDAVIK.Support.Collections;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.J1939.Stack
{
    /// <summary>This class manages sender (locally hosted) processes and destination (global broadcast destination) addressed messages.
    /// This is the interface to the J1939 message stack.</summary>
    public class J1939Stack
    {
        /// <summary>
        /// Identifies one hosted controller application by its stack id, its bus and the source
        /// address it currently holds.
        /// </summary>
        public class UniqueCALinker
        {
            public int CaID;
            public TargetCANBus Bus;
            public byte SourceAddress;
        }
        #region constant
        const int SERVICE_THREAD_PERIOD_ms = 10;
        const int CAN_MSG_RECEIVE_WAIT_TIMEOUT_ms = 500;
        #endregion

        #region member
        /// <summary>
        /// Bounded to 2000 frames in the constructor.
        /// </summary>
        private FixedSizeQueue<CANFrame> rawIncomingMessages;
        private Dictionary<int, J1939ControllerApplication> controllerApplications;
        /// <summary>
        /// Ids start at 1000 and only ever increase, so a removed application's id is never handed
        /// out again.
        /// </summary>
        private int controllerApplicationIdTracker = 1000;
        /*  J1939 defines a max of 253 controller applications but our host can have many Controller Applications
         * in flight, some of which are temporary. We enumerate these from 1000 upwards. */

        private CANFrameFunctions.SendCANFrameDelegate sendCANFrame;
        private CANFrameFunctions.SendCANFramesDelegate SendCANFrames;
        private int transportProtocolInterPacketSpace;
        private bool longMessageHandlingEnabled = true;
        
        #endregion

        #region signal
        private ManualResetEvent canMessageReceiveEvent;
        private bool shutdownRequested;
        private CancellationTokenSource shutdownCancellationSource;
        #endregion

        #region private function
        private J1939MessageRepostDelegate RepostMessageProvider;
        private GetElapsedTimeDelegate GetConnectionTime;
        #endregion

        #region event
        public event MessageReceivedDelegate MessageReceived;
        #endregion

        /// <summary>Create the J1939 message stack engine.</summary>
        public J1939Stack(CANFrameFunctions.SendCANFrameDelegate sendCANFrame, CANFrameFunctions.SendCANFramesDelegate sendCANFrames,
            J1939MessageRepostDelegate repostMessageProvider, GetElapsedTimeDelegate getConnectionTimeProvider)
        {
            // This static slot is shared by every stack instance, so the most recently constructed
            // stack decides which frame sender it holds.
            StackServices.SendCANFrames = sendCANFrames;
            RepostMessageProvider = repostMessageProvider;
            this.sendCANFrame = sendCANFrame;
            SendCANFrames = sendCANFrames;
            rawIncomingMessages = new FixedSizeQueue<CANFrame>();
            rawIncomingMessages.MaxSize = 2000;
            controllerApplications = new Dictionary<int, J1939ControllerApplication>();
            canMessageReceiveEvent = new ManualResetEvent(false);
            shutdownCancellationSource = new CancellationTokenSource();
            GetConnectionTime = getConnectionTimeProvider;
        }

        #region message delegate
        public delegate void J1939MessageRepostDelegate(J1939Message msg, J1939MessageAttributes attr);
        public delegate void ListenForLongMessagesDelegate(J1939Message msg, TargetCANBus bus);

        public delegate void SendMessageDelegate(J1939Message msg);
        public delegate void SendMessageToBusDelegate(J1939Message msg, TargetCANBus bus, byte caSourceAddress);
        public delegate void SendMessagesDelegate(List<J1939Message> msgs);

        public delegate void SendMessagesToBusDelegate(List<J1939Message> msg, TargetCANBus bus, byte caSourceAddress);

        public delegate void MessageReceivedDelegate(J1939Message msg, TargetCANBus bus, object rp1210Client, bool isRepost = false);
        #endregion

        #region dummy controller application management
        /// <summary>
        /// This function creates a dummy riding controller application in 'directed message there-and-then drop mode' so that we can
        /// listen for passively detected long messages because of issues with VCD96404 and VCD96448. 
        /// This function and should be called on initialisation and whenever preferences are updated.
        /// </summary>
        /// <returns>The dummy's stack id.</returns>
        public int CreateDummyReceiveCA(TargetCANBus caBus)
        {
            int result;
            // The id is taken and the entry added under one lock, so two callers never get the
            // same id.
            lock (controllerApplications)
            {
                result = this.controllerApplicationIdTracker++;
                this.controllerApplications.Add(result, new J1939ControllerApplication(SendMessageInternal, SendMessagesInternal, caBus, RepostMessageProvider));
                this.controllerApplications[result].ReportLongMessages(this.LongMessageReceive);
                // A silent application receives directed long messages that no claimed address
                // owns, and it is left out of ManagedSourceAddressesList.
                this.controllerApplications[result].SilentReceiveLongDirectedMessages = true;
                // Uses the spacing last passed to SetBAMInterPacketSpace, which is zero until it
                // is first called.
                this.controllerApplications[result].SetBAMInterPacketSpace(transportProtocolInterPacketSpace);
            }

            return result;
        }
        /// <summary>Adds a controller application and starts its address claim procedure.
        /// The process of sending address claims and processing reception of address claims
        /// will also be started.</summary>
        /// <param name="sourceAddress">Controller Application's preferred source address.</param>
        /// <param name="name">Non-null name that CA will use to identify itself uniquely.</param>
        /// <param name="caBus">The bus the controller application lives on.</param>
        /// <returns>The process id of the newly created controller application.</returns>
        public int AddControllerApplication(byte sourceAddress, J1939Name name, TargetCANBus caBus)
        {
            int result;
            lock (controllerApplications)
            {
                result = controllerApplicationIdTracker++;
                controllerApplications.Add(result, new J1939ControllerApplication(sourceAddress, name, SendMessageInternal, SendMessagesInternal, caBus, RepostMessageProvider));
                controllerApplications[result].ReportLongMessages(LongMessageReceive);
                controllerApplications[result].SetBAMInterPacketSpace(transportProtocolInterPacketSpace);
            }
            return result;
        }

        /// <summary>Sets the BAM inter packet space for all current and future controller applications.</summary>
        public void SetBAMInterPacketSpace(int space)
        {
            // Stored before taking the lock so that applications created afterwards pick up the
            // new value as well.
            transportProtocolInterPacketSpace = space;
            lock (controllerApplications)
            {
                foreach (var app in controllerApplications)
                {
                    app.Value?.SetBAMInterPacketSpace(space);
                }
            }
        }

        /// <summary>
        /// This function starts the address claim procedure.
        /// </summary>
        public void ForceStackAddressClaim(int caId)
        {
            var ctrlApp = this.GetControllerApplication(caId);
            if (ctrlApp != null)
            {
                ctrlApp.ClaimAddress();
            }
        }

        public void ChangeCABus(int caId, TargetCANBus bus)
        {
            var ctrlApp = this.GetControllerApplication(caId);
            if (ctrlApp != null)
            {
                ctrlApp.Bus = bus;
            }
        }

        private void LongMessageReceive(J1939Message msg, TargetCANBus bus)
        {
            if (MessageReceived != null)
            {
                // Long messages are stamped with the connection time when reassembly finishes, so
                // the stamp is the time of the last packet and not the first.
                msg.Timestamp = (uint)GetConnectionTime();
                // The client argument is always null for frames that arrive through this stack.
                MessageReceived.Invoke(msg, bus, null, false);
            }
        }

        /// <summary>Removes a controller application and removes a reserved source address from the we-own list.
        /// <param name="caId">the controller id given by AddControllerApplication</param></summary>
        public void RemoveControllerApplication(int caId)
        {
            lock (controllerApplications)
            {
                if (controllerApplications.ContainsKey(caId))
                {
                    // An unknown id is ignored, so removing the same id twice does nothing.
                    controllerApplications.Remove(caId);
                }
            }
        }

        /// <summary>This function indicates whether that controller application id has claimed its source address on the network.
        /// @return Success</summary>
        public bool IsAddressClaimed(int caId)
        {
            bool result = false;
            lock (controllerApplications)
            {
                if (controllerApplications.ContainsKey(caId))
                {
                    // Returns false for an unknown id, which looks the same as an address that has
                    // not been claimed yet.
                    result = controllerApplications[caId].AddressClaimed;
                }
            }
            return result;
        }

        /// <summary>This function indicates whether our application has ever claimed its source address on the network.</summary>
        /// <returns>Success</returns>
        public bool IsInitialAddressClaimed(int caId)
        {
            bool result = false;
            lock (controllerApplications)
            {
                if (controllerApplications.ContainsKey(caId))
                {
                    result = controllerApplications[caId].InitialAddressClaimed;
                }
            }

            return result;
        }
        #endregion
        
        /// <summary>Send a message onto the CAN line from your application onto the CAN line.
        /// The source address of this message will automatically adapt to a change of address.</summary>
	    /// <param name="m">Populated (filled) CAN message.</param>
	    /// <param name="caId">Controller Application Id</param>
        public void SendMessage(int caId, J1939Message m, J1939MessageAttributes attr)
        {
            lock (controllerApplications)
            {
                if (controllerApplications.ContainsKey(caId))
                {
                    // Messages sent with an unknown id are dropped without any error.
                    controllerApplications[caId].SendMessage(m, attr);
                }
            }
        }

        public List<UniqueCALinker> ManagedSourceAddressesList()
        {
            List<UniqueCALinker> result = new List<UniqueCALinker>();
                // This walks the dictionary without taking the lock, so adding or removing an
                // application on another thread at the same time can make the enumeration throw.
                foreach (var controllerApp in this.controllerApplications)
                {
                    if (controllerApp.Value.SilentReceiveLongDirectedMessages) continue;

                    result.Add(new UniqueCALinker
                    {
                        SourceAddress = controllerApp.Value.SourceAddress, 
                        CaID = controllerApp.Key,
                        Bus = controllerApp.Value.Bus
                    });
                }

            return result;
        }

        public int ControllerApplicationIdFromSourceAddress(byte sa, TargetCANBus bus)
        {
            int result = -1;
            // Silent applications are matched here as well, and the first match wins if two
            // applications share an address on the same bus.
            var found = this.controllerApplications.FirstOrDefault(x => x.Value.SourceAddress == sa && x.Value.Bus == bus);
            // A missing entry gives a default pair with a null Value, and -1 is returned for it.
            if (found.Value != null) result = found.Key;
            return result;
        }

        /// <summary>Get the controller application for further direct actions</summary>
        public J1939ControllerApplication GetControllerApplication(int caId)
        {
            J1939ControllerApplication result = null;
            // Reads the dictionary without taking the lock.
            if (controllerApplications.ContainsKey(caId))
            {
                result = controllerApplications[caId];
            }
            return result;
        }
        
        public void Shutdown()
        {
            // The flag and the token are set before the applications are shut down, which stops
            // the stack's own loops from handing out more work while the list is cleared.
            shutdownRequested = true;
            shutdownCancellationSource.Cancel();
            lock (controllerApplications)
            {
                foreach (var app in controllerApplications)
                {
                    app.Value?.Shutdown();
                }
                // After Clear, all ids are unknown, and the id counter is not reset.
                controllerApplications.Clear();
            }
        }

        /// <summary>Received CAN frames will be sent straight into this handler rather than through a CAN Line.</summary>
	    /// <param name="canFrame">CAN frame that has been received from CAN line. Regardless of whether
	    /// we are the only connected client we should provide a way to log or interpret received messages from the
	    /// CAN line.</param>
        public void PostRawMessage(CANFrame canFrame)
        {
            if ((object)canFrame == null) return;
            J1939Message msg = new J1939Message(canFrame);
            if (msg.IsValid)
            {
                lock (controllerApplications)
                {
                    // Destination 255 is the global address, so every application on the receiving
                    // bus gets the frame.
                    if (msg.DestinationAddress == 255)
                    {
                        foreach (var addr in controllerApplications.Where(x=>x.Value.Bus == canFrame.BusId))
                        {
                            addr.Value.HandleIncoming(msg, canFrame.BusId);
                        }
                    }
                    else
                    {
                        // SingleOrDefault throws if two claimed applications on one bus hold the
                        // same address.
                        var addr = controllerApplications.SingleOrDefault(x => x.Value.SourceAddress == msg.DestinationAddress && x.Value.AddressClaimed && x.Value.Bus == canFrame.BusId);
                        // Comparing against the default pair detects that no application matched,
                        // because the default pair has a null Value.
                        if (!addr.Equals(default(KeyValuePair<int,J1939ControllerApplication>)))
                        {
                            addr.Value.HandleIncoming(msg, canFrame.BusId);
                        }
                        else
                        {
                            // Directed traffic to an address this host does not own goes only to
                            // silent applications, which lets them follow other nodes' long
                            // transfers.
                            foreach (var silentApp in controllerApplications.Where(x => x.Value.SilentReceiveLongDirectedMessages && x.Value.Bus == canFrame.BusId))
                            {
                                silentApp.Value.HandleIncoming(msg, canFrame.BusId);
                            }
                        }
                    }
                }

                if (MessageReceived != null)
                {
                    // When long-message handling is on, raw TP.CM (60416) and TP.DT (60160) frames
                    // are held back, and the reassembled message is reported through
                    // LongMessageReceive instead.
                    if (!longMessageHandlingEnabled || msg.PGN != 60416 && msg.PGN != 60160)
                    {
                        MessageReceived.Invoke(msg, canFrame.BusId, null, false);
                    }
                }
            }
        }

        private void SendMessageInternal(J1939Message msg, TargetCANBus caBus, byte caSourceAddress)
        {
            bool canTransmitToNetwork = true;

            // Change attribute for our CA's address claim and for long messages, either bam or directed
            if (msg.PGN == 60928 && msg.SourceAddress == caSourceAddress ||
                msg.PGN == 60416 || msg.PGN == 60160) 
            {
                canTransmitToNetwork = false;
            }
            
            this.sendCANFrame(msg.ToCANFrame(), caBus, canTransmitToNetwork);
        }

        private void SendMessagesInternal(List<J1939Message> msg, TargetCANBus caBus, byte caSourceAddress)
        {
            bool canTransmitToNetwork = true;

            List<Tuple<CANFrame, bool>> canFrames = new List<Tuple<CANFrame, bool>>();
            
            // Change attribute for our CA's address claim and for long messages, either bam or directed
            foreach (J1939Message m in msg)
            {
                // The flag is never set back to true, so once one message matches, that message
                // and every message after it in the list are flagged as not transmittable.
                if (m.PGN == 60928 && m.SourceAddress == caSourceAddress ||
                    m.PGN == 60416 || m.PGN == 60160)
                {
                    canTransmitToNetwork = false;
                }

                canFrames.Add(new Tuple<CANFrame, bool>(m.ToCANFrame(),
                    canTransmitToNetwork));
            }

            this.SendCANFrames(canFrames, caBus);
        }
    }
}
