namespace Seldelio.ZENDAVIK.DriverSuite.UGAS.ProtocolHandlers
{
    using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;
    using Seldelio.ZENDAVIK.Support;
    using Seldelio.ZENDAVIK.Support.Delegates;
    using Seldelio.ZENDAVIK.Support.Types;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Encapsulates file transfers between the host and the target (CLD root category 14).
    /// Every transfer carries a number chosen by the host, so several can run at once. Files go
    /// to the target in chunks, each sent once the target has acknowledged the one before; files
    /// come from the target in chunks the host asks for, each once the one before has arrived.
    /// A file is checked against the MD5 hash sent ahead of it.
    /// </summary>
    public static class FileTransfer
    {
        #region Declarations
        /// <summary>
        /// CLD protocol message Ids.
        /// </summary>
        public enum ProtocolCommands
        {
            /// <summary>Host to target: number, flags, length, MD5 hash, remote path.</summary>
            TransferBegin = 0x01,
            /// <summary>Target to host: number, status (0 accepted).</summary>
            TransferBeginResponse = 0x02,
            /// <summary>Host to target: number, offset, data.</summary>
            TransferData = 0x03,
            /// <summary>Target to host: number, the offset of the next byte expected.</summary>
            TransferDataAck = 0x04,
            /// <summary>Target to host: number, status (0 stored and hash matched).</summary>
            TransferComplete = 0x05,
            /// <summary>Host to target: number, flags, remote path.</summary>
            FileRequest = 0x06,
            /// <summary>Target to host: number, status (0 found), length, MD5 hash.</summary>
            FileRequestResponse = 0x07,
            /// <summary>Host to target: number, offset, byte count.</summary>
            FileDataRequest = 0x08,
            /// <summary>Target to host: number, offset, data.</summary>
            FileData = 0x09,
            /// <summary>Host to target: number, status (0 received and hash matched).</summary>
            FileRequestComplete = 0x0A
        }

        /// <summary>
        /// The size of the transfer number, offset, length and count fields.
        /// </summary>
        private const int FIELD_SIZE = 4;

        /// <summary>
        /// The size of an MD5 hash.
        /// </summary>
        private const int MD5_SIZE = 16;

        /// <summary>
        /// A transfer whose target has not answered for this long fails.
        /// </summary>
        private const int TIME_OUT_ms = 10000;

        /// <summary>
        /// How often the sweeper looks for transfers that timed out.
        /// </summary>
        private const int SWEEP_INTERVAL_ms = 500;

        /// <summary>
        /// The SendMessageFunction.
        /// </summary>
        private static UGASCommon.SendMessageToDeviceDelegate SendMessageFunction;

        /// <summary>
        /// The Protocol buffer and control.
        /// </summary>
        private static CLDProcessor cldProcessor = new CLDProcessor();

        /// <summary>
        /// The transfers in progress, by transfer number.
        /// </summary>
        private static Dictionary<int, Transfer> transfers = new Dictionary<int, Transfer>();

        /// <summary>
        /// The last transfer number given out.
        /// </summary>
        private static int lastTransferNumber;

        /// <summary>
        /// The time base for the timeouts.
        /// </summary>
        private static Stopwatch globalTime = Stopwatch.StartNew();

        /// <summary>
        /// Token to allow the sweeper task to be shut down.
        /// </summary>
        private static CancellationTokenSource shutdownCancellationSource;

        /// <summary>
        /// A flag that there is an imminent shutdown.
        /// </summary>
        private static bool shutdownRequested;

