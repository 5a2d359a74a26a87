/*
 * Runs update instructions on a USB-connected target and turns the target's asynchronous replies
 * into blocking results. Init opens the USB core and hooks the SystemInteraction, FileTransfer and
 * SystemCommand handlers to SendMessageToDevice and to this class's callbacks. It then starts two
 * loops: Service copies raw reads into rawPacketBuffer and signals processDataSemaphore, and
 * ProtocolHandler drains that buffer and routes each decoded CLD message by command number.
 * PerformInstruction resets updateSequencerSemaphore, starts one operation and waits. The
 * callbacks record failure in subOperationFailed or sequenceAction and then set the semaphore.
 * PerformInstruction needs a successful Init, because the semaphore is created there.
 */
using Seldelio.ZENDAVIK.Common.Usb;
using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;
using Seldelio.ZENDAVIK.DriverSuite.UGAS.ProtocolHandlers;
using static Seldelio.ZENDAVIK.Software.Secure.TargetSoftwarePackage;
using static Seldelio.ZENDAVIK.Software.Secure.TargetSoftwarePackage.UpdateSequence;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.Support.Collections;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.Support.Types;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Seldelio.ZENDAVIK.GUS.Backend
{
    public class CoreUpdateProvider
    {
        internal delegate void ProgressNotificationDelegate(int percentageComplete);
        internal delegate System.IO.Stream AcquireFileFromPackageDelegate(string fileName);

        /// <summary>
        /// 16384 bytes: the transfer size given to the USB core and the size of readBuffer.
        /// </summary>
        const int USB_RAW_XFER_SIZE = 1024 * 16;
        /// <summary>
        /// Given to the USB core as its I/O timeout, and also used as the poll period of the
        /// PipeWatcher and SendKeepAlive loops.
        /// </summary>
        const int USB_IO_TIMEOUT_ms = 500;
        /// <summary>
        /// Chunk size for streamed data, given both to SystemCommand.StreamLumpSize and to every
        /// stream file transfer.
        /// </summary>
        const int DATA_STREAM_PACKET_SIZE = 16300;
        /// <summary>
        /// The wait in milliseconds is the stream's byte length times this value, so a 50,000-byte
        /// file gets 100,000 ms.
        /// </summary>
        const int FILE_TRANSFER_TIMEOUT_KB_PER_ms = 2;

        UsbCommonCoreManaged usbCore;
        /// <summary>
        /// Set by Service after each enqueue, then waited on and reset by ProtocolHandler.
        /// </summary>
        ManualResetEvent processDataSemaphore;
        Guid usbDeviceGuid;
        bool shutdownRequested;
        /// <summary>
        /// Reused for every read, so each read's bytes are copied into a new packet before the next
        /// read overwrites them.
        /// </summary>
        byte[] readBuffer;
        CLDProcessor cldProcessor;

        /// <summary>
        /// Written through the out parameter when a transfer starts. FileTransferStateChanged acts
        /// only on events carrying this id.
        /// </summary>
        Guid currentFileTransfer;
        /// <summary>
        /// Manual-reset event that ends the wait for one instruction. Each step resets it before it
        /// starts its operation.
        /// </summary>
        ManualResetEvent updateSequencerSemaphore;

        Stopwatch globalTime;

        /// <summary>
        /// Written only by PipeOperationStateChanged and read only by the PipeFile step. It keeps
        /// its last value between steps and starts as Continue, the enum default.
        /// </summary>
        SequencerAction sequenceAction;
        enum SequencerAction
        {
            Continue,
            Retry
        }

        bool pipeWatcherRun;

        CancellationTokenSource shutdownCancellationSource;

        /// <summary>
        /// Cleared at the start of each PerformInstruction call. It is set by failure callbacks, by
        /// a mismatched command return code, or by a timed-out transfer.
        /// </summary>
        bool subOperationFailed;
        /// <summary>
        /// Service reads from USB only while this is true, so SetTargetConnected(true) is needed
        /// before any replies are processed.
        /// </summary>
        bool targetConnected;

        /// <summary>
        /// While true, Init returns 0 without rebuilding anything. Shutdown clears it.
        /// </summary>
        bool isInitialised;

        ProductIdData productIdData;
        /// <summary>
        /// Set on the first non-null product data and never reset, so later callers get the cached
        /// value without waiting.
        /// </summary>
        ManualResetEvent productIdDataSemaphore;

        public CoreUpdateProvider()
        {
            pipeWatcherRun = false;
            globalTime = new System.Diagnostics.Stopwatch();
            globalTime.Restart();

            targetConnected = false;

            isInitialised = false;
            productIdData = null;
            productIdDataSemaphore = new ManualResetEvent(false);
        }

        public void SetTargetConnected(bool connected)
        {
            targetConnected = connected;
        }

        /// <summary>
        /// Both are set by the Command step before the command is sent, and read by
        /// CommandResultReceived when the result arrives.
        /// </summary>
        int commandExpectedReturnCode;
        bool ignoreCommandReturnCode;

        /// <summary>
        /// Service is the only producer and ProtocolHandler the only consumer.
        /// </summary>
        FixedSizeQueue<RawDataPacket> rawPacketBuffer;

        /// <summary>
        /// Returns 0 when already initialised or when USB initialisation succeeds, and -1 when all
        /// three attempts fail. A failed call leaves isInitialised false, so calling again retries
        /// from scratch.
        /// </summary>
        public int Init(string usbDeviceGuid)
        {
            int rv = -1;

            if (!isInitialised)
            {
                // An unparsable string leaves the device Guid as Guid.Empty, which is passed on to
                // the USB core unchanged.
                Guid.TryParse(usbDeviceGuid, out this.usbDeviceGuid);

                shutdownCancellationSource = new CancellationTokenSource();
                shutdownRequested = false;

                pipeWatcherRun = false;

                processDataSemaphore = new ManualResetEvent(false);

                rawPacketBuffer = new FixedSizeQueue<RawDataPacket>();

                usbCore = new UsbCommonCoreManaged(this.usbDeviceGuid, USB_IO_TIMEOUT_ms, USB_RAW_XFER_SIZE, UsbCommonCoreManaged.WriteMode.Cache);

                int init = -1;
                int ct = 0;

                // At most three attempts, each failure followed by a 5 s sleep, so three failures
                // take about 15 s before returning -1.
                do
                {
                    init = usbCore.Initialise();
                    if (init == 0)
                        break;
                    System.Threading.Thread.Sleep(5000);
                    ct++;
                } while (init != 0 && ct < 3);

                if (init == 0)
                {
                    cldProcessor = new CLDProcessor();
                    readBuffer = new byte[USB_RAW_XFER_SIZE];

                    updateSequencerSemaphore = new ManualResetEvent(false);

                    // Every protocol handler sends through SendMessageToDevice, and their result
                    // events feed the sequencer callbacks below.
                    SystemInteraction.SetSendMessageFunction(SendMessageToDevice);

                    FileTransfer.InitHandler();
                    FileTransfer.SetSendMessageFunction(SendMessageToDevice);
                    FileTransfer.FileTransferStateChanged += FileTransferStateChanged;

                    SystemCommand.StreamLumpSize = DATA_STREAM_PACKET_SIZE;
                    SystemCommand.InitHandler();
                    SystemCommand.SetSendMessageFunction(SendMessageToDevice);
                    SystemCommand.CommandResultReceived += CommandResultReceived;
                    SystemCommand.PipeOperationStateChanged += PipeOperationStateChanged;

                    SystemInteraction.ProductIdDataChanged += HandleProductIdDataChanged;
                    
                    // The consumer loop starts before the reader loop, so packets are drained as
                    // soon as Service enqueues them.
                    ProtocolHandler();
                    isInitialised = true;
                    Service();
                    rv = 0;
                }
            }
            else
            {
                rv = 0;
            }

            return rv;
        }

        /// <summary>
        /// Only sends the request. The reply arrives through HandleProductIdDataChanged.
        /// </summary>
        public void RequestProductIdData()
        {
            SystemInteraction.GetProductIdData();
        }

        void HandleProductIdDataChanged(ProductIdData pid)
        {
            // A null result is ignored, so a caller blocked in GetProductIdDataBlocking keeps
            // waiting until its timeout.
            if(pid != null)
            {
                productIdData = pid;
                productIdDataSemaphore.Set();
            }
        }

        /// <summary>
        /// Returns the cached data at once if present. Otherwise it waits up to timeout ms for the
        /// first reply and returns null when the wait times out.
        /// </summary>
        public ProductIdData GetProductIdDataBlocking(int timeout)
        {
            if (productIdData != null)
                return productIdData;
            else
            {
                if (productIdDataSemaphore.WaitOne(timeout))
                    return productIdData;
                else
                    return null;
            }
        }

        /// <summary>
        /// Does not wait for the background tasks. Each loop exits the next time it checks
        /// shutdownRequested or pipeWatcherRun.
        /// </summary>
        public void Shutdown()
        {
            isInitialised = false;
            shutdownRequested = true;

            if (shutdownCancellationSource != null)
                shutdownCancellationSource.Cancel();

            pipeWatcherRun = false;

            if (usbCore != null)
                usbCore.Shutdown();
        }

        /// <summary>
        /// Polls the pipe transfer percentage every 2 s until shutdown and discards the result.
        /// </summary>
        void SequenceMonitor()
        {
            Task.Factory.StartNew(() =>
            {
                while (!shutdownRequested)
                {
                    SystemCommand.PipeTransferPercentageComplete();

                    Thread.Sleep(2000);
                }
            });
        }

        void PipeWatcher()
        {
            // The flag is set before the task starts, so the loop's first check sees it. The
            // PipeFile step clears it after its wait.
            pipeWatcherRun = true;
            Task.Factory.StartNew(() =>
            {
                while (!shutdownRequested && pipeWatcherRun)
                {
                    // A result of -1 is not forwarded to progress. Any other value is reported
                    // as-is every 500 ms.
                    int res = SystemCommand.PipeTransferPercentageComplete();
                    if(res != -1)
                    {
                        NotifyProgress(res);
                    }

                    Thread.Sleep(USB_IO_TIMEOUT_ms);
                }
            });
        }

        /// <summary>
        /// Every 500 ms until shutdown, sends a command-17 message wrapping an empty command-24
        /// child.
        /// </summary>
        void SendKeepAlive()
        {
            Task.Factory.StartNew(() =>
            {
                while (!shutdownRequested)
                {
                    CLDMessage child = new CLDMessage() { Command = 24, Data = new List<byte>(), Length = 0 };

                    CLDMessage parent = new CLDMessage() { Command = 17 };
                    parent.AddChild(child);

                    SendMessageToDevice(parent);
                    Thread.Sleep(USB_IO_TIMEOUT_ms);
                }
            }, shutdownCancellationSource.Token);
        }

        void PipeOperationStateChanged(SystemCommand.PipeOperationState state)
        {
            // Complete reports 100% and marks Continue. The three failure states close the pipe
            // and mark Retry. Any other state leaves sequenceAction unchanged.
            switch(state)
            {
                case SystemCommand.PipeOperationState.Complete:
                    InternalEventLog.AddEntry("Pipe operation completed", InternalEventLog.InternalEventLogEntry.EntryArea.TargetFlashProgramUtility, InternalEventLog.InternalEventLogEntry.EntryType.InformationCommunication);
                    NotifyProgress(100);
                    sequenceAction = SequencerAction.Continue;
                    break;
                case SystemCommand.PipeOperationState.StartFailAlreadyRunning:
                case SystemCommand.PipeOperationState.FailedToStart:
                case SystemCommand.PipeOperationState.FailedShortOperation:
                    SystemCommand.ClosePipeTransfer();
                    sequenceAction = SequencerAction.Retry;
                    break;
            }

            // The event is set for every state, so the pipe step stops waiting on any outcome.
            updateSequencerSemaphore.Set();
        }

        /// <summary>
        /// The response type is not used. With expected code 0 and a returned code 3, the step
        /// fails unless IgnoreReturnCode was set, in which case it never fails on the code.
        /// </summary>
        private void CommandResultReceived(int returnCode, SystemCommand.CommandResponseType type)
        {
            InternalEventLog.AddEntry("Execute command completed", InternalEventLog.InternalEventLogEntry.EntryArea.TargetFlashProgramUtility, InternalEventLog.InternalEventLogEntry.EntryType.InformationCommunication);
            NotifyProgress(100);
            subOperationFailed = (!ignoreCommandReturnCode) && (returnCode != commandExpectedReturnCode);
            // Set only after the result is recorded, so the waiting step reads this check's result.
            updateSequencerSemaphore.Set();
        }

        void FileTransferStateChanged(Guid id, bool success, FileTransferStates state)
        {
            // An event for another transfer id is only logged and does not set the semaphore, so
            // the waiting step runs until its timeout.
            if (id == currentFileTransfer)
            {
                switch (state)
                {
                    case FileTransferStates.TransferComplete:
                        InternalEventLog.AddEntry("CUP: File transfer completed", InternalEventLog.InternalEventLogEntry.EntryArea.TargetFlashProgramUtility, InternalEventLog.InternalEventLogEntry.EntryType.InformationCommunication);
                        NotifyProgress(100);
                        updateSequencerSemaphore.Set();
                        break;

                    case FileTransferStates.FileError:
                    case FileTransferStates.TransferError:
                        InternalEventLog.AddEntry("CUP: File transfer failed: " + state.ToString(), InternalEventLog.InternalEventLogEntry.EntryArea.TargetFlashProgramUtility, InternalEventLog.InternalEventLogEntry.EntryType.CommunicationWarning);
                        NotifyProgress(100);
                        subOperationFailed = true;
                        updateSequencerSemaphore.Set();
                        break;
                }
            }
            else
            {
                InternalEventLog.AddEntry("CUP: File transfer completed for WRONG id: " + id.ToString(), InternalEventLog.InternalEventLogEntry.EntryArea.TargetFlashProgramUtility, InternalEventLog.InternalEventLogEntry.EntryType.CommunicationWarning);
            }
        }

        /// <summary>
        /// Ends the current wait early. The step then returns as if its operation had finished,
        /// using whatever failure flags are already set.
        /// </summary>
        internal void CancelCurrentInstruction()
        {
            if (updateSequencerSemaphore != null)
                updateSequencerSemaphore.Set();
        }


        /// <summary>
        /// Returns true when the step succeeded, and false on a timeout, failure or unknown action.
        /// Each branch resets the semaphore before starting its operation, so a signal left over
        /// from an earlier step cannot end this wait, and a fast reply still sets it.
        /// </summary>
        internal bool PerformInstruction(SequenceElement instruction, AcquireFileFromPackageDelegate acquireFile, Dictionary<string, object> variableResolver, List<string> conditionalProperties)
        {
            subOperationFailed = false;

            switch (instruction.UpdateAction)
            {
                case SequenceElement.ActionUpdate.ChangeDirectory:
                    updateSequencerSemaphore.Reset();
                    InternalEventLog.AddEntry("Issuing command \"Change Directory\" with data " + instruction.Directory, InternalEventLog.InternalEventLogEntry.EntryArea.TargetFlashProgramUtility, InternalEventLog.InternalEventLogEntry.EntryType.InformationCommunication);
                    SystemCommand.ChangeDirectory(instruction.Directory);
                    // A Timeout of 0 means wait without limit. The result depends only on whether
                    // the event was set in time; subOperationFailed is not checked here.
                    if (instruction.Timeout != 0)
                    {
                        return updateSequencerSemaphore.WaitOne((int)instruction.Timeout);
                    }
                    else
                    {
                        updateSequencerSemaphore.WaitOne();
                        return true;
                    }

                case SequenceElement.ActionUpdate.Command:
                    if (instruction.PreWaitTime != 0)
                    {
                        Thread.Sleep((int)instruction.PreWaitTime);
                    }

                    string command = string.Empty;

                    // ConditionCommand replaces Command only when ConditionProperty appears in
                    // conditionalProperties.
                    if (instruction.IsCommandConditional)
                    {
                        if (conditionalProperties.Contains(instruction.ConditionProperty))
                        {
                            command = instruction.ConditionCommand;
                        }
                        else
                        {
                            command = instruction.Command;
                        }
                    }
                    else
                    {
                        command = instruction.Command;
                    }

                    updateSequencerSemaphore.Reset();
                    InternalEventLog.AddEntry("Issuing command \"" + command + "\"", InternalEventLog.InternalEventLogEntry.EntryArea.TargetFlashProgramUtility, InternalEventLog.InternalEventLogEntry.EntryType.InformationCommunication);
                    // Stored before the command is sent, so CommandResultReceived compares against
                    // this step's values.
                    commandExpectedReturnCode = instruction.ExpectedReturnCode;
                    ignoreCommandReturnCode = instruction.IgnoreReturnCode;
                    SystemCommand.ExecuteCommand(command);
                    if (instruction.Timeout != 0)
                    {
                        if(updateSequencerSemaphore.WaitOne((int)instruction.Timeout))
                            return !subOperationFailed;
                        else
                            return false;
                    }
                    else
                    {
                        updateSequencerSemaphore.WaitOne();
                        return !subOperationFailed;
                    }

                case SequenceElement.ActionUpdate.FileTransfer:
                    // A LocalFile containing "$" names a variableResolver entry instead of a
                    // package file.
                    if(instruction.LocalFile.Contains("$"))
                    {
                        // A name with no entry returns true and skips the step. An entry whose
                        // value is null returns false.
                        if(variableResolver.ContainsKey(instruction.LocalFile))
                        {
                            if(variableResolver[instruction.LocalFile] != null)
                            {
                                // The length is read from the source stream before
                                // TransferFileFromStream copies it, and is used for the timeout.
                                long size = (variableResolver[instruction.LocalFile] as System.IO.Stream).Length;

                                updateSequencerSemaphore.Reset();
                                InternalEventLog.AddEntry("Issuing file transfer start for \"" + variableResolver[instruction.LocalFile] + "\" to target path \"" + instruction.TargetDirectory + "\\" + instruction.TargetFileName + "\"", InternalEventLog.InternalEventLogEntry.EntryArea.TargetFlashProgramUtility, InternalEventLog.InternalEventLogEntry.EntryType.InformationCommunication);
                                TransferFileFromStream(variableResolver[instruction.LocalFile] as System.IO.Stream, instruction.TargetFileName, instruction.TargetDirectory);
                                if (!updateSequencerSemaphore.WaitOne((int)(size * FILE_TRANSFER_TIMEOUT_KB_PER_ms)))
                                {
                                    subOperationFailed = true;
                                }

                                return !subOperationFailed;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return true;
                        }
                    }
                    else
                    {
                        // A null from acquireFile fails the step. Otherwise the stream is closed
                        // after the wait, whether or not it timed out.
                        System.IO.Stream localFile = acquireFile(instruction.LocalFile);

                        if (localFile != null)
                        {
                            long size = localFile.Length;

                            updateSequencerSemaphore.Reset();
                            InternalEventLog.AddEntry("Issuing file transfer start for \"" + instruction.LocalFile + "\" to target path \"" + instruction.TargetDirectory + "\\" + instruction.TargetFileName + "\"", InternalEventLog.InternalEventLogEntry.EntryArea.TargetFlashProgramUtility, InternalEventLog.InternalEventLogEntry.EntryType.InformationCommunication);
                            TransferFileFromStream(localFile, instruction.TargetFileName, instruction.TargetDirectory);
                            if (!updateSequencerSemaphore.WaitOne((int)(size * FILE_TRANSFER_TIMEOUT_KB_PER_ms)))
                            {
                                subOperationFailed = true;
                            }
                            localFile.Close();

                            return !subOperationFailed;
                        }

                        return false;
                    }

                case SequenceElement.ActionUpdate.PipeFile:
                    // The pipe step never retries: a Retry result or a timeout simply makes it
                    // return false.
                    System.IO.Stream localPipeFile = acquireFile(instruction.LocalFile);
                    if(localPipeFile != null)
                    {
                        long size = localPipeFile.Length;

                        // Progress polling starts before the pipe, and pipeWatcherRun is cleared
                        // after the wait to stop it.
                        PipeWatcher();
                        updateSequencerSemaphore.Reset();
                        InternalEventLog.AddEntry("Issuing pipe start for command \"" + instruction.Command + "\" using file \"" + instruction.LocalFile + "\"", InternalEventLog.InternalEventLogEntry.EntryArea.TargetFlashProgramUtility, InternalEventLog.InternalEventLogEntry.EntryType.InformationCommunication);
                        SystemCommand.StartPipeFromStream(instruction.Command, localPipeFile);
                        if (!updateSequencerSemaphore.WaitOne((int)(size*FILE_TRANSFER_TIMEOUT_KB_PER_ms)))
                        {
                            subOperationFailed = true;
                        }
                        pipeWatcherRun = false;

                        localPipeFile.Close();

                        // A timeout fails the step whatever pipe state was reported last.
                        return !subOperationFailed && (sequenceAction == SequencerAction.Continue);
                    }

                    return false;
            }

            // Any UpdateAction not handled above returns false.
            return false;
        }

        /// <summary>
        /// Runs until shutdown. While disconnected it sleeps 100 ms per pass; while connected,
        /// every positive read is copied into a fresh packet and queued.
        /// </summary>
        void Service()
        {
            Task.Factory.StartNew(() =>
            {
                while (!shutdownRequested)
                {
                    if(targetConnected)
                    {
                        int bytes = usbCore.ReadData(ref readBuffer);

                        if (bytes > 0)
                        {
                            RawDataPacket packet = new RawDataPacket();

                            packet.RawData = new byte[bytes];
                            packet.RawDataLen = bytes;

                            Buffer.BlockCopy(readBuffer, 0, packet.RawData, 0, bytes);

                            rawPacketBuffer.Enqueue(packet);

                            processDataSemaphore.Set();

                        }
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }
            }, shutdownCancellationSource.Token);
        }

        void ProtocolHandler()
        {
            // Drains every queued packet and then blocks on processDataSemaphore. The event is
            // reset only after WaitOne returns, so a Set made while the queue was draining makes
            // the next wait return at once.
            var task = Task.Factory.StartNew(() =>
                {
                    while (!shutdownRequested)
                    {
                        if (rawPacketBuffer.Count > 0)
                        {
                            
                            while (rawPacketBuffer.Count > 0)
                            {
                                RawDataPacket packet = rawPacketBuffer.Dequeue();
                                if (packet != null)
                                {
                                    // Each message returned from a packet is dispatched in order
                                    // to HandleCLDMessage.
                                    var msg = cldProcessor.CLDGetComponents(packet.RawData, packet.RawDataLen, true, false, true);
                                    foreach (CLDMessage m in msg)
                                    {
                                        HandleCLDMessage(m);
                                    }
                                }
                            }
                        }

                        processDataSemaphore.WaitOne();
                        processDataSemaphore.Reset();
                    }
                }, shutdownCancellationSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// The non-secure path serialises the message and returns the USB write's result. With
        /// secure set, nothing is sent and -1 is returned.
        /// </summary>
        int SendMessageToDevice(CLDMessage m, bool secure = false)
        {
            if (!secure)
            {
                var buffer = m.Serialise(true).ToArray();
                return usbCore.WriteData(buffer);
            }
            else
                return -1;
        }

        /// <summary>
        /// Starts a transfer from a disk path and records its id in currentFileTransfer.
        /// </summary>
        int TransferFile(string fileName, string targetName, string targetPath)
        {
            return FileTransfer.StartTransferFromFile(fileName, false, targetName, targetPath, out currentFileTransfer);
        }

        /// <summary>
        /// Copies the stream from its current position into memory and rewinds the copy, so the
        /// transfer reads from the start. The caller's stream is not closed here.
        /// </summary>
        int TransferFileFromStream(System.IO.Stream stream, string targetName, string targetPath)
        {
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            stream.CopyTo(ms);
            ms.Seek(0, System.IO.SeekOrigin.Begin);

            return FileTransfer.StartTransferFromStream(ms, false, targetName, targetPath, out currentFileTransfer, DATA_STREAM_PACKET_SIZE);
        }

        /// <summary>
        /// Holds a single listener: a later call replaces the earlier one, and null turns progress
        /// reports off.
        /// </summary>
        internal void RegisterProgressNotification(ProgressNotificationDelegate deleg)
        {
            NotifyProgressProxy = deleg;
        }
        ProgressNotificationDelegate NotifyProgressProxy;

        /// <summary>
        /// Called both from the PipeWatcher task and from the protocol event handlers.
        /// </summary>
        void NotifyProgress(int percentage)
        {
            if(NotifyProgressProxy != null)
            {
                NotifyProgressProxy(percentage);
            }
        }

        /// <summary>
        /// Only sends the request and does not wait for the target to change mode.
        /// </summary>
        public void RequestServerBootMode()
        {
            SystemInteraction.EnterBootMode();
        }

        public void RequestServerRunMode()
        {
            SystemInteraction.EnterRunMode();
        }

        /// <summary>
        /// Routes the payload by command: 14 to FileTransfer, 17 to SystemCommand, 0 to
        /// SystemInteraction. Any other command is dropped.
        /// </summary>
        void HandleCLDMessage(CLDMessage message)
        {
            switch (message.Command)
            {
                case 14:
                    FileTransfer.Handler(message.Data);
                    break;

                case 17:
                    SystemCommand.Handler(message.Data);
                    break;

                case 0:
                    SystemInteraction.Handler(message.Data);
                    break;
            }
        }

        /// <summary>
        /// As built by Service, RawDataLen always equals RawData.Length.
        /// </summary>
        private class RawDataPacket
        {
            public byte[] RawData;
            public int RawDataLen;
        }
    }
}
