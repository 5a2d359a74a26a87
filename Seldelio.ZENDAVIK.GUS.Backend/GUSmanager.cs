/*
 * Runs a two-stage firmware update on a USB-attached target and reports its progress to
 * caller-supplied callbacks. Init must run first: it creates the reset events, the callbacks, the
 * driver client and the USB subscriptions that every other method uses. LoadSoftwarePackage opens
 * the package that supplies the update sequences. StartUpdateOperation checks the connection mode
 * and may ask the target to enter boot mode. It then starts a background task that downloads the
 * bootstrap images through the bootstrapper and sdp, and runs the update instructions through cup.
 * USB and driver callbacks update deviceConnectionMode and set the events that task waits on;
 * failures may schedule a retry, and CancelUpdateOperation stops the task and releases its
 * resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Seldelio.ZENDAVIK.Common.Usb;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.Software.Secure;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.GUS.Backend
{
    /// <summary>
    /// Four parties share these fields without locking: the caller's thread, the USB notification
    /// handler, the driver client callbacks and the update task. Flags such as
    /// operationCancelRequested and deviceConnectionMode are plain fields that one side writes and
    /// another reads.
    /// </summary>
    public class GUSManager
    {
        #region Interface

        #region Enumerated Types

        /// <summary>
        /// Mirrors the last USB event seen by UsbDeviceNotificationHandler. For subscribers, it is
        /// filtered through ResultantConnectionMode before DeviceConnectionModeChanged is raised.
        /// </summary>
        public enum DeviceConnectionMode
        {
            /// <summary>
            /// Set at the start of every USB notification, so it stays after any removal or any
            /// event that matches none of the connect cases.
            /// </summary>
            NotConnected,
            /// <summary>
            /// Set when the device with the BLANK_UNIT VID/PID connects; the update can start from
            /// here without a boot-mode request.
            /// </summary>
            BlankDevice,
            /// <summary>
            /// Set when the device with BOOTSTRAP_UNIT_USB_PID connects; it also releases the stage
            /// 2 wait for the update device.
            /// </summary>
            Bootstrapped,
            /// <summary>
            /// Set when the device with RUNTIME_USB_PID connects; only this mode lets
            /// StartUpdateOperation query the driver client for product ID data.
            /// </summary>
            Connected,
            /// <summary>
            /// Never stored in deviceConnectionMode; ResultantConnectionMode returns it when the
            /// mode is Connected but the driver link is severed or reports no hardware.
            /// </summary>
            Unknown
        };

        /// <summary>
        /// Returned through the out parameter of StartUpdateOperation, which sets it to None and
        /// leaves it there when the task starts.
        /// </summary>
        public enum OperationStartFailureType
        {
            None,
            /// <summary>
            /// Returned when the mode is NotConnected or Unknown, as neither is in the list of
            /// startable modes.
            /// </summary>
            BadMode,
            /// <summary>
            /// Returned when any call in the Connected branch throws, including the hardware query,
            /// the package lock check and the boot mode request.
            /// </summary>
            NoDrivers,
            /// <summary>
            /// Returned when the driver reports no hardware in Connected mode, or when cup.Init
            /// gives a non-zero result in Bootstrapped mode.
            /// </summary>
            CommsFailure,
            /// <summary>
            /// Returned when the product ID data read from the driver does not satisfy the package
            /// lock properties.
            /// </summary>
            PackageNotCompatible
        };

        /// <summary>
        /// LoadSoftwarePackage produces BadPassword or NoPassword from the password path and
        /// GeneralFailure for load errors.
        /// </summary>
        public enum PackageOpenFailureReason
        {
            NoPassword,
            BadPassword,
            MissingFile,
            GeneralFailure
        }

        #endregion

        #region Delegates

        public delegate void AnnounceOperationFailureDelegate(string failureMessage);

        public delegate void AnnounceOperationSuccessDelegate();

        public delegate void AnnouncePackageOpenFailureDelegate(string failureMessage, 
            PackageOpenFailureReason reason);

        public delegate void DeviceConnectionModeChangedDelegate(DeviceConnectionMode mode);

        /// <summary>
        /// attemptsUsed is NUM_OPERATION_RETRIES minus retriesAvailable, so with 3 retries the
        /// first run reports 0 before its task starts and 1 once the task has decremented the
        /// count.
        /// </summary>
        public delegate void UpdateOperationStatusDelegate(string status, bool failed, int percentageComplete,
            int attemptsUsed, int attemptsTotal);

        #endregion

        #region Constants

        /// <summary>
        /// Parsed once at class load. The same text is also passed as a string literal to cup.Init
        /// in StartUpdateOperation.
        /// </summary>
        private static readonly Guid BOOTSTRAP_UNIT_USB_GUID = Guid.Parse("{801af112-1ced-4875-beab-7bf95dbde4a8}");

        #endregion

        #region Events

        /// <summary>
        /// Raised with the filtered mode from ResultantConnectionMode after each USB notification
        /// and each driver link change. The handler runs on whatever thread delivered that
        /// notification.
        /// </summary>
        public event DeviceConnectionModeChangedDelegate DeviceConnectionModeChanged;

        #endregion

        #region Properties

        /// <summary>
        /// Set true by StartUpdateOperation once the Connected branch confirms the hardware, and
        /// not reset anywhere in this class. The retry path passes it as assumeAutoResetCapable, so
        /// a retry can still request run mode automatically.
        /// </summary>
        public bool IsTargetHardwareAutoResetCapable { get; set; }

        #endregion

        #region Methods
        
        /// <summary>
        /// Decides whether a failure starts a retry or goes straight to the caller's failure
        /// callback. A retry needs three things: the caller marked it retryable, attempts remain,
        /// and the device is Bootstrapped or Connected. The update task calls this and then sets
        /// retrySemaphore before returning, so the retry task waits until the failing run has
        /// finished its own cleanup.
        /// </summary>
        private void AnnounceOperationFailure(bool retryPossible, string failureMessage)
        {
            if (retryPossible)
            {
                if (retriesAvailable > 0)
                {
                    // A BlankDevice target gets no automatic retry, because a retry from that mode
                    // would need the blank device to appear again.
                    if ((deviceConnectionMode == DeviceConnectionMode.Bootstrapped) ||
                        (deviceConnectionMode == DeviceConnectionMode.Connected))
                    {
                        // Reset before the retry task starts, so a Set left over from an earlier
                        // failure cannot release this wait early.
                        retrySemaphore.Reset();
                        Task.Factory.StartNew(() =>
                        {
                            // Normally released at once by the retrySemaphore.Set that follows
                            // each failure report. If nothing sets it within 5000 ms, the original
                            // message is reported with a note and no retry runs.
                            if (retrySemaphore.WaitOne(RETRY_SEMAPHORE_TIMEOUT_ms))
                            {
                                //Commence retry
                                OperationStartFailureType failure;
                                bool dummy;
                                string failureDetail;
                                // The retry passes null for the file and properties. With retry
                                // true, StartUpdateOperation reuses the stored
                                // workingConfigurationFile, noTargetConfirmationCheck and
                                // conditionalProperties fields instead.
                                if (!StartUpdateOperation(out failure, null, null,
                                    false, out failureDetail, out dummy, IsTargetHardwareAutoResetCapable, true))
                                {
                                    AnnounceOperationFailureProxy(failureMessage + "\n\nThe retry could not be started: " + failure);
                                }
                            }
                            else
                            {
                                AnnounceOperationFailureProxy(("A failure occurred and a retry was possible, but " +
                                                               "something went wrong when waiting to retry. The original error was:" +
                                                               "\n\n") + failureMessage);
                            }
                        });
                    }
                    else
                    {
                        AnnounceOperationFailureProxy(failureMessage);
                    }
                }
                else
                {
                    AnnounceOperationFailureProxy(failureMessage);
                }
            }
            else
            {
                AnnounceOperationFailureProxy(failureMessage);
            }
        }

        /// <summary>
        /// Must be called before any other member, since it creates the reset events, the package
        /// object, the driver client and the USB subscriptions. Calling it again replaces all of
        /// them.
        /// </summary>
        public void Init(AnnounceOperationFailureDelegate announceOperationFailure, 
            UpdateOperationStatusDelegate updateOperationStatus, AnnounceOperationSuccessDelegate announceOperationSuccess, 
            GenericProxyFunctionDelegate requestManualReset)
        {
            targetSoftwarePackage = new TargetSoftwarePackage();

            // The USB notification handler sets these three events, so they exist before the
            // subscriptions below are added.
            bootModeSemaphore = new ManualResetEvent(false);
            runModeSemaphore = new ManualResetEvent(false);
            updateModeSemaphore = new ManualResetEvent(false);

            AnnounceOperationFailureProxy = announceOperationFailure;
            UpdateOperationStatusProxy = updateOperationStatus;
            AnnounceOperationSuccess = announceOperationSuccess;
            RequestManualReset = requestManualReset;
            
            operationCancelRequested = false;
            cancellationSemaphore = new ManualResetEvent(false);

            // The update task looks up named values in this dictionary through
            // cup.PerformInstruction. StartUpdateOperation replaces it for each fresh run.
            variableResolver = new Dictionary<string, object>();

            retrySemaphore = new ManualResetEvent(false);

            zendavikClient = new XAPIControlClient();

            deviceConnectionMode = DeviceConnectionMode.NotConnected;

            totalPercentageComplete = 0.0;

            // All three subscriptions use UsbDeviceNotificationHandler, which tells the devices
            // apart by VID and PID.
            usbDeviceManager = new UsbDeviceManager();

            usbDeviceManager.AddNotificationSubscription(BLANK_UNIT_USB_VID, BLANK_UNIT_USB_PID, 
                UsbDeviceNotificationHandler, true, 10000);
            usbDeviceManager.AddNotificationSubscription(SELDELIO_UNIT_USB_VID, BOOTSTRAP_UNIT_USB_PID, 
                UsbDeviceNotificationHandler, false, 0);
            usbDeviceManager.AddNotificationSubscription(SELDELIO_UNIT_USB_VID, RUNTIME_USB_PID, 
                UsbDeviceNotificationHandler, false, 0);

            xapiConnectionSevered = false;

            //Register for GM-related events
            zendavikClient.DriverConnectionFixed += OnDriverConnectionFixed;
            zendavikClient.DriverConnectionSevered += OnDriverConnectionSevered;

            zendavikClient.Connect();
        }
        
        /// <summary>
        /// Stores the text and failure flag so HandleProgressNotification can report the same text
        /// again with a new percentage. While a cancel is pending it reports only a fixed cancelled
        /// message.
        /// </summary>
        private void UpdateOperationStatus(string status, bool failed)
        {
            if (!operationCancelRequested)
            {
                operationStatus = status;
                operationFailed = failed;
                // The truncated sum of finished instruction weights and the running instruction's
                // share; for example, 30.0 plus 12.5 reports 42.
                var percentage = (int) (totalPercentageComplete + instructionPercentageComplete);
                UpdateOperationStatusProxy?.Invoke(status, failed, percentage, NUM_OPERATION_RETRIES -
                                                                               retriesAvailable,
                    NUM_OPERATION_RETRIES);
            }
            else
            {
                UpdateOperationStatusProxy?.Invoke("Operation cancelled", true, 100, 0, 0);
            }
        }

        /// <summary>
        /// Adds the absolute specific code to the category base and prints the sum in decimal. For
        /// example, ErrorDownloadDTB (0x2000, which is 8192) with a specific code of -5 gives
        /// "8197".
        /// </summary>
        private string GetErrorString(ErrorCodes e, int specific)
        {
            var error = ((ulong) e + (ulong) Math.Abs(specific)).ToString();
            // Only the stage 1 categories carry the hardware recovery advice. The package errors
            // ErrorMissingKeys and ErrorMissingFiles do not.
            if ((e == ErrorCodes.ErrorBootstraperFailure) || (e == ErrorCodes.ErrorDownloadBootloader) ||
                (e == ErrorCodes.ErrorDownloadDTB) || (e == ErrorCodes.ErrorDownloadInitRAMFS) ||
                (e == ErrorCodes.ErrorDownloadKernel) || (e == ErrorCodes.ErrorJump))
            {
                error += "\n\nPlease enable the hardware recovery mechanism as described in the manual, " +
                         "power cycle the target and try again.";
            }

            return error;
        }

        /// <summary>
        /// Any exception from Disconnect is swallowed, so shutdown goes on even when the driver
        /// link is already gone.
        /// </summary>
        public void Shutdown()
        {
            //Break link from driver specifically to reduce emergency shutdown work required
            try
            {
                zendavikClient.Disconnect();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true once the update task has been queued; the outcome is later reported only
        /// through the callbacks given to Init. It returns false with a failure reason when the
        /// mode cannot start or the first target contact fails. The retry flag marks calls made by
        /// AnnounceOperationFailure: those reuse the stored settings and do not refill
        /// retriesAvailable.
        /// </summary>
        public bool StartUpdateOperation(out OperationStartFailureType failure, Stream configFile, 
            List<string> conditionalProperties, bool noTargetConfirmation, out string failureDetail, 
            out bool isAutoResetCapable, bool assumeAutoResetCapable, bool retry = false)
        {
            // Progress and the cancel flag are cleared on every call, including retries, so each
            // attempt reports from 0 percent.
            isAutoResetCapable = false;
            totalPercentageComplete = 0.0;
            instructionPercentageComplete = 0.0;
            operationCancelRequested = false;

            failureDetail = string.Empty;
            
            if (retry)
            {
                if (workingConfigurationFile != null)
                {
                    configFile = workingConfigurationFile;
                    // The earlier attempt read this stream, so it is rewound before the same data
                    // is processed again.
                    configFile.Seek(0, SeekOrigin.Begin);
                }

                noTargetConfirmation = noTargetConfirmationCheck;
            }
            else
            {
                // A fresh run refills the retry budget and creates a new cancellation source and
                // variable dictionary. It also stores the arguments so a retry can reuse them.
                retriesAvailable = NUM_OPERATION_RETRIES;
                operationCancellationSource = new CancellationTokenSource();
                variableResolver = new Dictionary<string, object>();

                this.conditionalProperties = conditionalProperties;
                noTargetConfirmationCheck = noTargetConfirmation;
                workingConfigurationFile = configFile;

                if (configFile != null)
                {
                    // Exposed under this key to package instructions run by
                    // cup.PerformInstruction.
                    variableResolver.Add("$configFile", configFile);
                }
            }

            UpdateOperationStatus("Stage 1: Starting...", false);

            failure = OperationStartFailureType.None;

            // NotConnected and Unknown fall through to the BadMode return at the end of the
            // method.
            if ((deviceConnectionMode == DeviceConnectionMode.BlankDevice) ||
                (deviceConnectionMode == DeviceConnectionMode.Connected) || (deviceConnectionMode == DeviceConnectionMode.Bootstrapped))
            {
                var waitForBootMode = false;
                var targetHardwareConfirmed = false;

                if (deviceConnectionMode == DeviceConnectionMode.Connected)
                {
                    try
                    {
                        if (zendavikClient.IsHardwareConnected())
                        {
                            // The ID data is kept in productIdData; stage 2 overwrites it with the
                            // value read back through cup.
                            productIdData = zendavikClient.GetProductIdData();
                            //Check to see if the package carries the proper ID information for validation
                            if (targetSoftwarePackage.ValidatePackageLockProperties(productIdData))
                            {
                                //Connected to XAPI driver and target hardware
                                UpdateOperationStatus("Resetting target into boot mode", false);
                                targetHardwareConfirmed = true;
                                isAutoResetCapable = true;
                                IsTargetHardwareAutoResetCapable = true;

                                //Request the device enters boot mode
                                bootModeSemaphore.Reset();
                                zendavikClient.EnterBootMode(0xBADBEEF);

                                // The task blocks until the USB handler sees the blank device and
                                // sets bootModeSemaphore. The event was reset just before the
                                // request, so an arrival seen earlier cannot satisfy the wait.
                                waitForBootMode = true;
                            }
                            else
                            {
                                failure = OperationStartFailureType.PackageNotCompatible;
                                return false;
                            }
                        }
                        else
                        {
                            failure = OperationStartFailureType.CommsFailure;
                            return false;
                        }
                    }
                    catch
                    {
                        // Any exception is read as the driver being unavailable, whatever call
                        // threw it.
                        failure = OperationStartFailureType.NoDrivers;
                        return false;
                    }
                }
                else if (deviceConnectionMode == DeviceConnectionMode.Bootstrapped)
                {
                    // Any previous cup is shut down before a new one is created. This one only
                    // sends the boot mode request and is then discarded, and the task creates its
                    // own.
                    if (cup != null)
                    {
                        cup.Shutdown();
                        cup = null;
                    }

                    cup = new CoreUpdateProvider();

                    // A zero result from Init counts as success; anything else ends the start with
                    // CommsFailure.
                    if (cup.Init("{801af112-1ced-4875-beab-7bf95dbde4a8}") == 0)
                    {
                        bootModeSemaphore.Reset();
                        cup.RequestServerBootMode();
                        waitForBootMode = true;
                        cup.Shutdown();
                        cup = null;
                    }
                    else
                    {
                        failure = OperationStartFailureType.CommsFailure;
                        return false;
                    }
                }

                // The task is tied to operationCancellationSource.Token, which
                // CancelUpdateOperation cancels. Every early return that may be followed by a
                // retry sets retrySemaphore first.
                Task.Factory.StartNew(() =>
                {
                    totalPercentageComplete = 0.0;
                    instructionPercentageComplete = 0.0;
                    // Each attempt uses one retry. With 3 available: the first run leaves 2, the
                    // first retry leaves 1, the second retry leaves 0, and a failure after that
                    // goes straight to the caller.
                    retriesAvailable -= 1;

                    UpdateOperationStatus("Stage 1: Starting...", false);
                    // If the target has already shown up as a blank device, the boot mode wait is
                    // skipped.
                    if (waitForBootMode && (deviceConnectionMode != DeviceConnectionMode.BlankDevice))
                    {
                        if (!bootModeSemaphore.WaitOne(WAIT_FOR_BOOT_MODE_TIMEOUT_ms))
                        {
                            AnnounceOperationFailure(true, "The device was requested to enter boot mode but the " +
                                                           "operation timed out.");
                            // Releases the retry task that AnnounceOperationFailure may just have
                            // started.
                            retrySemaphore.Set();
                            return;
                        }

                        UpdateOperationStatus("Target entered boot mode successfully", false);
                    }

                    // A cancel also sets bootModeSemaphore, so the wait above returns early. This
                    // check stops the task and signals CancelUpdateOperation that it has ended.
                    if (operationCancelRequested)
                    {
                        cancellationSemaphore.Set();
                        return;
                    }
                    
                    // A bootstrapper left by an earlier attempt is closed before the new one opens
                    // the blank device.
                    if (bootstrapper != null)
                    {
                        bootstrapper.Close();
                        bootstrapper = null;
                    }

                    bootstrapper = new TargetBootstrapper();

                    var result = bootstrapper.InitialiseBootstrapper(BLANK_UNIT_USB_VID, BLANK_UNIT_USB_PID);
                    
                    if (result != 0)
                    {
                        // Not retryable, so the failure goes straight to the caller whatever the
                        // retry count.
                        AnnounceOperationFailure(false, "A failure occurred when initialising the bootstrapper. " +
                                                        $"The failure error code was {GetErrorString(ErrorCodes.ErrorBootstraperFailure, result)}");
                        retrySemaphore.Set();
                        return;
                    }

                    sdp = new SerialDownloadProtocol();
                    sdp.RegisterProgressNotification(HandleProgressNotification);
                    // sdp moves all its data through the bootstrapper's report read and write
                    // functions.
                    sdp.Init(bootstrapper.ReadReport, bootstrapper.WriteReport);

                    if (cup != null)
                    {
                        cup.Shutdown();
                        cup = null;
                    }

                    // A new cup for stage 2; Init is called on it only when the
                    // WaitForUpdateDevice instruction runs.
                    cup = new CoreUpdateProvider();

                    UpdateOperationStatus("Stage 1: Initialising update framework", false);

                    foreach (var e in targetSoftwarePackage.GetUpdateSequence(TargetSoftwarePackage.UpdateSequence
                        .Stage.Bootstrap))
                    {
                        // Each element's Percentage is its share of the total bar;
                        // HandleProgressNotification scales reports within this share and adds it
                        // to the total once on completion.
                        instructionMaxPercentage = (int) e.Percentage;
                        instructionPercentageComplete = 0.0;
                        currentOperationSignalledComplete = false;

                        // Cancellation is checked between instructions only; an instruction
                        // already running is left to finish or fail.
                        if (operationCancelRequested)
                        {
                            cancellationSemaphore.Set();
                            return;
                        }

                        switch (e.BootstrapAction)
                        {
                            case TargetSoftwarePackage.UpdateSequence.SequenceElement.ActionBootstrap.Bootloader:

                                long fileSize;
                                var bootloader = targetSoftwarePackage.FileFromPackage(e.LocalFile, out fileSize);

                                if (bootloader != null)
                                {
                                    var bootloaderBytes = new byte[fileSize];
                                    var bytesRead = 0;
                                    // Stream.Read may return fewer bytes than asked, so reading
                                    // loops until the buffer is full. If the stream ends early the
                                    // loop stops, and the rest of the buffer stays zero.
                                    while (bytesRead < fileSize)
                                    {
                                        var n = bootloader.Read(bootloaderBytes, bytesRead, (int) fileSize - bytesRead);
                                        if (n <= 0)
                                            break;
                                        bytesRead += n;
                                    }
                                    // The bootloader goes over as a single byte array. The other
                                    // images below are streamed with their size and target
                                    // address.
                                    var downloadResult = sdp.InitialBootstrap(bootloaderBytes);
                                    if (downloadResult == 0)
                                    {
                                        UpdateOperationStatus("Stage 1: Initialising update framework",
                                            false);
                                    }
                                    else
                                    {
                                        AnnounceOperationFailure(false, "The operation failed during stage 1. " +
                                                                        $"The failure error code was {GetErrorString(ErrorCodes.ErrorDownloadBootloader, downloadResult)}");
                                        bootloader.Close();
                                        retrySemaphore.Set();
                                        return;
                                    }

                                    bootloader.Close();
                                }
                                else
                                {
                                    AnnounceOperationFailure(false,
                                        "A required file is missing from the package. The operation cannot continue.");
                                    retrySemaphore.Set();
                                    return;
                                }

                                break;
                            
                            case TargetSoftwarePackage.UpdateSequence.SequenceElement.ActionBootstrap.DeviceTree:
                                long fileSizeDTB;
                                var dtb = targetSoftwarePackage.FileFromPackage(e.LocalFile, out fileSizeDTB);

                                if (dtb != null)
                                {
                                    // Each image goes to the PhysicalAddress given by its sequence
                                    // element, with no flash header.
                                    var downloadResult = sdp.DownloadImage(dtb, (int) fileSizeDTB,
                                        new SerialDownloadProtocol.ImageParameters {
                                            HasFlashHeader = false,
                                            PhysicalAddress = e.PhysicalAddress
                                        });
                                    
                                    if (downloadResult == 0)
                                    {
                                        UpdateOperationStatus("Stage 1: Initialising update framework",
                                            false);
                                    }
                                    else
                                    {
                                        AnnounceOperationFailure(false, "The operation failed during stage 1. " +
                                                                        $"The failure error code was {GetErrorString(ErrorCodes.ErrorDownloadDTB, downloadResult)}");
                                        dtb.Close();
                                        retrySemaphore.Set();
                                        return;
                                    }

                                    dtb.Close();
                                }
                                else
                                {
                                    AnnounceOperationFailure(false,
                                        "A required file is missing from the package. The operation cannot continue.");
                                    retrySemaphore.Set();
                                    return;
                                }

                                break;

                            case TargetSoftwarePackage.UpdateSequence.SequenceElement.ActionBootstrap.Kernel:
                                long fileSizeKernel;
                                var kernel = targetSoftwarePackage.FileFromPackage(e.LocalFile, out fileSizeKernel);

                                if (kernel != null)
                                {
                                    var downloadResult = sdp.DownloadImage(kernel, (int) fileSizeKernel,
                                        new SerialDownloadProtocol.ImageParameters {
                                            HasFlashHeader = false,
                                            PhysicalAddress = e.PhysicalAddress
                                        });
                                    if (downloadResult == 0)
                                    {
                                        UpdateOperationStatus("Stage 1: Initialising update framework",
                                            false);
                                    }
                                    else
                                    {
                                        AnnounceOperationFailure(false, "The operation failed during stage 1. " +
                                                                        $"The failure error code was {GetErrorString(ErrorCodes.ErrorDownloadKernel, downloadResult)}");
                                        kernel.Close();
                                        retrySemaphore.Set();
                                        return;
                                    }

                                    kernel.Close();
                                }
                                else
                                {
                                    AnnounceOperationFailure(false,
                                        "A required file is missing from the package. The operation cannot continue.");
                                    return;
                                }

                                break;

                            case TargetSoftwarePackage.UpdateSequence.SequenceElement.ActionBootstrap.InitRAMFs:
                                long fileSizeInitRAMFS;
                                var initRAMFS = targetSoftwarePackage.FileFromPackage(e.LocalFile, out fileSizeInitRAMFS);

                                if (initRAMFS != null)
                                {
                                    var downloadResult = sdp.DownloadImage(initRAMFS, (int) fileSizeInitRAMFS,
                                        new SerialDownloadProtocol.ImageParameters {
                                            HasFlashHeader = false,
                                            PhysicalAddress = e.PhysicalAddress
                                        });
                                    if (downloadResult == 0)
                                    {
                                        UpdateOperationStatus("Stage 1: Initialising update framework",
                                            false);
                                    }
                                    else
                                    {
                                        AnnounceOperationFailure(false, "The operation failed during stage 1. " +
                                                                        $"The failure error code was {GetErrorString(ErrorCodes.ErrorDownloadInitRAMFS, downloadResult)}");
                                        initRAMFS.Close();
                                        retrySemaphore.Set();
                                        return;
                                    }

                                    initRAMFS.Close();
                                }
                                else
                                {
                                    AnnounceOperationFailure(false,
                                        "A required file is missing from the package. The operation cannot continue.");
                                    return;
                                }

                                break;

                            case TargetSoftwarePackage.UpdateSequence.SequenceElement.ActionBootstrap.Flash: {
                                // No file is involved; a non-zero result from JumpTo is treated as
                                // failure.
                                var target = sdp.JumpTo();
                                if (target == 0)
                                {
                                    UpdateOperationStatus("Stage 1: Initialising update framework",
                                        false);
                                }
                                else
                                {
                                    AnnounceOperationFailure(false, "The operation failed during stage 1. " +
                                                                    $"The failure error code was {GetErrorString(ErrorCodes.ErrorJump, target)}");
                                    retrySemaphore.Set();
                                    return;
                                }

                                break;
                            }

                            // Any bootstrap action not handled above ends the run without retry.
                            default:
                                AnnounceOperationFailure(false, "Unrecognised instruction in stage 1 " +
                                                                "sequence.");
                                retrySemaphore.Set();
                                return;
                        }
                    }

                    UpdateOperationStatus("Stage 1: Update framework initialised. Waiting for stage 2 start", false);

                    //The bootloader will boot into the update software state while values are flashed to the EEPROM
                    //Bootstrapped targets (those that already have the application firmware installed and in mass
                    //storage class mode don't need to actually do anything. Targets with CDC communications disabled
                    //will come up in mass storage class and require reconnection after a few seconds delay
                    var updateSequence = targetSoftwarePackage.GetUpdateSequence(TargetSoftwarePackage.UpdateSequence
                        .Stage.Update);
                    // Stage 2 instructions are handled in the order given by the package.
                    foreach (var e in updateSequence)
                    {
                        instructionMaxPercentage = (int) e.Percentage;
                        instructionPercentageComplete = 0.0;
                        currentOperationSignalledComplete = false;

                        if (operationCancelRequested)
                        {
                            cancellationSemaphore.Set();
                            return;
                        }
                        
                        //Service execution of command sequence instructions relating to target software update
                        //execution. 
                        
                        switch (e.UpdateAction)
                        {
                            case TargetSoftwarePackage.UpdateSequence.SequenceElement.ActionUpdate.WaitForUpdateDevice:
                                // If the bootstrap device is already present there is nothing to
                                // wait for. Otherwise the task waits for the USB handler to see
                                // BOOTSTRAP_UNIT_USB_PID and set updateModeSemaphore.
                                if (deviceConnectionMode != DeviceConnectionMode.Bootstrapped)
                                {
                                    updateModeSemaphore.Reset();

                                    // A zero Timeout in the element selects the default; for
                                    // example, 0 gives 10000 ms and 25000 gives 25000 ms.
                                    var timeout = e.Timeout != 0 ? (int) e.Timeout : DEFAULT_WAIT_FOR_UPDATE_MODE_TIMEOUT_ms;

                                    if (!updateModeSemaphore.WaitOne(timeout))
                                    {
                                        AnnounceOperationFailure(true, "The operation timed out whilst waiting " +
                                                                       "for the device to enter update mode.");
                                        retrySemaphore.Set();
                                        return;
                                    }
                                }

                                UpdateOperationStatus("Stage 2: Update framework ready", false);
                                cup.RegisterProgressNotification(HandleProgressNotification);
                                // Progress notifications are registered before Init, so progress
                                // from later instructions reaches HandleProgressNotification.
                                cup.Init("{801af112-1ced-4875-beab-7bf95dbde4a8}");

                                // The newly connected device is given 1000 ms before the product
                                // ID request is sent.
                                Thread.Sleep(NEW_DEVICE_CONN_QUERY_WAIT_TIME_ms);
                                cup.RequestProductIdData();
                                // Waits up to 3000 ms. A null result means no answer and can be
                                // retried, while data that fails the lock check cannot.
                                productIdData = cup.GetProductIdDataBlocking(PROD_ID_REQUEST_WAIT_TIME_ms);
                                
                                if (productIdData != null)
                                {
                                    if (!targetSoftwarePackage.ValidatePackageLockProperties(productIdData))
                                    {
                                        AnnounceOperationFailure(false, "The package is not compatible " +
                                                                        "with the connected target.");
                                        retrySemaphore.Set();
                                        return;
                                    }
                                }
                                else
                                {
                                    AnnounceOperationFailure(true, "The target failed to provide " +
                                                                   "identification information, so compatibility " +
                                                                   "could not be verified. The operation cannot " +
                                                                   "continue.");
                                    retrySemaphore.Set();
                                    return;
                                }

                                break;

                            // The target is reset automatically only if the Connected path
                            // confirmed the hardware or the caller asserts auto-reset. Otherwise
                            // the user is asked to reset the target, unless target confirmation is
                            // switched off.
                            case TargetSoftwarePackage.UpdateSequence.SequenceElement.ActionUpdate.ResetToRun:
                                var noRunMsg = false;
                                UpdateOperationStatus("Stage 3: Resetting device into run mode", false);

                                if ((targetHardwareConfirmed) || (assumeAutoResetCapable))
                                {
                                    cup.RequestServerRunMode();
                                }

                                if ((!targetHardwareConfirmed && !assumeAutoResetCapable) || noRunMsg)
                                {
                                    if (!noTargetConfirmation)
                                    {
                                        RequestManualReset();
                                    }
                                }

                                break;

                            case TargetSoftwarePackage.UpdateSequence.SequenceElement.ActionUpdate.WaitForRunDevice:
                                // With target confirmation off, the run mode wait is skipped
                                // entirely. The run mode event is set by the USB handler only when
                                // the runtime device connects and the driver also reports the
                                // hardware.
                                if (!noTargetConfirmation)
                                {
                                    UpdateOperationStatus("Stage 3: Waiting for device to enter run mode", false);
                                    runModeSemaphore.Reset();

                                    // The element's Timeout is used as it is, with no default. A
                                    // value of 0 makes WaitOne test the event once without
                                    // blocking.
                                    if (!runModeSemaphore.WaitOne((int) e.Timeout))
                                    {
                                        AnnounceOperationFailure(true, "The operation timed out whilst waiting " +
                                                                       "for the device to enter run mode.");
                                        retrySemaphore.Set();
                                        return;
                                    }
                                }

                                break;

                            default:
                                UpdateOperationStatus("Stage 2: Updating target", false);
                                // Every other instruction is handed to cup with the package file
                                // lookup, the variable dictionary and the stored conditional
                                // properties.
                                if (!cup.PerformInstruction(e, FileFromPackage, variableResolver, this.conditionalProperties))
                                {
                                    // A failure caused by CancelUpdateOperation calling
                                    // CancelCurrentInstruction is reported as a cancellation, not
                                    // as a failure.
                                    if (operationCancelRequested)
                                    {
                                        cancellationSemaphore.Set();
                                        return;
                                    }

                                    AnnounceOperationFailure(true, "The operation experienced a catastrophic failure.");
                                    retrySemaphore.Set();
                                    return;
                                }

                                break;
                        }
                    }

                    // Cancellation is checked once more after the last instruction, so a late
                    // cancel is acknowledged before the success callback would fire.
                    if (operationCancelRequested)
                    {
                        cancellationSemaphore.Set();
                    }
                    else
                    {
                        if (!operationCancelRequested)
                        {
                            AnnounceOperationSuccess();

                            sdp = null;

                            bootstrapper.Close();
                            bootstrapper = null;

                            // Rewound so that a later run can read the package again from its
                            // start.
                            targetSoftwarePackage.RewindPackageStream();

                            cup.Shutdown();
                            cup = null;
                        }
                    }
                    //Operation completed. The parent notifies the user
                }, operationCancellationSource.Token);

                return true;
            }

            failure = OperationStartFailureType.BadMode;
            return false;
        }

        /// <summary>
        /// Matches the file lookup signature cup.PerformInstruction expects; the file size is
        /// discarded.
        /// </summary>
        private Stream FileFromPackage(string fileName)
        {
            long size;
            return targetSoftwarePackage.FileFromPackage(fileName, out size);
        }

        /// <summary>
        /// Turns a 0–100 report for the current instruction into overall progress, then resends the
        /// last status text with the new figure.
        /// </summary>
        private void HandleProgressNotification(int perc)
        {
            if (perc < 100)
            {
                // For example, 50 percent of an instruction weighted 25 gives a partial of 12.5.
                instructionPercentageComplete = perc / 100.0 * instructionMaxPercentage;
            }
            else
            {
                // The guard ensures the instruction's weight is added to the total only once, even
                // if 100 is reported more than once.
                if (!currentOperationSignalledComplete)
                {
                    currentOperationSignalledComplete = true;
                    totalPercentageComplete += instructionMaxPercentage;
                }
            }

            UpdateOperationStatus(operationStatus, operationFailed);
        }
        
        /// <summary>
        /// Returns true once the update task has acknowledged the cancel within 5000 ms and
        /// resources are released. It returns false if no acknowledgement arrives, leaving the
        /// resources in place. It uses operationCancellationSource, so it needs an earlier
        /// StartUpdateOperation call.
        /// </summary>
        public bool CancelUpdateOperation()
        {
            // Reset before the flag is raised, so an earlier acknowledgement cannot satisfy the
            // wait below.
            cancellationSemaphore.Reset();

            //Signal the update operation stop
            operationCancelRequested = true;
            operationCancellationSource.Cancel();

            //Send stop request to operation provider
            cup?.CancelCurrentInstruction();

            //Trigger any semaphore waits
            bootModeSemaphore.Set();
            // All three mode waits are released so the task can reach a cancel check without
            // waiting out its timeouts.
            runModeSemaphore.Set();
            updateModeSemaphore.Set();

            //Wait until cancellation has completed
            if (cancellationSemaphore.WaitOne(CANCELLATION_WAIT_TIMEOUT_ms))
            {
                // Runs only after the task has stopped, so closing these objects does not race
                // with the task.
                sdp = null;

                if (bootstrapper != null)
                {
                    bootstrapper.Close();
                    bootstrapper = null;
                }

                targetSoftwarePackage.RewindPackageStream();
                
                if (cup != null)
                {
                    cup.Shutdown();
                    cup = null;
                }
                
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Reopens the last loaded package from packageFileName without asking for a password
        /// again. The current package is unloaded first, so if the reload fails an empty package
        /// object is left in place.
        /// </summary>
        private void ReloadPackage()
        {
            //Unload the current package before opening the new package
            targetSoftwarePackage.UnloadPackage();
            targetSoftwarePackage = new TargetSoftwarePackage();

            // Only a package that loaded fully can be reloaded; packageOkay is cleared before the
            // attempt and set again only when both load steps succeed.
            if (packageOkay)
            {
                packageOkay = false;

                if (targetSoftwarePackage.LoadSoftwarePackage(packageFileName))
                {
                    //Load configuration file
                    if (targetSoftwarePackage.LoadConfiguration())
                    {
                        //Package opened successfully and config file read. We don't need a password any more
                        packageOkay = true;
                    }
                    else
                    {
                        // The number in the message is the enum value in decimal:
                        // ErrorMissingFiles gives 28672 and ErrorMissingKeys gives 24576.
                        AnnouncePackageOpenFailure?.Invoke("Failed to open the package. The error was: " +
                                                           Convert.ToInt32(ErrorCodes.ErrorMissingFiles),
                            PackageOpenFailureReason.GeneralFailure);
                    }
                }
                else
                {
                    AnnouncePackageOpenFailure?.Invoke("Failed to open the package. The error was: " +
                                                       Convert.ToInt32(ErrorCodes.ErrorMissingKeys),
                        PackageOpenFailureReason.GeneralFailure);
                }
            }
            else
            {
                AnnouncePackageOpenFailure?.Invoke(
                    "Cannot reload package because the package is not currently loaded correctly",
                    PackageOpenFailureReason.GeneralFailure);
            }
        }
        
        /// <summary>
        /// Always replaces the current package, even when the new one fails to open. On success it
        /// records the file name and failure callback for ReloadPackage and refills the retry
        /// budget.
        /// </summary>
        public bool LoadSoftwarePackage(string fileName, ObtainPackagePasswordDelegate obtainPassword,
            AnnouncePackageOpenFailureDelegate showFailure)
        {
            var retVal = false;

            //Unload the current package before opening the new package
            targetSoftwarePackage.UnloadPackage();
            targetSoftwarePackage = new TargetSoftwarePackage();

            if (targetSoftwarePackage.LoadSoftwarePackage(fileName))
            {
                //Load configuration file
                if (targetSoftwarePackage.LoadConfiguration())
                {
                    if (targetSoftwarePackage.PackageSecurity ==
                        TargetSoftwarePackage.PackageSecurityTypes.PasswordProtected)
                    {
                        var bad = false;
                        // The validator is passed to the prompt, so the caller can check each
                        // password as it is entered and report through bad whether a wrong one was
                        // given.
                        var password =
                            obtainPassword(targetSoftwarePackage.ValidatePackagePassword, out bad);
                        if ((password == null) || !targetSoftwarePackage.ValidatePackagePassword(password))
                        {
                            //No password or bad password. Do not open the package
                            targetSoftwarePackage = new TargetSoftwarePackage();
                            // The package object is replaced with an empty one, so the
                            // password-protected contents loaded above cannot be used.
                            packageOkay = false;
                            // BadPassword is chosen when the prompt set bad; otherwise the failure
                            // is reported as NoPassword.
                            showFailure("The package password specified was incorrect.",
                                bad ? PackageOpenFailureReason.BadPassword : PackageOpenFailureReason.NoPassword);
                            retVal = false;
                        }
                        else
                        {
                            //Package opened successfully and config file read.
                            packageOkay = true;
                            
                            retriesAvailable = NUM_OPERATION_RETRIES;
                            packageFileName = fileName;
                            retVal = true;
                            AnnouncePackageOpenFailure = showFailure;
                        }
                    }
                    else
                    {
                        //Package opened successfully and config file read. We don't need a password
                        packageOkay = true;
                        retVal = true;
                        retriesAvailable = NUM_OPERATION_RETRIES;
                        packageFileName = fileName;
                        AnnouncePackageOpenFailure = showFailure;
                    }
                }
                else
                {
                    packageOkay = false;
                    // Opening the file worked but the configuration did not load, so this failure
                    // is reported with the ErrorMissingFiles code.
                    showFailure("Failed to open the package. The error was: " + Convert.ToInt32(ErrorCodes.ErrorMissingFiles),
                        PackageOpenFailureReason.GeneralFailure);
                }
            }
            else
            {
                packageOkay = false;
                showFailure("Failed to open the package. The error was: " + Convert.ToInt32(ErrorCodes.ErrorMissingKeys),
                    PackageOpenFailureReason.GeneralFailure);
            }

            return retVal;
        }
        
        /// <summary>
        /// True only after a load or reload in which both the package and its configuration opened
        /// and any password check passed.
        /// </summary>
        public bool TargetPackageOkay()
        {
            return packageOkay;
        }

        /// <summary>
        /// Returns the package ID and version string separated by one space, or an empty string
        /// when no package is loaded correctly.
        /// </summary>
        public string GetPackageInfo()
        {
            if (packageOkay)
            {
                var info = new StringBuilder();
                info.Append(targetSoftwarePackage.GetPackageId());
                info.Append(" ");
                info.Append(targetSoftwarePackage.GetPackageVersionString());

                return info.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Both driver link handlers record the link state and then report the filtered mode, which
        /// may now change between Connected and Unknown.
        /// </summary>
        private void OnDriverConnectionFixed()
        {
            xapiConnectionSevered = false;
            DeviceConnectionModeChanged?.Invoke(ResultantConnectionMode());
        }

        private void OnDriverConnectionSevered()
        {
            xapiConnectionSevered = true;
            DeviceConnectionModeChanged?.Invoke(ResultantConnectionMode());
        }

        /// <summary>
        /// Reports Connected only while the driver link is intact and the driver says the hardware
        /// is present. Any exception from the query counts as not present. Modes other than
        /// Connected are returned as stored.
        /// </summary>
        private DeviceConnectionMode ResultantConnectionMode()
        {
            var ok = false;

            try
            {
                if (zendavikClient.IsHardwareConnected())
                {
                    ok = true;
                }
            }
            catch
            {
            }

            if (deviceConnectionMode == DeviceConnectionMode.Connected)
            {
                if (!xapiConnectionSevered && ok)
                    return DeviceConnectionMode.Connected;

                return DeviceConnectionMode.Unknown;
            }

            return deviceConnectionMode;
        }
        
        /// <summary>
        /// Works out the mode from this one event alone, then sets the event the update task is
        /// waiting on for that mode.
        /// </summary>
        private void UsbDeviceNotificationHandler(UsbDeviceManager.UsbDeviceState state, uint vid, uint pid)
        {
            // The default mode here is what makes a removal of any subscribed device become
            // NotConnected.
            deviceConnectionMode = DeviceConnectionMode.NotConnected;

            switch (vid)
            {
                case BLANK_UNIT_USB_VID:
                    switch (pid)
                    {
                        case BLANK_UNIT_USB_PID:
                            if (state == UsbDeviceManager.UsbDeviceState.Connected)
                            {
                                deviceConnectionMode = DeviceConnectionMode.BlankDevice;
                                // Releases the boot mode wait in the update task; the Connected
                                // path sets this event once the target has reset into its blank
                                // identity.
                                bootModeSemaphore.Set();
                            }

                            break;
                    }

                    break;
                
                case SELDELIO_UNIT_USB_VID:
                    switch (pid)
                    {
                        case BOOTSTRAP_UNIT_USB_PID:
                            if (state == UsbDeviceManager.UsbDeviceState.Connected)
                            {
                                deviceConnectionMode = DeviceConnectionMode.Bootstrapped;
                                // Releases the stage 2 wait for the update device.
                                updateModeSemaphore.Set();
                            }

                            break;

                        case RUNTIME_USB_PID:
                            if (state == UsbDeviceManager.UsbDeviceState.Connected)
                            {
                                // The run mode event waits until the driver link also reports the
                                // hardware, so stage 3 does not end while the driver side is still
                                // unavailable.
                                deviceConnectionMode = DeviceConnectionMode.Connected;

                                //Defer execution of the state machine until all are connected
                                if (ResultantConnectionMode() == DeviceConnectionMode.Connected)
                                    runModeSemaphore.Set();
                            }

                            break;
                    }

                    break;
            }
            
            // Keeps cup told whether the bootstrap device is attached, whatever stage is running.
            cup?.SetTargetConnected(deviceConnectionMode == DeviceConnectionMode.Bootstrapped);

            DeviceConnectionModeChanged?.Invoke(ResultantConnectionMode());
        }

        #endregion

        #endregion

        #region Implementation

        #region Data

        /// <summary>
        /// USB VID/PID pairs matched in UsbDeviceNotificationHandler; the BLANK_UNIT pair is also
        /// used to open the bootstrapper.
        /// </summary>
        private const uint BLANK_UNIT_USB_VID = 0x15A2;
        private const uint BLANK_UNIT_USB_PID = 0x61;
        private const uint SELDELIO_UNIT_USB_VID = 0x14EC;
        private const uint BOOTSTRAP_UNIT_USB_PID = 0x4E4A;
        private const uint RUNTIME_USB_PID = 0x656;

        /// <summary>
        /// Timeouts in milliseconds for the boot mode, update mode, cancellation, product ID and
        /// retry waits.
        /// </summary>
        private const int WAIT_FOR_BOOT_MODE_TIMEOUT_ms = 18000;
        private const int DEFAULT_WAIT_FOR_UPDATE_MODE_TIMEOUT_ms = 10000;
        private const int CANCELLATION_WAIT_TIMEOUT_ms = 5000;
        private const int PROD_ID_REQUEST_WAIT_TIME_ms = 3000;
        private const int NEW_DEVICE_CONN_QUERY_WAIT_TIME_ms = 1000;
        /// <summary>
        /// Total attempts per update, the first run included, since every attempt's task uses one
        /// before it does anything else.
        /// </summary>
        private const int NUM_OPERATION_RETRIES = 3;
        private const int RETRY_SEMAPHORE_TIMEOUT_ms = 5000;

        /// <summary>
        /// Created and discarded by the update task. CancelUpdateOperation or the successful end of
        /// a run also releases them.
        /// </summary>
        private SerialDownloadProtocol sdp;
        private CoreUpdateProvider cup;
        private TargetBootstrapper bootstrapper;

        private UsbDeviceManager usbDeviceManager;

        private DeviceConnectionMode deviceConnectionMode;
        private TargetSoftwarePackage targetSoftwarePackage;
        /// <summary>
        /// Set only by LoadSoftwarePackage and ReloadPackage; GetPackageInfo and TargetPackageOkay
        /// read it.
        /// </summary>
        private bool packageOkay = false;

        /// <summary>
        /// Manual-reset events: each is reset before the request it waits on and set by the USB
        /// handler or by CancelUpdateOperation.
        /// </summary>
        private ManualResetEvent bootModeSemaphore;
        private ManualResetEvent runModeSemaphore;
        private AnnounceOperationFailureDelegate AnnounceOperationFailureProxy;
        private UpdateOperationStatusDelegate UpdateOperationStatusProxy;

        private ManualResetEvent updateModeSemaphore;

        /// <summary>
        /// Sum of weights of finished instructions; together with instructionPercentageComplete it
        /// forms the reported percentage.
        /// </summary>
        private double totalPercentageComplete;
        private double instructionPercentageComplete;
        private int instructionMaxPercentage;
        /// <summary>
        /// Guards against adding an instruction's weight twice when it reports 100 more than once.
        /// </summary>
        private bool currentOperationSignalledComplete;

        /// <summary>
        /// Last status and failure flag, kept so progress updates can resend them.
        /// </summary>
        private bool operationFailed;
        private string operationStatus;

        private CancellationTokenSource operationCancellationSource;
        /// <summary>
        /// Set by CancelUpdateOperation and checked by the task between steps. Each
        /// StartUpdateOperation call clears it.
        /// </summary>
        private bool operationCancelRequested;

        private AnnounceOperationSuccessDelegate AnnounceOperationSuccess;
        private GenericProxyFunctionDelegate RequestManualReset;

        private string packageFileName;

        /// <summary>
        /// Stored only on a successful load and used by ReloadPackage to report its failures.
        /// </summary>
        private AnnouncePackageOpenFailureDelegate AnnouncePackageOpenFailure;

        /// <summary>
        /// Set by the update task when it stops on a cancel; CancelUpdateOperation waits on it.
        /// </summary>
        private ManualResetEvent cancellationSemaphore;

        private Dictionary<string, object> variableResolver;

        private List<string> conditionalProperties;

        private ProductIdData productIdData;

        /// <summary>
        /// Refilled by a fresh start or a successful package load; each task run decrements it
        /// once.
        /// </summary>
        private int retriesAvailable;
        private ManualResetEvent retrySemaphore;
        /// <summary>
        /// The settings of the last fresh start, reused by retries.
        /// </summary>
        private bool noTargetConfirmationCheck;
        private Stream workingConfigurationFile;

        private XAPIControlClient zendavikClient;
        /// <summary>
        /// True between a driver link severed notice and the next fixed notice;
        /// ResultantConnectionMode uses it to turn Connected into Unknown.
        /// </summary>
        private bool xapiConnectionSevered;

        #endregion

        #region Enumerated Types

        /// <summary>
        /// Bases for the error numbers shown to the user. GetErrorString adds a specific code to
        /// the stage 1 bases, and the package load messages show the missing keys and missing files
        /// values alone.
        /// </summary>
        private enum ErrorCodes : ulong
        {
            ErrorDownloadBootloader = 0x1000,
            ErrorDownloadDTB = 0x2000,
            ErrorDownloadInitRAMFS = 0x3000,
            ErrorDownloadKernel = 0x4000,
            ErrorJump = 0x5000,
            ErrorMissingKeys = 0x6000,
            ErrorMissingFiles = 0x7000,
            ErrorBootstraperFailure = 0x8000
        };

        #endregion

        #endregion
    }
}