        /// <summary>
        /// One transfer in either direction.
        /// </summary>
        private class Transfer
        {
            /// <summary>The id given to the caller of an outgoing transfer.</summary>
            public Guid Id;
            /// <summary>True when the file goes from the host to the target.</summary>
            public bool Outgoing;
            /// <summary>The remote path of the file.</summary>
            public string RemotePath;
            /// <summary>The file's contents (outgoing) or the bytes received so far (incoming).</summary>
            public MemoryStream Data;
            /// <summary>The length of the file.</summary>
            public int Length;
            /// <summary>The MD5 hash of the file.</summary>
            public byte[] Hash;
            /// <summary>The largest number of bytes in one chunk.</summary>
            public int ChunkSize;
            /// <summary>The time of the last message from the target.</summary>
            public long LastActivityTime;
        }
        #endregion

        /// <summary>
        /// An event triggered when a transfer to the target ends, well or badly.
        /// </summary>
        public static event FileTransferStateChangedDelegate FileTransferStateChanged;

        /// <summary>
        /// The delegate for a file received from the target.
        /// </summary>
        /// <param name="path">The remote path the file was requested from.</param>
        /// <param name="data">The file's contents, positioned at the start.</param>
        public delegate void IncomingFileReceivedDelegate(string path, MemoryStream data);

        /// <summary>
        /// An event triggered when a file requested from the target has arrived whole.
        /// </summary>
        public static event IncomingFileReceivedDelegate IncomingFileReceived;

        /// <summary>
        /// Clears the transfers and starts the timeout sweeper.
        /// </summary>
        public static void InitHandler()
        {
            lock(transfers)
            {
                transfers.Clear();
            }
            shutdownRequested = false;
            shutdownCancellationSource = new CancellationTokenSource();
            Sweeper();
        }

        /// <summary>
        /// Indicate that we are going to shut down.
        /// </summary>
        public static void Shutdown()
        {
            shutdownRequested = true;
            if(shutdownCancellationSource != null)
            {
                shutdownCancellationSource.Cancel();
            }
        }

        /// <summary>
        /// Store the SendMessageFunction.
        /// </summary>
        /// <param name="s">The SendMessageFunction.</param>
        public static void SetSendMessageFunction(UGASCommon.SendMessageToDeviceDelegate s)
        {
            SendMessageFunction = s;
        }

        /// <summary>
        /// Gets whether any transfer is in progress.
        /// </summary>
        /// <returns>True while a file is moving in either direction.</returns>
        public static bool IsTransferInProgress()
        {
            lock(transfers)
            {
                return transfers.Count > 0;
            }
        }

        /// <summary>
        /// Start sending a local file to the target.
        /// </summary>
        /// <param name="localFileName">The file to send.</param>
        /// <param name="isSystemFile">True for a file the service itself puts on the target; sent in the flags.</param>
        /// <param name="targetName">The file name on the target.</param>
        /// <param name="targetPath">The directory on the target.</param>
        /// <param name="id">The id that FileTransferStateChanged reports the transfer under.</param>
        /// <returns>An error indicator, 0 if no error has occurred.</returns>
        public static int StartTransferFromFile(string localFileName, bool isSystemFile, string targetName, string targetPath, out Guid id)
        {
            id = Guid.Empty;
            MemoryStream data;
            try
            {
                data = new MemoryStream(File.ReadAllBytes(localFileName));
            }
            catch(Exception e)
            {
                Trace.WriteLine("File transfer: cannot read " + localFileName + ": " + e.Message);
                return -1;
            }
            return StartTransferFromStream(data, isSystemFile, targetName, targetPath, out id, (int)SystemProgramming.FLASH_MOD_PAYLOAD_SIZE_BYTES);
        }

