/*
 * Drives a firmware reprogramming exchange with a device over CLD messages and reports its
 * progress through the static ReprogrammingUpdates event. InitHandler starts a clock and a
 * background sweeper, SetSendMessageFunction supplies the outbound path, StartReprogramming sends
 * the request and arms an inactivity timeout, and Handler parses incoming components, answers the
 * security challenge and forwards status. All state is static and shared between the caller's
 * threads and the sweeper, which raises a timed-out failure when no activity is seen within the
 * timeout. InitHandler must run before StartReprogramming, Handler or Shutdown, since they use the
 * stopwatch and cancellation source it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Seldelio.ZENDAVIK.DriverSuite.UGAS.ProtocolHandlers {
    public class SystemProgramming {
        /// <summary>
        /// Sub-command codes carried as children of the SystemProgramming root command; the values
        /// run from 1 to 5 implicitly.
        /// </summary>
        public enum ProtocolCommands {
            ReprogramRequest = 1,
            ReprogrammingStatus,
            ReprogSecurityRequest,
            ReprogSecurityResponse,
            ReprogOperationStart,
        }

        /// <summary>
        /// Listeners receive the state, a percentage, four bytes of phase data, and whether the
        /// update comes from the inactivity timeout rather than from the device.
        /// </summary>
        public delegate void ReprogrammingStateDelegate(ReprogrammingState state, int percentageComplete, uint phaseData, bool timedOut);
        public static event ReprogrammingStateDelegate ReprogrammingUpdates;

        /// <summary>
        /// The largest payload of one data chunk to the target, so that a chunk with its headers
        /// fits one 16 KiB USB transfer.
        /// </summary>
        public const uint FLASH_MOD_PAYLOAD_SIZE_BYTES = 16300;

        /// <summary>
        /// Wire values for the state the device reports; Starting to Failed take 0 to 5 implicitly,
        /// and a status byte outside the named values still casts to an unnamed member of this
        /// enum.
        /// </summary>
        public enum ReprogrammingState {
            Starting = 0,
            TransferPreloader,
            EraseFlash,
            TransferApp,
            Complete,
            Failed,
            FailedBadAuth = 254,
            Unknown = 255,
        }

        public enum ReprogrammingTarget {
            Router = 1,
            Copro,
            Unknown = 255,
        }

        /// <summary>
        /// Maps each configuration update state to the text shown for it.
        /// </summary>
        public static Dictionary<Support.Types.ConfigurationUpdateState, string> ConfigTransferStateLookup = new Dictionary<Support.Types.ConfigurationUpdateState, string>()
        {
            {Support.Types.ConfigurationUpdateState.GeneratingRoutingConfig, "Building routing configuration"},
            {Support.Types.ConfigurationUpdateState.RebootPendingUpdated, "Configuration updated. New configuration will take effect following reboot"},
            {Support.Types.ConfigurationUpdateState.UpdatedNoBuild, "Configuration updated. Routing configuration already up to date"},
            {Support.Types.ConfigurationUpdateState.UpdatedWithBuild, "Configuration updated. Routing configuration updated"},
            {Support.Types.ConfigurationUpdateState.UpdatedWithBuildRequest, "Configuration updated. Routing configuration update needed" },
            {Support.Types.ConfigurationUpdateState.UpdateFailed, "Failed" },
            {Support.Types.ConfigurationUpdateState.UpdateInProgress, "Configuration cannot be updated because another update is in progress"},
            {Support.Types.ConfigurationUpdateState.TransferredRaw, "Transferred configuration file" },
            {Support.Types.ConfigurationUpdateState.InvalidTemplate, "Invalid configuration file template" },
            {Support.Types.ConfigurationUpdateState.Negotiating, "Negotiating"},
            {Support.Types.ConfigurationUpdateState.Processing, "Processing"},
            {Support.Types.ConfigurationUpdateState.GeneratingRoutingConfigAct, "Updating routing configuration"},
            {Support.Types.ConfigurationUpdateState.ApprovedTransfer, "Configuration update approved" },
            {Support.Types.ConfigurationUpdateState.TransferringRaw, "Transferring configuration file"},
            {Support.Types.ConfigurationUpdateState.GeneratingRoutingConfigDirectly, "Updating routing configuration"},
            {Support.Types.ConfigurationUpdateState.Rejected, "Configuration update not approved" },
            {Support.Types.ConfigurationUpdateState.Unknown, "Unknown state" },
        };

        private static CLDProtocol.CLDProcessor cldProcessor = new CLDProtocol.CLDProcessor();

        private static UGASCommon.SendMessageToDeviceDelegate SendMessageFunction;
        private static bool shutdownRequested = false;
        /// <summary>
        /// Monotonic clock started by InitHandler; lastActivityTime and timeoutTime are
        /// milliseconds on it, and a zero in either disarms the sweeper's timeout check.
        /// </summary>
        private static System.Diagnostics.Stopwatch globalTime;
        private static long lastActivityTime = 0;
        private static long timeoutTime = 0;
        private static ReprogrammingTarget currentTarget = ReprogrammingTarget.Unknown;

        private static System.Threading.CancellationTokenSource shutdownCancellationSource;

        /// <summary>
        /// Each call starts another sweeper task, and an earlier sweeper keeps running until
        /// Shutdown sets the flag.
        /// </summary>
        public static void InitHandler()
        {
            shutdownCancellationSource = new System.Threading.CancellationTokenSource();
            shutdownRequested = false;
            globalTime = new System.Diagnostics.Stopwatch();
            globalTime.Restart();
            lastActivityTime = 0;
            timeoutTime = 0;
            Sweeper();
        }

        /// <summary>
        /// The flag is what ends the sweeper loop; cancelling the token only stops the task if it
        /// has not started yet.
        /// </summary>
        public static void Shutdown()
        {
            shutdownRequested = true;
            shutdownCancellationSource.Cancel();
        }

        private static void Sweeper()
        {
            Task.Factory.StartNew(()=>{
                Guid trackingId = Support.ThreadTracker.AddThread(new Support.ThreadTracker.ThreadInfo(){ ManagedThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId, HostingFunction = "System programming sweeper thread" });
                while(!shutdownRequested) {
                    // The timeout fires when elapsed time reaches last activity plus the timeout;
                    // for example, activity at 2,000 ms with a 5,000 ms timeout fails at the first
                    // poll at or after 7,000 ms.
                    if((globalTime.ElapsedMilliseconds >= lastActivityTime + timeoutTime) && (lastActivityTime != 0) && (timeoutTime != 0)) {
                        //Handle timeout
                        if(ReprogrammingUpdates != null)
                            ReprogrammingUpdates(ReprogrammingState.Failed, 100, (uint)0, true);
                        // Clearing both values disarms the check, so the failure is reported once
                        // until StartReprogramming arms it again.
                        lastActivityTime = 0;
                        timeoutTime = 0;
                    }
                    // Polling every 500 ms means a timeout can be reported up to about half a
                    // second late.
                    System.Threading.Thread.Sleep(500);
                }
                Support.ThreadTracker.MarkStopped(trackingId);
            }, shutdownCancellationSource.Token, System.Threading.Tasks.TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public static void SetSendMessageFunction(UGASCommon.SendMessageToDeviceDelegate s)
        {
            SendMessageFunction = s;
        }

        /// <summary>
        /// Returns -1 without sending when no send function has been set; otherwise it returns the
        /// send function's result.
        /// </summary>
        private static int SendMessage(CLDProtocol.CLDMessage m) {
            int ret = -1;
            if(SendMessageFunction != null)
                ret = SendMessageFunction(m);
            return ret;
        }

        public static int StartReprogramming(ReprogrammingTarget target, Int64 fileSize) {
            currentTarget = target;
            // The timeout is 0.05 ms per byte of the file, so 200,000 bytes gives 10,000 ms; files
            // under 20 bytes give 0, which leaves the timeout disarmed.
            timeoutTime = (int)(fileSize * .05);
            
            // The request carries only the target byte and is wrapped as a child of a
            // SystemProgramming root message.
            var child = new CLDProtocol.CLDMessage() {
                Command = (UInt16)ProtocolCommands.ReprogramRequest,
                Data = new List<byte>() {(byte)target},
                Length = 1,
            };
            
            var msg = new CLDProtocol.CLDMessage() { 
                Command = (ushort)CLDRootCommands.Commands.SystemProgramming,
            };
            msg.AddChild(child);
            
            // Activity is stamped before sending, so the timeout runs even if the send returns an
            // error.
            lastActivityTime = globalTime.ElapsedMilliseconds;

            return SendMessage(msg);
        }

        public static void Handler(List<byte> rawData)
        {
            // Each component is dispatched on its command; components whose length does not match
            // the expected layout, and unknown commands, are ignored without any report.
            foreach(var m in cldProcessor.CLDGetComponents(rawData, false, false, true)) {
                switch((ProtocolCommands)m.Command) {
                    case ProtocolCommands.ReprogSecurityRequest: {
                        if(m.Length == 5) { //1 command, 4 random seed
                            // Any valid message counts as activity and pushes the timeout deadline
                            // out.
                            lastActivityTime = globalTime.ElapsedMilliseconds;

                            var newSeed = new List<byte>();
                            newSeed.Add((byte)currentTarget);
                            // The response data is the current target byte followed by the hash of
                            // the little-endian seed in bytes 1 to 4, itself encoded
                            // little-endian, for five bytes in all.
                            newSeed.AddRange(Support.ByteStuffing.PrimitiveToLittleArray<int>(Support.Hash.SimpleHash(Support.ByteStuffing.LittleArrayToPrimitive(m.Data.GetRange(1, 4), typeof(int)))));

                            var child = new CLDProtocol.CLDMessage() {
                                Command = (UInt16)ProtocolCommands.ReprogSecurityResponse,
                                Data = newSeed,
                                Length = (ushort)newSeed.Count,
                            };
                    
                            var msg = new CLDProtocol.CLDMessage() { 
                                Command = (ushort)CLDRootCommands.Commands.SystemProgramming,
                            };
                            msg.AddChild(child);

                            SendMessage(msg);
                        }
                        break;
                    }
                    case ProtocolCommands.ReprogrammingStatus: {
                        if(m.Length == 7) { //1 command, 1 state, 1 phase pct, 4 phase data
                            lastActivityTime = globalTime.ElapsedMilliseconds;

                            // Data[1] holds the state; a Complete state clears the timer so the
                            // sweeper stays quiet after a success.
                            var updateState = ReprogrammingState.Unknown;
                            try {
                                updateState = (ReprogrammingState)m.Data[1];
                                if(updateState == ReprogrammingState.Complete) {
                                    timeoutTime = 0;
                                    lastActivityTime = 0;
                                }
                            } catch {}

                            if(ReprogrammingUpdates != null) {
                                // Bytes 3 to 6 are read as a little-endian UInt32, and byte 2 is
                                // passed as the percentage.
                                UInt32 phaseData = (UInt32)(Support.ByteStuffing.LittleArrayToPrimitive(m.Data.GetRange(3, 4), typeof(UInt32)));
                                ReprogrammingUpdates(updateState, m.Data[2], phaseData, false);
                            }
                        }
                        break;
                    }
                    case ProtocolCommands.ReprogOperationStart: {
                        if(m.Length == 2) { //1 command, 1 error code
                            lastActivityTime = globalTime.ElapsedMilliseconds;

                            if(ReprogrammingUpdates != null) {
                                ReprogrammingState state = ReprogrammingState.Unknown;
                                // Error code 1 maps to Starting and 2 maps to FailedBadAuth; any
                                // other code reports Unknown, always with 0 percent.
                                switch(m.Data[1])
                                {
                                    case 1:
                                        state = ReprogrammingState.Starting;
                                        break;
                                    case 2:
                                        state = ReprogrammingState.FailedBadAuth;
                                        break;
                                    default:
                                        break;
                                }
                                ReprogrammingUpdates(state, 0, (uint)0, false);
                            }
                        }
                        break;
                    }
                    default: {
                        break;
                    }
                }
            }
        }
    }
}
