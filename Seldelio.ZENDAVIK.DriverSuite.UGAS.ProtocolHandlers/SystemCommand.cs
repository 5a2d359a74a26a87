/*
 * Drives a remote device's command shell and data pipes over CLD messages, wrapping each protocol
 * command as a child of a SystemCommand root message and handing it to the delegate set by
 * SetSendMessageFunction. InitHandler must run first, because it creates the shared stopwatch and
 * transfer engine that the send methods use. A pipe starts when StartPipe sends the command text.
 * Handler then receives the device's pipe id and, for file or stream sources, starts a background
 * task that sends numbered frames until the data runs out and then asks the device to watch for
 * completion. Handler also answers rewinds, frame acknowledgements, pipe closure and command
 * results, and raises the two public events. All state is static, so one pipe transfer is tracked
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;
using Seldelio.ZENDAVIK.Support;
using static Seldelio.ZENDAVIK.DriverSuite.UGAS.ProtocolHandlers.UGASCommon;

namespace Seldelio.ZENDAVIK.DriverSuite.UGAS.ProtocolHandlers
{
    public static class SystemCommand
    {
        //this is effectively the command buffer size, 1 k
        public const int MAX_COMMAND_LENGTH = 1024;
        //four bytes for pipe ID buffer
        private const int PIPE_ID_SIZE = 4;
        /// <summary>
        /// Frame numbers, like pipe ids, travel as four-byte little-endian integers. A rewind or
        /// acknowledgement packet is the pipe id followed by the frame number, eight bytes in all.
        /// </summary>
        private const int DATA_FRAME_NUM_SIZE = 4;
        /// <summary>
        /// Set by SetSendMessageFunction; while it is null, SendMessage sends nothing and returns
        /// -1.
        /// </summary>
        private static SendMessageToDeviceDelegate SendMessageFunction;
        /// <summary>
        /// Splits incoming raw bytes into CLD messages for Handler.
        /// </summary>
        private static CLDProcessor cldProcessor = new CLDProcessor();
        /// <summary>
        /// The numeric values match the type byte that a CommandResponse carries. A byte other than
        /// 0 or 1 casts to an unnamed value and never to Unknown, because a byte cannot hold -1.
        /// </summary>
        public enum CommandResponseType { Exec = 0, ChangeDir = 1, Unknown = -1 };
        public delegate void CommandResultDelegate(int returnCode, CommandResponseType type);
        /// <summary>
        /// Raised from Handler only after the acknowledgement for a command response has been sent.
        /// </summary>
        public static event CommandResultDelegate CommandResultReceived;
        //encapsulates the basic parts of data pipe state
        public enum PipeOperationStartResultCodes
        {
            /// <summary>
            /// These are the negative pipe ids a StartPipeResponse can carry in place of a real id.
            /// Handler treats -2 as already running and every other negative value as a general
            /// start failure.
            /// </summary>
            GeneralFailure = -1, PipeOperationAlreadyInProgress = -2
        }
        /// <summary>
        /// Wire codes start at 1 and rise by one in declaration order, so ExecuteCommand is 1 and
        /// DataFrameAckn is 12. Inserting or reordering members changes the codes that are sent and
        /// matched.
        /// </summary>
        public enum ProtocolCommands
        {
            ExecuteCommand = 1,
            CommandResponse,
            ChangeDirectory,
            StartPipe,
            StartPipeResponse,
            WritePipeData,
            RequestPipeClose,
            PipeClosed,
            WatchPipeForCompletion,
            CompletionAcknowledgeConfirm,
            DataFrameRewind,
            DataFrameAckn
        }
        /// <summary>
        /// Command pipes carry no local data, so Handler starts no sender task for them.
        /// </summary>
        public enum PipeOperationType { LocalFile = 0, Stream, Command };
        /// <summary>
        /// Reported through PipeOperationStateChanged. StartFailAlreadyRunning and FailedToStart
        /// come from a StartPipeResponse, while Complete and FailedShortOperation come from
        /// PipeClosed.
        /// </summary>
        public enum PipeOperationState
        {
            Complete = 0,
            StartFailAlreadyRunning,
            FailedToStart,
            FailedShortOperation
        }
        /// <summary>
        /// Copied into the transfer engine by InitHandler and by each stream pipe start, where it
        /// replaces the engine's 1024-byte default. It must therefore be set before those calls to
        /// take effect.
        /// </summary>
        public static int StreamLumpSize = 0;

        public delegate void PipeOperationResultDelegate(PipeOperationState state);
        public static event PipeOperationResultDelegate PipeOperationStateChanged;
        /// <summary>
        /// Set by Shutdown and checked by the sender loop on each pass; only InitHandler clears it.
        /// </summary>
        private static bool shutdownRequested;
        /// <summary>
        /// Shared clock for activity times and send timestamps. It is created in InitHandler and
        /// passed into each transfer engine.
        /// </summary>
        private static Stopwatch globalTime;
        private static long startTime;

        public static void InitHandler()
        {
            // Clearing the flag lets a handler that was shut down be started again.
            shutdownRequested = false;
            globalTime = new Stopwatch();
            globalTime.Restart();
            //create a pipe transfer engine
            pipeTransfer = new PipeTransfer(ref globalTime);
            pipeTransfer.StreamLumpSize = StreamLumpSize;
            pipeOperationInProgress = false;
        }

        /// <summary>
        /// Only stops the sender loop at its next pass; this method itself sends nothing and closes
        /// nothing.
        /// </summary>
        public static void Shutdown()
        {
            shutdownRequested = true;
        }

        public static void SetSendMessageFunction(SendMessageToDeviceDelegate s)
        {
            SendMessageFunction = s;
        }

        private static int SendMessage(CLDMessage m)
        {
            int status = -1;
            if (SendMessageFunction != null)
            {
                status = SendMessageFunction(m, false);
            }
            return status;
        }
        #region pipe transfer stuff
        /// <summary>
        /// Holds one outgoing transfer from a local file or a stream. It records the source's MD5
        /// hash and length, hands out fixed-size lumps in order with a running frame number, and
        /// can move to a given frame when the device asks for a rewind.
        /// </summary>
        private class PipeTransfer
        {
            private const int DEFAULT_STREAM_LUMP_SIZE = 1024;
            /// <summary>
            /// Read only by IsTimedOut.
            /// </summary>
            private const int TIME_OUT_ms = 2000;
            //start a data transfer, as part of that we will hash the 
            //source with MD5
            //chunks are transferred until we are exhausted.
            public byte[] md5Hash;
            //the length of the data to transfer in bytes.
            public int dataLen;
            /// <summary>
            /// Counts the bytes already handed out by GetData; it is compared with dataLen to
            /// decide completion and percentage.
            /// </summary>
            public int transmittedLength;
            public Guid localXferId;
            
            public PipeOperationType transferType;
            public long lastActivityTime;
            /// <summary>
            /// Counts GetData calls; a rewind does not reset it.
            /// </summary>
            public int currentChunk;
            public bool fileOpen;
            public int StreamLumpSize;
            /// <summary>
            /// The number of the next lump GetData will return, starting at 1. GetData raises it
            /// and RewindData sets it.
            /// </summary>
            public int FrameNumber;

            private Stopwatch timer;
            private Stream stream;
            //for local files
            private BinaryReader file;
            private FileStream fileHandle;
            private object dataLock;

            /// <summary>
            /// The sender resets it before each frame, and Handler sets it on a DataFrameAckn. This
            /// lets the sender pause every fiftieth frame until the device acknowledges.
            /// </summary>
            public ManualResetEvent OutgoingSemaphore;

            /// <summary>
            /// Stores the caller's Stopwatch object itself, so activity times are measured on the
            /// same clock as the rest of the handler.
            /// </summary>
            public PipeTransfer(ref Stopwatch timer)
            {
                this.timer = timer;
                StreamLumpSize = DEFAULT_STREAM_LUMP_SIZE;
                dataLock = new object();
                FrameNumber = 1;
                OutgoingSemaphore = new ManualResetEvent(false);
            }

            /// <summary>
            /// Gives the percentage of dataLen handed out so far, truncated: 512 of 2048 bytes
            /// gives 25. An empty source gives 0 rather than dividing by zero.
            /// </summary>
            public int PercentageComplete()
            {
                int retVal = 0;
                if (dataLen != 0)
                {
                    retVal = (int)(((double)transmittedLength * 100.0d) / (double)dataLen);
                }
                return retVal;
            }

            /// <summary>
            /// Prepares a stream transfer. The stream is read whole for the hash and then rewound,
            /// so it must support seeking, because setting Position on a non-seekable stream
            /// throws. Returns 0 on success, or -1 with an error message when data is null. A new
            /// transfer id is made either way.
            /// </summary>
            public int Init(Stream data,out string error)
            {
                int retVal = -1;
                error = string.Empty;
                transferType = PipeOperationType.Stream;
                lastActivityTime = 0;
                currentChunk = 0;
                FrameNumber = 1;
                if (data != null)
                {
                    stream = data;
                    stream.Position = 0;
                    md5Hash = MD5Provider.HashStream(stream);
                    stream.Position = 0;
                    fileOpen = true;
                    dataLen = (int)stream.Length;
                    transmittedLength = 0;
                    retVal = 0;
                }
                else
                {
                    error = "Failed to open stream for transfer.";
                }
                localXferId = Guid.NewGuid();

                return retVal;
            }

            /// <summary>
            /// Prepares a file transfer by hashing the whole file first and then opening it
            /// read-only, with sharing that lets other writers keep it open. Returns 0 on success.
            /// On any exception it returns -1 with the error text and leaves fileOpen false.
            /// </summary>
            public int Init(string localFileName,out string error)
            {
                int retVal = -1;
                error = string.Empty;
                transferType = PipeOperationType.LocalFile;
                lastActivityTime = 0;
                currentChunk = 0;
                fileOpen = false;
                FrameNumber = 1;
                try
                {
                    md5Hash = MD5Provider.HashFile(localFileName);
                    fileHandle = File.Open(localFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    file = new BinaryReader(fileHandle);
                    // A constructor either throws or returns an object, so in practice only the
                    // catch below covers open failures, and it sets error.
                    if (file != null)
                    {
                        // The length comes from the file system entry rather than from the open
                        // handle.
                        FileInfo fi = new FileInfo(localFileName);
                        dataLen = (int)fi.Length;
                        transmittedLength = 0;
                        fileOpen = true;
                        retVal = 0;
                    }
                    else
                    {
                        error = "Failed to open the specified file " + localFileName;
                    }

                }
                catch
                {
                    error = "Failed to open the specified file " + localFileName;
                }

                localXferId = Guid.NewGuid();
                return retVal;
            }

            public bool IsTimedOut
            {
                // Becomes true once 2000 ms have passed on the shared clock since the last
                // recorded activity; with last activity at 5000 ms, it is true from 7000 ms. While
                // lastActivityTime is 0, as each Init leaves it, it is never true.
                get { return ((timer.ElapsedMilliseconds >= (lastActivityTime + TIME_OUT_ms)) && (lastActivityTime != 0)); }
            }

            public void UpdateLastActivityTime(long time)
            {
                lastActivityTime = time;
            }
            //rewinds/moves forward the pipe
            public void RewindData(int frameNumber)
            {
                // Holding dataLock keeps a rewind from interleaving with GetData. The stream
                // branch calls GetData, which takes the same lock again on this thread, and .NET
                // monitors allow that.
                lock (dataLock)
                {
                    // The check multiplies in long so a large frame number cannot wrap around int
                    // and slip past it. Out-of-range frames are ignored and no reply is sent.
                    if (frameNumber < 1 || ((long)(frameNumber - 1) * StreamLumpSize) > dataLen)
                    {
                        return;
                    }
                    // Frame numbers start at 1 here: frame 3 with a 1024-byte lump seeks to byte
                    // 2048. A frame whose offset equals dataLen is still accepted and points
                    // at the end of the data.
                    int pos = (frameNumber - 1) * StreamLumpSize;
                    FrameNumber = frameNumber;
                    transmittedLength = pos;
                    switch (transferType)
                    {
                        case PipeOperationType.LocalFile:
                            if (fileOpen)
                            {
                                // File sources seek straight to the byte offset, so no data is
                                // re-read.
                                file.BaseStream.Seek(pos, SeekOrigin.Begin);
                            }
                            break;
                        case PipeOperationType.Stream:
                            //we can't really go backwards on a stream so
                            //just forward it to the frame number desired
                            stream.Seek(0,SeekOrigin.Begin);
                            FrameNumber = 1;
                            transmittedLength = 0;
                            // GetData raises FrameNumber by one on each call. Starting from 1,
                            // this loop runs frameNumber - 1 times, so rewinding to frame 3 reads
                            // two lumps and leaves FrameNumber at 3.
                            while (FrameNumber < frameNumber)
                            {
                                GetData();
                            }
                            break;
                    }
                }
            }

            /// <summary>
            /// Returns the next lump of at most StreamLumpSize bytes and advances transmittedLength
            /// by the lump size. With dataLen 2500 and a 1024-byte lump, successive calls give
            /// 1024, 1024 and 452 bytes, after which AllDataTransmitted is true.
            /// </summary>
            public List<byte> GetData()
            {
                lock (dataLock)
                {
                    //retrieve the next lump
                    int lumpSize = Math.Min(StreamLumpSize, dataLen - transmittedLength);
                    List<byte> retVal = new List<byte>();
                    currentChunk++;
                    // FrameNumber is raised before reading, so a caller must capture the frame
                    // number before this call to label the lump correctly.
                    FrameNumber++;
                    switch (transferType)
                    {
                        case PipeOperationType.LocalFile:
                            if (fileOpen)
                            {
                                retVal.AddRange(file.ReadBytes(lumpSize).ToList<byte>());
                            }
                            break;
                        case PipeOperationType.Stream:
                            //stream read
                            byte[] streamBuffer = new byte[lumpSize];
                            stream.Read(streamBuffer, 0, lumpSize);
                            retVal.AddRange(streamBuffer);
                            break;
                    }
                    transmittedLength += lumpSize;
                    return retVal;
                }
            }

            /// <summary>
            /// Completion means exactly dataLen bytes have been handed out. A rewind lowers
            /// transmittedLength and makes this false again.
            /// </summary>
            public bool AllDataTransmitted()
            {
                if (transmittedLength != dataLen)
                {
                    return false;
                }
                return true;
            }
            //end the transfer for whatever reason
            public void Abort()
            {
                // Closes the source. Errors while closing a file are swallowed, whereas a stream
                // is closed directly.
                if (transferType == PipeOperationType.LocalFile)
                {
                    try
                    {
                        file.Close();
                        fileHandle.Close();
                    }
                    catch { }
                }
                else if (transferType == PipeOperationType.Stream)
                {
                    stream.Close();
                }
            }
            
            /// <summary>
            /// Closes the source the same way Abort does. Handler and the sender task call it when
            /// a transfer ends or fails to start.
            /// </summary>
            public void Complete()
            {
                if (transferType == PipeOperationType.LocalFile)
                {
                    try
                    {
                        file.Close();
                        fileHandle.Close();
                    }
                    catch{ }
                }
                else if (transferType == PipeOperationType.Stream)
                {
                    stream.Close();
                }
            }
        }
        #endregion 
        #region pipe transfer state

        /// <summary>
        /// Created by InitHandler and replaced for each stream pipe. The sender task and Handler
        /// lock on this object while building frames, rewinding or checking completion.
        /// </summary>
        private static PipeTransfer pipeTransfer;
        /// <summary>
        /// Set only when the device returns a non-negative pipe id and cleared on PipeClosed.
        /// StartPipe therefore refuses a new pipe only between those two points.
        /// </summary>
        private static bool pipeOperationInProgress;
        /// <summary>
        /// The id the device assigned in its StartPipeResponse; it prefixes every WritePipeData
        /// frame.
        /// </summary>
        private static int pipeOperationId;
        private static PipeOperationType pipeOperationType;
        /// <summary>
        /// Holds the text of the last command sent; ChangeDirectory adds a marker prefix.
        /// </summary>
        private static string currentCommand;

        #endregion

        /// <summary>
        /// Asks the device to change its working directory, sending the path as ASCII with a zero
        /// terminator. Returns the send status, or -22 when the terminated path exceeds
        /// MAX_COMMAND_LENGTH.
        /// </summary>
        public static int ChangeDirectory(string dir)
        {
            int status = -22;
            currentCommand = "ChangeDir => " + dir;
            // Encoding.ASCII turns any non-ASCII character into '?', so the device receives that
            // character instead.
            List<byte> data = Encoding.ASCII.GetBytes(dir).ToList<byte>();
            data.Add(0x00);

            // The count includes the terminator, so 1023 characters give 1024 bytes and pass. 1024
            // characters give 1025 bytes and are refused, with nothing sent.
            if (data.Count <= MAX_COMMAND_LENGTH)
            {
                CLDMessage changeDirCMD = new CLDMessage()
                {
                    Command = (ushort)ProtocolCommands.ChangeDirectory,
                    Data = data,
                    Length = (ushort)data.Count
                };

                CLDMessage wrapper = new CLDMessage()
                {
                    Command = (ushort)CLDRootCommands.Commands.SystemCommand
                };
                // Every protocol command travels as the child of a SystemCommand root message.
                wrapper.AddChild(changeDirCMD);
                status = SendMessage(wrapper);
                startTime = (long)globalTime.ElapsedMilliseconds;
            }
            return status;
        }

        /// <summary>
        /// Runs a shell command on the device with the same encoding, length limit, wrapping and
        /// -22 result as ChangeDirectory. A CommandResponse packet is what Handler turns into
        /// CommandResultReceived.
        /// </summary>
        public static int ExecuteCommand(string command)
        {
            int status = -22;
            currentCommand = command;
            List<byte> data = Encoding.ASCII.GetBytes(command).ToList<byte>();
            data.Add(0x00);

            if (data.Count <= MAX_COMMAND_LENGTH)
            {
                CLDMessage executeCommand = new CLDMessage()
                {
                    Command = (ushort)ProtocolCommands.ExecuteCommand,
                    Data = data,
                    Length = (ushort)data.Count
                };

                CLDMessage wrapper = new CLDMessage()
                {
                    Command = (ushort)CLDRootCommands.Commands.SystemCommand
                };
                wrapper.AddChild(executeCommand);
                status = SendMessage(wrapper);
                startTime = (long)globalTime.ElapsedMilliseconds;
            }

            return status;
        }

        /// <summary>
        /// Returns -1 until InitHandler has created a transfer engine; after that it returns that
        /// engine's percentage.
        /// </summary>
        public static int PipeTransferPercentageComplete()
        {
            int status = -1;
            if (pipeTransfer != null)
            {
                status = pipeTransfer.PercentageComplete();
            }
            return status;
        }
        /// <summary>
        /// Starts a pipe operation.  Can be either a local file (an update package e.g.) or a 'command' type transfer
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public static int StartPipe(string command)
        {
            // Command pipes send only the command text, and no local data follows.
            return StartPipe(command, PipeOperationType.Command, null, null);
        }

        public static int StartPipeFromFile(string command, string file)
        {
            // The file is hashed and opened before the start message goes out. If it cannot be
            // opened, -22 comes back and nothing is sent.
            return StartPipe(command, PipeOperationType.LocalFile, null, file);
        }

        /// <summary>
        /// A fresh transfer engine is built for the stream on each call.
        /// </summary>
        public static int StartPipeFromStream(string command, Stream stream)
        {
            return StartPipe(command, PipeOperationType.Stream, stream, null);
        }

        /// <summary>
        /// Sends RequestPipeClose with an empty payload. Handler treats a later PipeClosed packet
        /// as the end of the pipe.
        /// </summary>
        public static int ClosePipeTransfer()
        {
            CLDMessage m = new CLDMessage()
            {
                Command = (ushort)ProtocolCommands.RequestPipeClose,
                Data = new List<byte>(),
                Length = 0
            };
            CLDMessage wrapper = new CLDMessage()
            {
                Command = (ushort)CLDRootCommands.Commands.SystemCommand
            };
            wrapper.AddChild(m);
            return SendMessage(wrapper);
        }

        #region helpers

        /// <summary>
        /// The sender task sends this once all data has been handed out.
        /// </summary>
        private static int WatchPipeForCompletion()
        {
            CLDMessage m = new CLDMessage()
            {
                Command = (ushort)ProtocolCommands.WatchPipeForCompletion,
                Data = new List<byte>(),
                Length = 0
            };
            CLDMessage wrapper = new CLDMessage()
            {
                Command = (ushort)CLDRootCommands.Commands.SystemCommand               
            };
            wrapper.AddChild(m);
            return SendMessage(wrapper);
        }

        /// <summary>
        /// Shared start path. It returns -22 without sending when a pipe is already in progress, a
        /// file source cannot be opened, or the terminated command exceeds MAX_COMMAND_LENGTH;
        /// otherwise it returns the send status. The source is prepared before the length check, so
        /// an overlong command still leaves a file or stream opened and hashed.
        /// </summary>
        private static int StartPipe(string command, PipeOperationType opType, Stream stream, string fileName)
        {
            int status = -22;
            if (!pipeOperationInProgress)
            {
                List<byte> data = Encoding.ASCII.GetBytes(command).ToList<byte>();
                data.Add(0x00);
                // Stored before the reply arrives, because Handler uses it to decide whether to
                // start the sender task.
                pipeOperationType = opType;
                string error = string.Empty;
                switch (pipeOperationType)
                {
                    case PipeOperationType.LocalFile:
                        // The file case reuses the engine InitHandler built, so InitHandler must
                        // have run first.
                        if (pipeTransfer.Init(fileName, out error) != 0)
                        {
                            return status;
                        }
                        break;
                    case PipeOperationType.Stream:
                        pipeTransfer = new PipeTransfer(ref globalTime);
                        pipeTransfer.StreamLumpSize = StreamLumpSize;
                        pipeTransfer.Init(stream, out error);
                        break;
                }
                if (data.Count <= MAX_COMMAND_LENGTH)
                {
                    CLDMessage startPipe = new CLDMessage()
                    {
                        Command = (ushort)ProtocolCommands.StartPipe,
                        Data = data,
                        Length = (ushort)data.Count
                    };

                    CLDMessage wrapper = new CLDMessage()
                    {
                        Command = (ushort)CLDRootCommands.Commands.SystemCommand
                    };
                    wrapper.AddChild(startPipe);
                    status = SendMessage(wrapper);
                    startTime = (long)globalTime.ElapsedMilliseconds;
                }
            }
            return status;
        }

        private static bool transferServiceWorking = false;
        /// <summary>
        /// Runs the sender on a thread-pool task. Each pass builds a WritePipeData frame of pipe
        /// id, frame number and the next lump, so with a 1024-byte lump a full frame carries 1032
        /// bytes. The loop ends when all data is handed out, the source is not open, or Shutdown
        /// was called. The source is then closed and the device is asked to watch for completion.
        /// </summary>
        private static void ServicePipeTransfer()
        {
            // Set before the task starts, so Handler ignores a second StartPipeResponse that
            // arrives in the meantime.
            transferServiceWorking = true;
            Task.Factory.StartNew(() =>
            {
                // Registers the task with ThreadTracker; it is marked stopped at the end whether
                // or not a transfer ran.
                Guid t = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo()
                {
                    ManagedThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId,
                    HostingFunction = "Pipe transfer service thread"
                });
                //just asynchronously write the pipe
                if (pipeTransfer != null)
                {
                    bool timedOut = false;
                    while (!pipeTransfer.AllDataTransmitted() && !timedOut && !shutdownRequested)
                    {
                        if (pipeTransfer != null)
                        {
                            // A source that is not open ends the loop through timedOut instead of
                            // spinning.
                            if (pipeTransfer.fileOpen)
                            {

                                // Captured before GetData raises FrameNumber, so the first frame
                                // goes out as 1, matching the numbering a rewind uses.
                                int pipeFrameNumber = pipeTransfer.FrameNumber;

                                // Refreshes the activity time that IsTimedOut measures.
                                pipeTransfer.UpdateLastActivityTime(globalTime.ElapsedMilliseconds);
                                List<byte> data = new List<byte>();
                                // Locking the engine stops a DataFrameRewind from Handler from
                                // moving the source while the header and lump are assembled.
                                lock (pipeTransfer)
                                {
                                    data.AddRange(ByteStuffing.PrimitiveToLittleArray(pipeOperationId));
                                    data.AddRange(ByteStuffing.PrimitiveToLittleArray(pipeFrameNumber));
                                    //gets the next data lump from the transfer object
                                    data.AddRange(pipeTransfer.GetData());
                                }
                                CLDMessage writePipeData = new CLDMessage()
                                {
                                    Command = (ushort)ProtocolCommands.WritePipeData,
                                    Data = data,
                                    Length = (ushort)data.Count
                                };
                                CLDMessage wrapper = new CLDMessage()
                                {
                                    Command = (ushort)CLDRootCommands.Commands.SystemCommand
                                };
                                wrapper.AddChild(writePipeData);
                                // Resetting before each send means only an acknowledgement that
                                // arrives after this point can release the wait below.
                                pipeTransfer.OutgoingSemaphore.Reset();
                                SendMessage(wrapper);
                                // On every fiftieth frame (50, 100, and so on) the sender waits up
                                // to 4000 ms for a DataFrameAckn. It then carries on whether or
                                // not one came, so this only throttles the flow.
                                if ((pipeFrameNumber % 50) == 0)
                                {
                                    pipeTransfer.OutgoingSemaphore.WaitOne(4000);
                                    //delay here
                                    pipeTransfer.OutgoingSemaphore.Reset();
                                }
                            }
                            else
                            {
                                timedOut = true;
                            }
                        }
                    }
                    // Cleared before closing so that Handler, on PipeClosed, knows no sender is
                    // still reading the source.
                    transferServiceWorking = false;

                    //we are done at this point
                    //we will close data now
                    pipeTransfer.Complete();
                    WatchPipeForCompletion();
                }
                ThreadTracker.MarkStopped(t);
            });
        }
        #endregion
        /// <summary>
        /// Entry point for raw bytes from the device. It splits them into CLD messages and
        /// dispatches each by command code: it acknowledges command responses and pipe closure,
        /// starts the sender after a successful pipe start, and passes rewinds and frame
        /// acknowledgements to the transfer engine. Packets with unexpected lengths are skipped
        /// without a reply.
        /// </summary>
        public static void Handler(List<byte> rawData)
        {
            List<CLDMessage> packets = cldProcessor.CLDGetComponents(rawData, false, false, true);

            foreach (CLDMessage packet in packets)
            {
                switch (packet.Command)
                {
                    case (ushort)ProtocolCommands.CommandResponse:
                        // The payload is a four-byte little-endian return code followed by one
                        // response-type byte. Shorter packets are dropped without an
                        // acknowledgement.
                        if (packet.Length >= 5)
                        {
                            int returnCode = ByteStuffing.LittleArrayToPrimitive(packet.Data.GetRange(0, 4), typeof(Int32));
                            InternalEventLog.AddEntry("Command response received with return code " + returnCode,
                                                     InternalEventLog.InternalEventLogEntry.EntryArea.DriverSuite,
                                                     InternalEventLog.InternalEventLogEntry.EntryType.Info);
                            // The acknowledgement goes out before subscribers are told, so a slow
                            // subscriber does not delay it.
                            CLDMessage ACK = new CLDMessage()
                            {
                                Command = (ushort)ProtocolCommands.CompletionAcknowledgeConfirm,
                                Data = new List<byte>(),
                                Length = 0
                            };
                            CLDMessage wrapper = new CLDMessage()
                            {
                                Command = (ushort)CLDRootCommands.Commands.SystemCommand
                            };
                            wrapper.AddChild(ACK);
                            SendMessage(wrapper);
                            if (CommandResultReceived != null)
                            {
                                CommandResultReceived(returnCode, (CommandResponseType)packet.Data[4]);
                            }
                        }
                        break;
                    case (ushort)ProtocolCommands.StartPipeResponse:
                        // Only packets of exactly four bytes are accepted, and only while no
                        // sender task is running.
                        if ((packet.Length == PIPE_ID_SIZE) && (!transferServiceWorking))
                        {
                            pipeOperationId = ByteStuffing.LittleArrayToPrimitive(packet.Data.GetRange(0, PIPE_ID_SIZE), typeof(Int32));
                            // Non-negative ids are real pipes; negative ones are the start result
                            // codes.
                            if (pipeOperationId >= 0)
                            {
                                // Command pipes are also marked in progress here and stay so until
                                // PipeClosed.
                                pipeOperationInProgress = true;
                                // open pipe and fire off an async task here to start the data transfer
                                if ((pipeOperationType == PipeOperationType.LocalFile) ||
                                    (pipeOperationType == PipeOperationType.Stream))
                                {
                                    ServicePipeTransfer();
                                }
                            }
                            else
                            {
                                if (pipeOperationId == (int)PipeOperationStartResultCodes.PipeOperationAlreadyInProgress)
                                {
                                    // The source prepared by StartPipe is closed when the device
                                    // refuses the pipe.
                                    pipeTransfer.Complete();
                                    if (PipeOperationStateChanged != null)
                                    {
                                        PipeOperationStateChanged(PipeOperationState.StartFailAlreadyRunning);
                                    }
                                }
                                else
                                {
                                    pipeTransfer.Complete();
                                    if (PipeOperationStateChanged != null)
                                    {
                                        PipeOperationStateChanged(PipeOperationState.FailedToStart);
                                    }
                                }
                            }
                        }
                        break;
                    case (ushort)ProtocolCommands.PipeClosed:
                        if (packet.Length == PIPE_ID_SIZE)
                        {
                            int pid = ByteStuffing.LittleArrayToPrimitive(packet.Data.GetRange(0, PIPE_ID_SIZE), typeof(Int32));
                            pipeOperationInProgress = false;
                            // The result is Complete only if every byte was handed out; otherwise
                            // it is FailedShortOperation.
                            PipeOperationState opState = PipeOperationState.Complete;
                            // Locked so the check does not run while the sender is building a
                            // frame.
                            lock (pipeTransfer)
                            {
                                if (!pipeTransfer.AllDataTransmitted())
                                {
                                    opState = PipeOperationState.FailedShortOperation;
                                }
                            }
                            CLDMessage ACK = new CLDMessage()
                            {
                                Command = (ushort)ProtocolCommands.CompletionAcknowledgeConfirm,
                                Data = new List<byte>(),
                                Length = 0
                            };
                            CLDMessage wrapper = new CLDMessage()
                            {
                                Command = (ushort)CLDRootCommands.Commands.SystemCommand
                            };
                            wrapper.AddChild(ACK);
                            SendMessage(wrapper);
                            if (PipeOperationStateChanged != null)
                            {
                                // The source is closed here only when someone is subscribed to the
                                // event and no sender task is still reading it.
                                if (!transferServiceWorking)
                                {
                                    pipeTransfer.Complete();
                                }
                                PipeOperationStateChanged(opState);
                            }
                        }
                        break;
                    case (ushort)ProtocolCommands.DataFrameRewind:
                        // The payload is the pipe id followed by the frame number to resume from.
                        // The engine repositions so that the next frame sent carries that number.
                        if (packet.Length == (PIPE_ID_SIZE + DATA_FRAME_NUM_SIZE))
                        {
                            int pid = ByteStuffing.LittleArrayToPrimitive(packet.Data.GetRange(0, PIPE_ID_SIZE), typeof(Int32));
                            int frame = ByteStuffing.LittleArrayToPrimitive(packet.Data.GetRange(PIPE_ID_SIZE, DATA_FRAME_NUM_SIZE), typeof(Int32));
                            lock (pipeTransfer)
                            {
                                pipeTransfer.RewindData(frame);
                            }
                        }
                        break;
                    case (ushort)ProtocolCommands.DataFrameAckn:
                        if (packet.Length == (PIPE_ID_SIZE + DATA_FRAME_NUM_SIZE))
                        {
                            int pid = ByteStuffing.LittleArrayToPrimitive(packet.Data.GetRange(0, PIPE_ID_SIZE), typeof(Int32));
                            int frame = ByteStuffing.LittleArrayToPrimitive(packet.Data.GetRange(PIPE_ID_SIZE, DATA_FRAME_NUM_SIZE), typeof(Int32));
                            lock (pipeTransfer)
                            {
                                // Releases a sender that is waiting on a fiftieth frame.
                                pipeTransfer.OutgoingSemaphore.Set();
                                //signal the transmitter here
                            }
                        }
                        break;
                    // These two codes need no action when received.
                    case (ushort)ProtocolCommands.WatchPipeForCompletion:
                        break;
                    case (ushort)ProtocolCommands.CompletionAcknowledgeConfirm:
                        break;
                }
            }
        }
    }
}