        /// <summary>
        /// Start sending a stream, from its start, to the target.
        /// </summary>
        /// <param name="stream">The data to send.</param>
        /// <param name="isSystemFile">True for a file the service itself puts on the target; sent in the flags.</param>
        /// <param name="targetName">The file name on the target.</param>
        /// <param name="targetPath">The directory on the target.</param>
        /// <param name="id">The id that FileTransferStateChanged reports the transfer under.</param>
        /// <param name="chunkSize">The largest number of bytes in one chunk.</param>
        /// <returns>An error indicator, 0 if no error has occurred.</returns>
        public static int StartTransferFromStream(Stream stream, bool isSystemFile, string targetName, string targetPath, out Guid id, int chunkSize)
        {
            Transfer t = new Transfer
            {
                Id = Guid.NewGuid(),
                Outgoing = true,
                RemotePath = CombineRemotePath(targetPath, targetName),
                Data = new MemoryStream(),
                ChunkSize = Math.Max(1, chunkSize),
                LastActivityTime = globalTime.ElapsedMilliseconds
            };
            id = t.Id;
            stream.Position = 0;
            stream.CopyTo(t.Data);
            t.Length = (int)t.Data.Length;
            t.Hash = MD5Provider.HashBytes(t.Data.GetBuffer(), 0, t.Length);

            List<byte> data = new List<byte>();
            int number = AddTransfer(t);
            data.AddRange(ByteStuffing.PrimitiveToLittleArray(number));
            data.Add((byte)(isSystemFile ? 0x01 : 0x00));
            data.AddRange(ByteStuffing.PrimitiveToLittleArray(t.Length));
            data.AddRange(t.Hash);
            data.AddRange(Encoding.ASCII.GetBytes(t.RemotePath));
            data.Add(0x00);

            int status = SendMessage(ProtocolCommands.TransferBegin, data);
            if(status != 0)
            {
                RemoveTransfer(number);
            }
            return status;
        }

        /// <summary>
        /// Ask the target for a file. IncomingFileReceived is raised with the path when it has
        /// arrived whole.
        /// </summary>
        /// <param name="remotePath">The path of the file on the target.</param>
        /// <param name="isSystemFile">True for a file the service itself asks for; sent in the flags.</param>
        /// <returns>An error indicator, 0 if no error has occurred.</returns>
        public static int RequestFileFromTarget(string remotePath, bool isSystemFile)
        {
            Transfer t = new Transfer
            {
                Id = Guid.NewGuid(),
                Outgoing = false,
                RemotePath = remotePath,
                Data = new MemoryStream(),
                ChunkSize = (int)SystemProgramming.FLASH_MOD_PAYLOAD_SIZE_BYTES,
                LastActivityTime = globalTime.ElapsedMilliseconds
            };
            List<byte> data = new List<byte>();
            int number = AddTransfer(t);
            data.AddRange(ByteStuffing.PrimitiveToLittleArray(number));
            data.Add((byte)(isSystemFile ? 0x01 : 0x00));
            data.AddRange(Encoding.ASCII.GetBytes(remotePath));
            data.Add(0x00);

            int status = SendMessage(ProtocolCommands.FileRequest, data);
            if(status != 0)
            {
                RemoveTransfer(number);
            }
            return status;
        }

