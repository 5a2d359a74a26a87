namespace Seldelio.ZENDAVIK.DriverSuite.UGAS.ProtocolHandlers
{
    using Seldelio.ZENDAVIK.CAN.Types;
    using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;
    using Seldelio.ZENDAVIK.Support;
    using Seldelio.ZENDAVIK.Support.Types;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Encapsulates handling of CAN messaging
    /// </summary>
    public static class CANMessaging
    {
        #region Declarations
        /// <summary>
        /// CLD protocol message Ids.
        /// </summary>
        public enum ProtocolCommands
        {
            ReceiveCANMessage = 0x01,
            SendCANMessage = 0x04
        }

        /// <summary>
        /// The maximum number of CAN frames that can be transmitted in a burst.
        /// </summary>
        private const int MAX_CAN_FRAMES_TX_PER_BURST = 20;

        /// <summary>
        /// The size of a serialised CAN frame.
        /// </summary>
        public const int IPC_CAN_FRAME_SIZE = 16;

        /// <summary>
        /// The SendMessageFunction.
        /// </summary>
        private static UGASCommon.SendMessageToDeviceDelegate SendMessageFunction;

        /// <summary>
        /// Function to return elapsed time in milliseconds.
        /// </summary>
        private static Seldelio.ZENDAVIK.Support.Delegates.GetElapsedTimeDelegate GetConnectionTime;

        /// <summary>
        /// The Protocol buffer and control.
        /// </summary>
        private static CLDProcessor cldProcessor = new CLDProcessor();

        /// <summary>
        /// Whether DLA (J1939 Request2) is enabled.
        /// </summary>
        private static bool isDLAEnabled;

        /// <summary>
        /// The CAN benchmarking facility.
        /// </summary>
        private static CANStats canStats = new CANStats();

        #endregion

        /// <summary>
        /// An event triggered whenever a CAN frame is applicable for the application.
        /// </summary>
        public static event Seldelio.ZENDAVIK.CAN.Types.CANFrameFunctions.ReceiveCANFrameDelegate CANMessageReceived;

        /// <summary>
        /// An event triggered whenever CAN frames are applicable for the application.
        /// </summary>
        public static event Seldelio.ZENDAVIK.CAN.Types.CANFrameFunctions.ReceiveCANFramesDelegate CANMessagesReceived;

        /// <summary>
        /// Gets whether DLA messaging is supported.
        /// </summary>
        /// <returns>True, if DLA messaging is supported.</returns>
        public static bool IsDLAEnabled()
        {
            return isDLAEnabled;
        }

        /// <summary>
        /// Indicate that we are going to shut down.
        /// </summary>
        public static void Shutdown()
        {
            canStats.Shutdown();
        }

        /// <summary>
        /// Send a message to the MID.
        /// </summary>
        /// <param name="m">The message to send.</param>
        /// <returns>An error indicator, 0 if no error has occurred.</returns>
        private static int SendMessage(CLDMessage m)
        {
            int retVal = -1;
            // If no send function has been set, the message is dropped and -1 is returned.
            if(SendMessageFunction != null)
            {
                retVal = SendMessageFunction(m, false);
            }
            return retVal;
        }

        /// <summary>
        /// Store the Get Connection Time function.
        /// </summary>
        /// <param name="d">The function to store.</param>
        public static void SetGetConnectionTimeFunction(Support.Delegates.GetElapsedTimeDelegate d)
        {
            GetConnectionTime = d;
        }
        /// <summary>
        /// Store the SendMessageFunction
        /// </summary>
        /// <param name="s">The SendMessageFunction.</param>
        public static void SetSendMessageFunction(UGASCommon.SendMessageToDeviceDelegate s)
        {
            SendMessageFunction = s;
        }

        /// <summary>
        /// Gets the CAN bus metrics.
        /// </summary>
        /// <returns>The list of CAN metrics.</returns>
        public static List<CANBusMetric> GetCANBusMetrics()
        {
            return canStats.GetMetrics();
        }

        /// <summary>
        /// Serialise the CAN Message to the Driver Suite protocol.
        /// </summary>
        /// <param name="cf">The CAN Frame.</param>
        /// <returns>The message.</returns>
        public static CLDMessage SerialiseCANMessage(CANFrame cf)
        {
            CLDMessage m = new CLDMessage
            {
                Command = ((ushort)ProtocolCommands.SendCANMessage),
                Data = new List<byte>()
            };
            // Unused bytes stay at 0xFF. Byte 6 is never written, and data beyond the DLC keeps
            // this fill.
            byte[] templateFrame = Enumerable.Repeat((byte)0xff, IPC_CAN_FRAME_SIZE).ToArray();

            // Layout: bytes 0-3 hold the identifier in little-endian order, byte 4 is 1 for
            // extended frames, byte 5 is the bus mask, byte 7 is the DLC, and bytes 8-15 hold the
            // data.
            Array.Copy(ByteStuffing.PrimitiveToLittleArray<uint>(cf.Identifier).ToArray(), 0, templateFrame, 0, 4);
            templateFrame[4] = (byte)((cf.FrameType == CANFrameType.Extended) ? 0x01 : 0x00);
            templateFrame[5] = (byte)cf.BusMask;
            templateFrame[7] = cf.DLC;
            // At most 8 data bytes are copied. cf.Data must hold at least that many bytes, or
            // Array.Copy throws.
            Array.Copy(cf.Data, 0, templateFrame, 8, Math.Min(cf.DLC, (byte)8));

            m.Data = templateFrame.ToList();
            return m;
        }

        /// <summary>
        /// Send a CAN frame.
        /// </summary>
        /// <param name="cf">The frame to send.</param>
        /// <param name="busId">The identifier of the target bus.</param>
        /// <param name="loopback">True if the frames should be looped back on the same device.</param>
        public static void SendCANFrame(CANFrame cf, TargetCANBus busId, bool loopback)
        {
            cf.BusId = busId;
            CLDMessage m = new CLDMessage
            {
                Command = 0x0A
            };

            // Outgoing frames are counted in the same statistics as received ones, so bus load
            // includes traffic from this device.
            canStats.SignalMessageReceipt(cf);

            // The serialised frame is nested as a child of the 0x0A message rather than sent on
            // its own.
            m.AddChild(CANMessaging.SerialiseCANMessage(cf));

            SendMessage(m);
        }

        /// <summary>
        /// Send a set of CAN frames.
        /// </summary>
        /// <param name="cf">The CAN frames to send.</param>
        /// <param name="busId">The bus to send to.</param>
        public static void SendCANFrames(List<Tuple<CANFrame, bool>> cf, TargetCANBus busId)
        {
            CLDMessage m = new CLDMessage
            {
                Command = 0x0A
            };

            foreach(Tuple<CANFrame, bool> t in cf)
            {
                // Each frame's BusId is overwritten with busId before it is counted. The bool in
                // each tuple is not read here.
                t.Item1.BusId = busId;
                canStats.SignalMessageReceipt(t.Item1);
                m.AddChild(CANMessaging.SerialiseCANMessage(t.Item1));
            }
            
            // All frames go out as children of one message. MAX_CAN_FRAMES_TX_PER_BURST is not
            // applied, so any number of frames can go in one send.
            SendMessage(m);
        }

        /// <summary>
        /// Set the bitrates.
        /// </summary>
        /// <param name="bitRates">The Bit rates.</param>
        public static void SetCANBitRates(Dictionary<TargetCANBus, int> bitRates)
        {
            canStats.SetCANBitRates(bitRates);
        }

        /// <summary>
        /// Process Incoming CLD Messages.
        /// </summary>
        /// <param name="rawData">Incoming raw data.</param>
        /// <param name="allowedBusList">The list of enabled busses.</param>
        public static void Handler(List<byte> rawData, ref HashSet<TargetCANBus> allowedBusList)
        {
            List<CANFrame> frames = new List<CANFrame>();
            foreach (CLDMessage m in cldProcessor.CLDGetComponents(rawData, false, false, true))
            {
                switch (m.Command)
                {
                    case (ushort)ProtocolCommands.ReceiveCANMessage:
                    {
                        // The check covers only CANMessageReceived. If frames are built,
                        // CANMessagesReceived is raised later only when it has a subscriber.
                        if(CANMessageReceived != null && m.Data != null && m.Data.Count >= 8)
                        {
                            /* Should receive 8 bits for the bus mask */
                            for(int busNo = 0; busNo < 8; busNo++)
                            {
                                byte busMask = (byte)(1 << busNo);
                                // Byte 5 is a bit mask of buses, with bit n meaning bus n + 1. One
                                // wire frame with several bits set produces one CANFrame per
                                // matching bus.
                                if((m.Data[5] & busMask) == busMask)
                                {
                                    TargetCANBus targetBus;
                                    CANFrame cf = new CANFrame
                                    {
                                        Timestamp = (uint)GetConnectionTime()
                                    };
                                    if(Utils.BusNumToTargetCANBus(busNo + 1, out targetBus))
                                    {
                                        cf.BusId = targetBus;
                                        cf.Identifier = ByteStuffing.LittleArrayToPrimitive(m.Data.GetRange(0, 4), typeof(uint));
                                        cf.FrameType = (m.Data[4] == 0x01) ? CANFrameType.Extended : CANFrameType.Standard;
                                        // The DLA flag is taken from whichever frame was decoded
                                        // last. It is only updated for frames whose mask bit maps
                                        // to a known bus.
                                        isDLAEnabled = ((m.Data[6] & 0x01) == 0x01);
                                        cf.DLC = m.Data[7];

                                        // The copy length is the smallest of the DLC capped at 8,
                                        // the bytes actually present after the 8-byte header, and
                                        // the size of the frame's data buffer. A short message or
                                        // an oversized DLC therefore never reads past either
                                        // array.
                                        int dataLength = Math.Min(Math.Min(cf.DLC, (byte)8), m.Data.Count - 8);
                                        dataLength = Math.Min(dataLength, cf.Data.Length);
                                        Array.Copy(m.Data.GetRange(8, dataLength).ToArray(), cf.Data, dataLength);
                                        // Statistics are counted for every decoded frame, before
                                        // the allowed-bus filter. Frames on disabled buses still
                                        // add to bus load.
                                        canStats.SignalMessageReceipt(cf);
                                        if(allowedBusList.Contains(cf.BusId))
                                        {
                                            frames.Add(cf);
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    }
                }
            }
            
            /* Send out message notification */
            var multiHandler = CANMessagesReceived;
            if(frames.Count > 1 && multiHandler != null)
            {
                multiHandler(frames);
            }
            else
            {
                foreach(CANFrame f in frames)
                {
                    CANMessageReceived?.Invoke(f);
                }
            }
        }
        /// <summary>
        /// Handles keeping track of the CAN traffic
        /// </summary>
        public class CANStats
        {
            #region Declarations

            /// <summary>
            /// How often the service loop runs.
            /// </summary>
            private const int SERVICE_INTERVAL_MS = 1000;

            /// <summary>
            /// The least number of bits overhead per CAN frame.
            /// </summary>
            private const int CAN_FRAME_OVERHEAD = 37;

            /// <summary>
            /// Token to allow the Service task to be shut down.
            /// </summary>
            private CancellationTokenSource shutdownCancellationSource;

            /// <summary>
            /// A flag that there is an imminent shutdown.
            /// </summary>
            private bool shutdown;

            /// <summary>
            /// Semaphore for idling the CAN benchmarking task.
            /// </summary>
            private ManualResetEvent serviceSemaphore;

            /// <summary>
            /// The averaged metrics over all CAN busses.
            /// </summary>
            private Dictionary<TargetCANBus, BusMetrics> busMetrics;

            /// <summary>
            /// A class that maintains recent metrics for a bus.
            /// </summary>
            private class BusMetrics
            {
                /// <summary>
                /// The accumulated number of messages seen in the current period.
                /// </summary>
                public int MessageCountInPeriod;

                /// <summary>
                /// The mean number of messages seen, per second.
                /// </summary>
                public int MessagesPerSecond;

                /// <summary>
                /// The CAN Bit rate.
                /// </summary>
                public int BitRate;
                
                /// <summary>
                /// The percentage load on the bus.
                /// </summary>
                public double BusLoad;

                /// <summary>
                /// The number of bits arrived in the current period.
                /// </summary>
                public int BitCountInPeriod;

            }
            #endregion

            /// <summary>
            /// Initializes a new instance of the <see cref="CANStats"/> class.
            /// </summary>
            public CANStats()
            {
                this.shutdownCancellationSource = new CancellationTokenSource();
                this.shutdown = false;
                this.serviceSemaphore = new ManualResetEvent(false);
                this.busMetrics = new Dictionary<TargetCANBus, BusMetrics>();

                // Every TargetCANBus value gets an entry, so the BusId lookups in
                // SignalMessageReceipt always find a key for any defined bus value.
                foreach(TargetCANBus t in Enum.GetValues(typeof(TargetCANBus)))
                {
                    this.busMetrics.Add(t, new BusMetrics());
                }

                // Service is started from the constructor, so the static instance begins sampling
                // as soon as the class is first used.
                this.Service();
            }

            /// <summary>
            /// Shutdown the service.
            /// </summary>
            public void Shutdown()
            {
                this.shutdown = true;
                this.shutdownCancellationSource.Cancel();
            }

            /// <summary>
            /// Signal a CAN frame received.
            /// </summary>
            /// <param name="frame">The frame received.</param>
            public void SignalMessageReceipt(CANFrame frame)
            {
                lock(busMetrics)
                {
                    busMetrics[frame.BusId].MessageCountInPeriod++;
                    // Bits per frame are the fixed overhead plus 38 for an extended identifier or
                    // 18 for a standard one, plus 8 per DLC byte. A standard 8-byte frame counts
                    // 37 + 18 + 64 = 119 bits. The DLC is not capped here, so a DLC above 8 adds
                    // more than 64 bits.
                    busMetrics[frame.BusId].BitCountInPeriod += CAN_FRAME_OVERHEAD + ((frame.FrameType == CANFrameType.Extended) ? 38 : 18) + (frame.DLC * 8);
                }
            }

            /// <summary>
            /// Set the CAN bus bit rates.
            /// </summary>
            /// <param name="bitRates">The dictionary of CAN bit rates.</param>
            public void SetCANBitRates(Dictionary<TargetCANBus, int> bitRates)
            {
                lock(this.busMetrics)
                {
                    foreach(KeyValuePair<TargetCANBus, int> b in bitRates)
                    {
                        // Buses missing from the metrics table are ignored rather than added.
                        // Buses not listed in bitRates keep their previous rate.
                        if(busMetrics.ContainsKey(b.Key))
                        {
                            this.busMetrics[b.Key].BitRate = b.Value;
                        }
                    }
                }
            }

            /// <summary>
            /// Get the metrics.
            /// </summary>
            /// <returns>The metrics.</returns>
            public List<CANBusMetric> GetMetrics()
            {
                List<CANBusMetric> d = new List<CANBusMetric>();
                lock(this.busMetrics)
                {
                    foreach(KeyValuePair<TargetCANBus, BusMetrics> m in busMetrics)
                    {
                        d.Add(new CANBusMetric
                        {
                            Bus = m.Key,
                            MessagesPerSecond = m.Value.MessagesPerSecond,
                            BusLoad = m.Value.BusLoad
                        });
                    }
                }
                return d;
            }

            /// <summary>
            /// Keep track of CAN Metrics.
            /// </summary>
            private void Service()
            {
                // The cancellation token only stops the task if it has not started yet. After it
                // starts, the loop ends only through the shutdown flag.
                Task.Factory.StartNew(() =>
                {
                    while(!shutdown)
                    {
                        lock(busMetrics)
                        {
                            foreach(KeyValuePair<TargetCANBus, BusMetrics> m in busMetrics)
                            {
                                // The loop runs about once a second, so the count for the period
                                // is used directly as messages per second. Each counter is read
                                // and reset under the same lock that SignalMessageReceipt takes,
                                // so no frame is lost between the read and the reset.
                                m.Value.MessagesPerSecond = m.Value.MessageCountInPeriod;
                                m.Value.MessageCountInPeriod = 0;
                                // Load is the bits counted in the last period over 95% of the bit
                                // rate, capped at 100. For example, 1000 standard frames with 8
                                // data bytes are 1000 * (37 + 18 + 64) = 119000 bits; at 500000
                                // bit/s that gives 100 * 119000 / 475000, about 25.1%. A bit rate
                                // of zero gives a load of zero instead of dividing by zero.
                                m.Value.BusLoad = (m.Value.BitRate == 0) ? 0 : (100d * m.Value.BitCountInPeriod / (m.Value.BitRate * 0.95));
                                if(m.Value.BusLoad > 100)
                                {
                                    m.Value.BusLoad = 100;
                                }
                                m.Value.BitCountInPeriod = 0;
                            }
                        }
                        // The event is never set, so this wait only acts as a one-second delay.
                        // The shutdown flag is checked only between waits, so the task can take up
                        // to a second to stop after Shutdown.
                        serviceSemaphore.WaitOne(SERVICE_INTERVAL_MS);
                    }
                }, shutdownCancellationSource.Token);
            }
        }
    }
}
