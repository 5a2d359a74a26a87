/*
 * Runs a configuration transfer to a target through an XAPI client and exposes its progress,
 * status text and colour to a WPF view. StartTransfer only sends the update request. The client's
 * configuration state events then fill the first half of the progress bar and supply the remote
 * folder path. The Complete state starts a background task that sends each module software file
 * and then each custom application file, one at a time. Each send waits on a reset event that the
 * file-transfer completion event sets. A missing file, failed file or timed-out file stops the run
 * with a warning; otherwise the user is offered a reboot, or an automatic run reboots unless
 * suppressed and closes the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Seldelio.ZENDAVIK.Config;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.WPF.Controls;
using static Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types.SoftwareArchive;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ViewModel
{
    public class ConfigTransferWindowViewModel : INotifyPropertyChanged
    {
        private XAPIClient                     vsgClient;
        private TargetConfiguration            targetConfig;
        private string                         transferStatus;
        private int                            transferPercentageComplete;
        private bool                           transferFailed;
        /// <summary>
        /// Supplied by the window and called from both the event handler and the background task.
        /// </summary>
        private GenericProxyFunctionDelegate   CloseWindow;
        private ShowUIMessageDelegate          ShowUIMessage;
        /// <summary>
        /// Empty until a ConfigurationPath state arrives; it is the base folder passed to every
        /// BuildRemotePath call for the file transfers.
        /// </summary>
        private string                         remoteConfigurationPath;
        /// <summary>
        /// Signalled by FileTransferCompleteListener for the awaited transfer. The same object is
        /// the lock that guards waitingFileTransferId.
        /// </summary>
        private ManualResetEvent               waitForFileTransfer;
        /// <summary>
        /// Id of the single file transfer the background task is waiting on; completions carrying
        /// any other id are ignored.
        /// </summary>
        private Guid                           waitingFileTransferId;
        /// <summary>
        /// Written by the completion listener before it signals, and read by the background task
        /// only after its wait returns true.
        /// </summary>
        private bool                           fileTransferSuccessful;
        private bool                           ignoreFurtherStatusUpdates;
        private string                         completionMessage;

        public delegate PMsgBox.DialogResult ShowUIMessageDelegate(string msg, string title, PMsgBox.Icon icon, PMsgBox.Buttons buttons);

        public ConfigTransferWindowViewModel(XAPIClient vsgClient, TargetConfiguration targetConfig, GenericProxyFunctionDelegate closeWindow, ShowUIMessageDelegate showUIMessage)
        {
            this.vsgClient = vsgClient;
            this.targetConfig = targetConfig;

            // Both handlers are attached for the whole life of the view model. The configuration
            // handler is removed on a failure state or in WindowClosing.
            this.vsgClient.ConfigTransferStateChanged += ConfigTransferStateListener;
            this.vsgClient.FileTransferComplete       += FileTransferCompleteListener;

            transferFailed              = false;
            CloseWindow                 = closeWindow;
            ShowUIMessage               = showUIMessage;
            remoteConfigurationPath     = string.Empty;
            waitForFileTransfer         = new ManualResetEvent(false);
            ignoreFurtherStatusUpdates  = false;
            completionMessage           = string.Empty;
        }

        /// <summary>
        /// Takes the same lock that OperationComplete holds while it starts a send and stores its
        /// id. A completion that arrives before TransferRemoteFile returns therefore blocks until
        /// the id is stored, and then matches instead of being dropped.
        /// </summary>
        private void FileTransferCompleteListener(Guid id, bool success)
        {
            lock(waitForFileTransfer)
            {
                if(id == waitingFileTransferId)
                {
                    fileTransferSuccessful = success;
                    waitForFileTransfer.Set();
                }
            }
        }

        /// <summary>
        /// The ConfigurationPath state carries the target folder path in description, not
        /// status text. That path is kept for building the remote file paths and is never shown.
        /// </summary>
        private void ConfigTransferStateListener(XAPICommon.ConfigurationTransferState state, string description, int percentageComplete)
        {
            // Set on Complete, so late configuration events cannot overwrite the file
            // transfer progress that follows.
            if (ignoreFurtherStatusUpdates)
            {
                return;
            }

            if (state == XAPICommon.ConfigurationTransferState.ConfigurationPath)
            {
                remoteConfigurationPath = description;
            }
            else
            {
                // Every state except ConfigurationPath is shown as status text, and it starts out
                // as not failed; only the failure cases below set the flag again.
                transferStatus          = description;
                transferFailed          = false;
                // The configuration phase fills only 0 to 50% of the bar, leaving the upper half
                // for file transfers; a reported 60 shows as 30%.
                transferPercentageComplete = percentageComplete / 2;

                switch(state)
                {
                default:
                    break;

                case XAPICommon.ConfigurationTransferState.Failed:
                case XAPICommon.ConfigurationTransferState.Rejected:
                case XAPICommon.ConfigurationTransferState.BadConfigSource:
                case XAPICommon.ConfigurationTransferState.UpdateAlreadyInProgress:
                case XAPICommon.ConfigurationTransferState.TimedOut:
                case XAPICommon.ConfigurationTransferState.HardwareNotConnected:
                case XAPICommon.ConfigurationTransferState.InvalidTemplateVersion:
                    // Detaching here stops any later state event from replacing the failure text
                    // or colour.
                    vsgClient.ConfigTransferStateChanged -= ConfigTransferStateListener;
                    transferFailed = true;
                    // An automatic run ends here with the failure, as a completed one closes the
                    // window itself.
                    if (AutoRun.RunAutomatically)
                    {
                        CloseWindow();
                    }
                    break;

                case XAPICommon.ConfigurationTransferState.Complete:
                    {
                        // Kept aside and shown only after every file has been sent, at 100%.
                        completionMessage = description;
                        ignoreFurtherStatusUpdates = true;

                        // Pushes this state's progress before the background task begins
                        // overwriting the fields.
                        UpdateUI();
                        OperationComplete();
                        break;
                    }
                }
                /* Update the viewmodel */
                UpdateUI();
            }
        }

        /// <summary>
        /// Returns at once; the transfer loop runs on a task. Every failure path sets
        /// transferFailed and returns, so the continuation can close the window in an automatic
        /// run.
        /// </summary>
        private void OperationComplete()
        {
            Task.Factory.StartNew(() =>
            {
                // Totals start at 1 so the divisor is never zero and a section never reaches its
                // upper bound early. With 3 software items the divisor is 4, giving 56, 62 and 68%
                // as each file starts. The displayed total subtracts the 1 again.
                int     numberOfSoftwareModulesToTransfer   = 1; 
                int     softwareModulesTransferred          = 0;

                // Counts all custom apps, including any without data, but the loop below aborts on
                // the first app without data, so the total matters only when every app has data.
                int     numberOfCustomAppsToTransfer        = 1 + DataManager.DataStore.CustomAppManager.CustomApps.Count;
                int     customAppsTransferred               = 0;

                // Only items with software are counted, yet the transfer loop aborts on the first
                // item without software. The count is therefore used only when every item has
                // software.
                foreach(var item in DataManager.DataStore.ModuleManager.ModuleSoftware.Software)
                {
                    if(item.HasSoftware == true)
                    {
                        numberOfSoftwareModulesToTransfer++;
                    }
                }
              
                foreach (var item in DataManager.DataStore.ModuleManager.ModuleSoftware.Software)
                {
                    if(item.HasSoftware == true)
                    {
                        // The first number is files already finished, the second is the real total
                        // without the starting offset.
                        transferStatus              = string.Format("Transferring module software ({0} / {1} complete)", softwareModulesTransferred, numberOfSoftwareModulesToTransfer - 1);
                        transferPercentageComplete  = 50 + (int)((((double)(softwareModulesTransferred + 1)) / ((double)numberOfSoftwareModulesToTransfer)) * 25d);
                        UpdateUI();

                        // Cleared before each send so a signal left over from the previous file
                        // cannot release this wait.
                        waitForFileTransfer.Reset();
                        // The lock is held across the send and the id assignment;
                        // FileTransferCompleteListener explains why.
                        lock(waitForFileTransfer)
                        {
                            waitingFileTransferId       = vsgClient.TransferRemoteFile(new FileTransferData
                            {
                                Data = item.Data,
                                Path = BuildRemotePath(remoteConfigurationPath, item, true)
                            });
                        }

                        // The timeout is 0.012 ms per byte plus 4000 ms. For a 1,000,000-byte file
                        // that gives 12000 + 4000 = 16000 ms.
                        double maxMsTransferApprox  = 0.012d * item.Data.Length;

                        // A timeout or a reported failure aborts the whole transfer. The reboot prompt is never reached.
                        if(waitForFileTransfer.WaitOne((int)(maxMsTransferApprox + 4000.0d)) == true && fileTransferSuccessful)
                        {
                            softwareModulesTransferred++;
                            continue;
                        }
                        else
                        {
                            ShowUIMessage("A software component required by this configuration could not be transferred. Configuration transfer will be aborted.",
                                "Configuration Damaged", PMsgBox.Icon.Warning, PMsgBox.Buttons.OK);

                            // Returning ends the task early. The failed flag turns the status red
                            // and lets the continuation close the window in an automatic run.
                            transferFailed                  = true;
                            transferStatus                  = "Configuration partially corrupt";
                            UpdateUI();
                            return;
                        }
                    }
                    else
                    {
                        // An item without software counts as missing, and the whole transfer stops
                        // before anything else is sent.
                        ShowUIMessage("A software component required by this configuration is missing. Configuration transfer will be aborted.",
                                "Configuration Damaged", PMsgBox.Icon.Warning, PMsgBox.Buttons.OK);

                        transferFailed                  = true;
                        transferStatus                  = "Configuration fatally damaged";
                        UpdateUI();
                        return;

                    }
                }

                // Runs only after every module software item has succeeded. It uses the same
                // reset, lock, wait and abort rules, with custom-app paths.
                foreach(var item in DataManager.DataStore.CustomAppManager.CustomApps)
                {
                    if (item.HasData == true)
                    {
                        transferStatus              = string.Format("Transferring custom application ({0} / {1} complete)", customAppsTransferred, numberOfCustomAppsToTransfer - 1);
                        // The 75 to 100% section. With 2 apps the divisor is 3, so the bar shows
                        // 75 + 8 = 83% for the first file and 75 + 16 = 91% for the second.
                        transferPercentageComplete  = 75 + (int)((((double)(customAppsTransferred + 1)) / ((double)numberOfCustomAppsToTransfer)) * 25d);
                        UpdateUI();

                        waitForFileTransfer.Reset();
                        lock(waitForFileTransfer)
                        {
                            waitingFileTransferId       = vsgClient.TransferRemoteFile(new FileTransferData
                            {
                                Data = item.Data,
                                Path = CustomApplicationManager.BuildRemotePath(remoteConfigurationPath, item, true)
                            });
                        }

                        double maxMsTransferApprox  = 0.012d * item.Data.Length;

                        if (waitForFileTransfer.WaitOne((int)(maxMsTransferApprox + 4000.0d)) == true && fileTransferSuccessful)
                        {
                            customAppsTransferred++;
                            continue;
                        }
                        else
                        {
                            ShowUIMessage("A custom application component required by this configuration could not be transferred. Configuration transfer will be aborted.",
                                "Configuration Damaged", PMsgBox.Icon.Warning, PMsgBox.Buttons.OK);

                            transferFailed = true;
                            transferStatus = "Configuration partially corrupt";
                            UpdateUI();
                            return;
                        }
                    }
                    else
                    {
                        ShowUIMessage("A custom application component required by this configuration is missing. Configuration transfer will be aborted.",
                                "Configuration Damaged", PMsgBox.Icon.Warning, PMsgBox.Buttons.OK);

                        transferFailed = true;
                        transferStatus = "Configuration fatally damaged";
                        UpdateUI();
                        return;
                    }
                    
                }
                // Reached only when every file has succeeded; the status switches to the message
                // saved from the Complete state.
                transferStatus              = completionMessage;
                transferPercentageComplete  = 100;
                UpdateUI();

                if(AutoRun.RunAutomatically)
                {
                    // In an automatic run the window closes whether or not the reboot is
                    // suppressed.
                    if(!AutoRun.SuppressReboot)
                    {
                        vsgClient.RebootSystem(1248142408);
                    }
                    CloseWindow();
                }
                else
                {
                    // OK reboots and closes the window. Cancel leaves the window open, with a
                    // notice that the change waits for the next restart.
                    if (ShowUIMessage("The new configuration has been transfered but the target needs to be rebooted before it will take effect. Restart now?",
                        "Restart Required", PMsgBox.Icon.Information, PMsgBox.Buttons.OKCancel) == PMsgBox.DialogResult.OK)
                    {
                        vsgClient.RebootSystem(1248142408);
                        CloseWindow();
                    }
                    else
                    {
                        ShowUIMessage("The configuration has been updated and will take effect on the next restart", "Configuration Partially Updated", PMsgBox.Icon.Truck, PMsgBox.Buttons.OK);
                    }
                }

            }).ContinueWith(t =>
            {
                // An automatic run ends with a failed transfer too, as a completed one closes the
                // window itself.
                if (transferFailed && AutoRun.RunAutomatically)
                {
                    CloseWindow();
                }
            });
        }

        /// <summary>
        /// Raises change notices for the four bound properties derived from the transfer fields.
        /// TransferResult is not among them.
        /// </summary>
        private void UpdateUI()
        {
            OnPropertyChanged("PercentageComplete");
            OnPropertyChanged("PercentageCompleteString");
            OnPropertyChanged("TransferStatus");
            OnPropertyChanged("TransferStatusColour");
        }

        public string PercentageCompleteString { get { return transferPercentageComplete.ToString() + "%"; } }
        public int PercentageComplete { get { return transferPercentageComplete; } }
        public string TransferStatus { get { return transferStatus; } }
        /// <summary>
        /// Reads true until a failure is recorded, including before any transfer has started.
        /// </summary>
        public bool TransferResult { get { return !transferFailed; } }
        /// <summary>
        /// Red when failed, green otherwise. A new brush is built on each read.
        /// </summary>
        public Brush TransferStatusColour { get { return (transferFailed == true) ? (SolidColorBrush)new BrushConverter().ConvertFrom("#ff4e50") : (SolidColorBrush)new BrushConverter().ConvertFrom("#5dce6b"); } }

        /// <summary>
        /// Only sends the request, passing the current Windows user name. All progress then arrives
        /// through the handlers attached in the constructor.
        /// </summary>
        public void StartTransfer()
        {
            vsgClient.UpdateTargetConfig(targetConfig, Environment.UserName);
        }

        /// <summary>
        /// Stops configuration state updates once the window closes. Any exception from removing
        /// the handler is swallowed.
        /// </summary>
        public void WindowClosing()
        {
            try
            {
                vsgClient.ConfigTransferStateChanged -= ConfigTransferStateListener;
            }
            catch
            {

            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Assigns and notifies only when the value differs, returning whether it changed.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a null invocation.
            var temp = PropertyChanged;
            if (temp != null) temp(this, new PropertyChangedEventArgs(caller));
        }
    }
}