        /// <summary>
        /// Process Incoming CLD Messages.
        /// </summary>
        /// <param name="rawData">Incoming raw data.</param>
        public static void Handler(List<byte> rawData)
        {
            foreach(CLDMessage m in cldProcessor.CLDGetComponents(rawData, false, false, true))
            {
                // Every message starts with the transfer number; unknown numbers are dropped.
                if(m.Data == null || m.Data.Count < FIELD_SIZE + 1)
                {
                    continue;
                }
                int number = ByteStuffing.LittleArrayToPrimitive(m.Data.GetRange(0, FIELD_SIZE), typeof(int));
                Transfer t;
                lock(transfers)
                {
                    if(!transfers.TryGetValue(number, out t))
                    {
                        continue;
                    }
                }
                t.LastActivityTime = globalTime.ElapsedMilliseconds;

                switch(m.Command)
                {
                    case (ushort)ProtocolCommands.TransferBeginResponse:
                        if(m.Data[FIELD_SIZE] == 0)
                        {
                            SendNextChunk(number, t, 0);
                        }
                        else
                        {
                            EndOutgoing(number, t, false, FileTransferStates.FileError);
                        }
                        break;
                    case (ushort)ProtocolCommands.TransferDataAck:
                        if(m.Data.Count >= 2 * FIELD_SIZE)
                        {
                            int next = ByteStuffing.LittleArrayToPrimitive(m.Data.GetRange(FIELD_SIZE, FIELD_SIZE), typeof(int));
                            // Once every byte is acknowledged, the target's TransferComplete ends
                            // the transfer.
                            if(next < t.Length)
                            {
                                SendNextChunk(number, t, next);
                            }
                        }
                        break;
                    case (ushort)ProtocolCommands.TransferComplete:
                        if(m.Data[FIELD_SIZE] == 0)
                        {
                            EndOutgoing(number, t, true, FileTransferStates.TransferComplete);
                        }
                        else
                        {
                            EndOutgoing(number, t, false, FileTransferStates.FileError);
                        }
                        break;
                    case (ushort)ProtocolCommands.FileRequestResponse:
                        if(m.Data[FIELD_SIZE] == 0 && m.Data.Count >= 1 + 2 * FIELD_SIZE + MD5_SIZE)
                        {
                            t.Length = ByteStuffing.LittleArrayToPrimitive(m.Data.GetRange(FIELD_SIZE + 1, FIELD_SIZE), typeof(int));
                            t.Hash = m.Data.GetRange(1 + 2 * FIELD_SIZE, MD5_SIZE).ToArray();
                            RequestNextChunkOrFinish(number, t);
                        }
                        else
                        {
                            Trace.WriteLine("File transfer: the target has no file " + t.RemotePath + ".");
                            RemoveTransfer(number);
                        }
                        break;
                    case (ushort)ProtocolCommands.FileData:
                        if(m.Data.Count >= 2 * FIELD_SIZE)
                        {
                            int offset = ByteStuffing.LittleArrayToPrimitive(m.Data.GetRange(FIELD_SIZE, FIELD_SIZE), typeof(int));
                            // Only the chunk that continues the file is taken; a repeat is ignored.
                            if(offset == t.Data.Length)
                            {
                                int count = Math.Min(m.Data.Count - 2 * FIELD_SIZE, t.Length - offset);
                                t.Data.Write(m.Data.GetRange(2 * FIELD_SIZE, count).ToArray(), 0, count);
                                RequestNextChunkOrFinish(number, t);
                            }
                        }
                        break;
                }
            }
        }

        #region helpers

        /// <summary>
        /// Joins a directory and a file name on the target.
        /// </summary>
        private static string CombineRemotePath(string targetPath, string targetName)
        {
            if(String.IsNullOrEmpty(targetPath))
            {
                return targetName;
            }
            return targetPath.TrimEnd('/') + "/" + targetName;
        }

        /// <summary>
        /// Gives a transfer its number and adds it to the table.
        /// </summary>
        private static int AddTransfer(Transfer t)
        {
            lock(transfers)
            {
                lastTransferNumber++;
                transfers.Add(lastTransferNumber, t);
                return lastTransferNumber;
            }
        }

        /// <summary>
        /// Takes a transfer out of the table.
        /// </summary>
        private static bool RemoveTransfer(int number)
        {
            lock(transfers)
            {
                return transfers.Remove(number);
            }
        }

        /// <summary>
        /// Sends the chunk of an outgoing file that starts at offset.
        /// </summary>
        private static void SendNextChunk(int number, Transfer t, int offset)
        {
            int count = Math.Min(t.ChunkSize, t.Length - offset);
            List<byte> data = new List<byte>();
            data.AddRange(ByteStuffing.PrimitiveToLittleArray(number));
            data.AddRange(ByteStuffing.PrimitiveToLittleArray(offset));
            data.AddRange(t.Data.GetBuffer().Skip(offset).Take(count));
            if(SendMessage(ProtocolCommands.TransferData, data) != 0)
            {
                EndOutgoing(number, t, false, FileTransferStates.TransferError);
            }
        }

        /// <summary>
        /// Asks for the next chunk of an incoming file or, once it is whole, checks its hash,
        /// tells the target and hands it on.
        /// </summary>
        private static void RequestNextChunkOrFinish(int number, Transfer t)
        {
            List<byte> data = new List<byte>();
            data.AddRange(ByteStuffing.PrimitiveToLittleArray(number));
            if(t.Data.Length < t.Length)
            {
                data.AddRange(ByteStuffing.PrimitiveToLittleArray((int)t.Data.Length));
                data.AddRange(ByteStuffing.PrimitiveToLittleArray(Math.Min(t.ChunkSize, t.Length - (int)t.Data.Length)));
                SendMessage(ProtocolCommands.FileDataRequest, data);
                return;
            }

            RemoveTransfer(number);
            bool hashMatches = MD5Provider.HashBytes(t.Data.GetBuffer(), 0, t.Length).SequenceEqual(t.Hash);
            data.Add((byte)(hashMatches ? 0x00 : 0x01));
            SendMessage(ProtocolCommands.FileRequestComplete, data);
            if(!hashMatches)
            {
                Trace.WriteLine("File transfer: " + t.RemotePath + " arrived with a wrong MD5 hash.");
            }
            else if(IncomingFileReceived != null)
            {
                t.Data.Position = 0;
                IncomingFileReceived(t.RemotePath, t.Data);
            }
        }

        /// <summary>
        /// Ends an outgoing transfer once and reports its state.
        /// </summary>
        private static void EndOutgoing(int number, Transfer t, bool success, FileTransferStates state)
        {
            if(RemoveTransfer(number) && FileTransferStateChanged != null)
            {
                FileTransferStateChanged(t.Id, success, state);
            }
        }

        /// <summary>
        /// Send a message to the target, as a child of a file transfer root message.
        /// </summary>
        /// <returns>An error indicator, 0 if no error has occurred.</returns>
        private static int SendMessage(ProtocolCommands command, List<byte> data)
        {
            int retVal = -1;
            CLDMessage m = new CLDMessage
            {
                Command = (ushort)CLDRootCommands.Commands.FileTransfer
            };
            m.AddChild(new CLDMessage
            {
                Command = (ushort)command,
                Data = data
            });
            // If no send function has been set, the message is dropped and -1 is returned.
            if(SendMessageFunction != null)
            {
                retVal = SendMessageFunction(m, false);
            }
            return retVal;
        }

        /// <summary>
        /// Fails the transfers whose target has stopped answering.
        /// </summary>
        private static void Sweeper()
        {
            Task.Factory.StartNew(() =>
            {
                Guid trackingId = ThreadTracker.AddThread(new ThreadTracker.ThreadInfo
                {
                    ManagedThreadId = Thread.CurrentThread.ManagedThreadId,
                    HostingFunction = "File transfer sweeper thread"
                });
                while(!shutdownRequested)
                {
                    List<KeyValuePair<int, Transfer>> timedOut;
                    lock(transfers)
                    {
                        timedOut = transfers.Where(x => globalTime.ElapsedMilliseconds - x.Value.LastActivityTime > TIME_OUT_ms).ToList();
                    }
                    foreach(KeyValuePair<int, Transfer> x in timedOut)
                    {
                        if(x.Value.Outgoing)
                        {
                            EndOutgoing(x.Key, x.Value, false, FileTransferStates.TransferError);
                        }
                        else
                        {
                            Trace.WriteLine("File transfer: the target stopped sending " + x.Value.RemotePath + ".");
                            RemoveTransfer(x.Key);
                        }
                    }
                    Thread.Sleep(SWEEP_INTERVAL_ms);
                }
                ThreadTracker.MarkStopped(trackingId);
            }, shutdownCancellationSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        #endregion
    }
}
