/*
 * Backs the main window of a package update tool: the user or an automatic run picks a package
 * file, the package is loaded through a GUSManager on a background task, and an update operation
 * is started or cancelled on the attached device. Connection mode, progress and operation outcome
 * reach this class as GUSManager callbacks and events, are stored in fields, and are shown through
 * property-change notifications. The constructor must run first, then Initialise, which creates
 * the GUSManager that almost every other method uses, then PostInitLoad. In automatic mode,
 * AutoRunOperation drives loading and starting in order, blocking on a ManualResetEvent that the
 * load task and the completion callbacks set. It ends the run through Shutdown, passing
 * AutoRun.Result as the exit code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.VisualBasic;

using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.GUS.Backend;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.GUS.GUI.ViewModels
{
    /// <summary>
    /// View model bound by the main window; every state change is made visible by raising
    /// PropertyChanged with the name of each derived property that reads the changed field.
    /// </summary>
    internal class MainWindowViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        #region Fields

        private const int MINIMUM_SPLASH_SHOW_TIME_ms = 2000;
        private const int SPLASH_LOADING_UPDATE_NUM_UPDATES = 40;
        private const int SPLASH_LOADING_SEGMENT_INCREMENT = 2;

        /// <summary>
        /// Never appended to in this class; its current text is handed to the about window as the
        /// detail string.
        /// </summary>
        private StringBuilder aboutDetailText;
        /// <summary>
        /// Host callback invoked once, as the last step of Initialise, after the GUSManager exists.
        /// </summary>
        private DoPostLoadDelegate DoPostLoad;
        private Stopwatch globalTime;
        /// <summary>
        /// Null until Initialise runs; Shutdown, PackageInfo and the operation commands all go
        /// through it.
        /// </summary>
        private GUSManager gus;
        /// <summary>
        /// Milliseconds on globalTime from its start to the end of GUSManager.Init.
        /// </summary>
        private long gusInitTime;
        private InstallInfo localInstallInfo;
        /// <summary>
        /// Last mode reported by the GUSManager event; it selects the branch taken by start and
        /// cancel and the status text and colours.
        /// </summary>
        private GUSManager.DeviceConnectionMode deviceConnectionMode;
        private bool selectButtonEnabled;
        /// <summary>
        /// Interactive password prompt, used only when no password is preset in AutoRun.
        /// </summary>
        private ObtainPackagePasswordDelegate ObtainPackagePassword;
        private GUSManager.AnnouncePackageOpenFailureDelegate ShowPackageOpenFailure;
        /// <summary>
        /// Cleared at the start of every package selection and set again only after the GUSManager
        /// reports the loaded package as okay; gates the start button and package info.
        /// </summary>
        private bool packageValid;
        /// <summary>
        /// True from a successful start request until completion, failure or cancel; drives the
        /// button states and the spinner.
        /// </summary>
        private bool operationRunning;
        /// <summary>
        /// Host callback that shows the final outcome message in manual mode.
        /// </summary>
        private AnnounceOperationStateDelegate AnnounceOperationStateProxy;
        private string operationStatus;
        private string attemptInfo;
        private string attemptInfoText;
        private int progress;
        private bool operationFailed;
        /// <summary>
        /// Set when the device is seen as Connected or when a start confirms the device; cleared on
        /// every completion, failure and cancel, so the next start asks again for a blank device.
        /// </summary>
        private bool pvsgValidated;
        private GenericProxyFunctionDelegate RequestManualResetProvider;
        /// <summary>
        /// Each directory listed here is deleted recursively by AppShutdown.
        /// </summary>
        private List<string> tempDirCleanup;
        /// <summary>
        /// Set to null when a .pvsgs package is loaded and passed unchanged to
        /// StartUpdateOperation.
        /// </summary>
        private Stream configFile;
        /// <summary>
        /// Replaced by a new empty list on each load and passed to StartUpdateOperation.
        /// </summary>
        private List<string> combinedPackageProperties;
        /// <summary>
        /// Manual-reset event, created unsignalled; the load task and both completion routines set
        /// it, and AutoRunOperation resets it before each wait.
        /// </summary>
        private ManualResetEvent autorunSemaphore;
        private ShutdownDelegate ShutdownProxy;
        private SystemSettings systemSettings;
        private XAPIControlClient vsgClient;

        /// <summary>
        /// Command objects are created lazily by their properties and then reused.
        /// </summary>
        private ICommand closeApp;
        private ICommand showAboutScreen;
        private ICommand selectFile;
        private ICommand operationStart;
        private ICommand operationCancel;

        #endregion

        /// <summary>
        /// Snapshot taken at construction of the two driver directories and the file versions of a
        /// fixed list of components.
        /// </summary>
        private class InstallInfo
        {
            public string CommonBinDir;

            public string DriverBinDir;

            /// <summary>
            /// Keys are component file names; values start empty and stay empty for any file found
            /// in neither search directory.
            /// </summary>
            public Dictionary<string, string> componentVersionInfo = new Dictionary<string, string>
            {
                {"cldp.dll", string.Empty},
                {"guslib.dll", string.Empty},
                {"libtargetbootstrap.dll", string.Empty},
                {"libucc.dll", string.Empty},
                {"libuccm.dll", string.Empty},
                {"libvsgcontrols.dll", string.Empty},
                {"pvsgupd.exe", string.Empty},
                {"ugasprohndlr.dll", string.Empty},
                {"pvsgsuppkg.dll", string.Empty},
                {"libssa.dll", string.Empty}
            };

            /// <summary>
            /// Reads its directories from XAPISystemInfo, so XAPISystemInfo.Init has to run before
            /// this constructor, as the view model constructor does.
            /// </summary>
            public InstallInfo()
            {
                CommonBinDir = XAPISystemInfo.CommonBinDir;
                DriverBinDir = XAPISystemInfo.DriverBinDir;

                GetComponentVersionInfo();
            }

            private void GetComponentVersionInfo()
            {
                // Search order matters: the common binary directory is tried before the folder of
                // the running executable, and the first hit wins.
                List<string> searchPaths = new List<string>()
                {
                    CommonBinDir,
                    Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)
                };

                // The keys are copied into a new list so the loop can write values into the
                // dictionary without enumerating it at the same moment.
                foreach (var str in new List<string>(componentVersionInfo.Keys))
                {
                    foreach (var path in searchPaths)
                    {
                        var p = str;

                        // A key with a colon is taken as a full path and used as is; any other key
                        // is joined to the search directory, e.g. "libucc.dll" under "C:\Bin"
                        // becomes "C:\Bin\libucc.dll".
                        if (!str.Contains(":"))
                        {
                            p = Path.Combine(path, str);
                        }

                        // A missing file leaves the value as it was and the next search directory
                        // is tried.
                        if (File.Exists(p))
                        {
                            // Path.Combine with a single argument returns that path unchanged.
                            FileVersionInfo appVersionInfo =
                                    FileVersionInfo.GetVersionInfo(Path.Combine(p));

                            componentVersionInfo[str] = appVersionInfo.FileVersion;

                            // Stops at the first directory that holds the file, so a copy beside
                            // the executable is read only when the common directory lacks it.
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// True only when both directories are non-null and contain at least one non-whitespace
            /// character; says nothing about whether they exist.
            /// </summary>
            public bool PathsRetrieved
            {
                get
                {
                    var res = true;

                    res &= !string.IsNullOrEmpty(DriverBinDir) &&
                           !string.IsNullOrWhiteSpace(DriverBinDir);

                    res &= !string.IsNullOrEmpty(CommonBinDir) &&
                           !string.IsNullOrWhiteSpace(CommonBinDir);

                    return res;
                }
            }

            /// <summary>
            /// True only when both directories exist on disk; Directory.Exists returns false for a
            /// null or empty path.
            /// </summary>
            public bool PathsValid
            {
                get
                {
                    var res = true;

                    res &= Directory.Exists(DriverBinDir);
                    res &= Directory.Exists(CommonBinDir);

                    return res;
                }
            }
        }

        /// <summary>
        /// Runs an unattended update on the calling thread, which blocks for up to 10 s on the load
        /// and up to 240 s on the operation; every path ends in Shutdown, which reports
        /// AutoRun.Result as the exit code.
        /// </summary>
        internal void AutoRunOperation()
        {
            // Starts from Success so later steps only have to overwrite the result on failure;
            // ObtainPackagePasswordProxy may already set PasswordRequired during the load.
            AutoRun.Result = AutoRun.OperationResult.Success;

            // Clears any earlier signal, so the wait below only returns for the load started next.
            autorunSemaphore.Reset();

            ProcessSourceFileSelection(AutoRun.TargetSoftwarePackage);

            // Wait for processing.
            if (autorunSemaphore.WaitOne(10000))
            {
                // The load task signals whether or not the package was accepted, so validity has
                // to be checked separately here.
                if (packageValid)
                {
                    // Start operation
                    autorunSemaphore.Reset();
                    // _OperationStart may end the run itself through Shutdown when the start
                    // fails, for example with CommsFailure when no device is connected.
                    _OperationStart();

                    // Wait until done.
                    if (autorunSemaphore.WaitOne(240000))
                    {
                        // On this path the completion routine has already recorded the result
                        // before setting the event.
                        Shutdown();
                    }
                    else
                    {
                        AutoRun.Result = AutoRun.OperationResult.OperationTimeout;
                        Shutdown();
                    }
                }
                else
                {
                    // Keeps a more specific reason already recorded during the load, such as
                    // PasswordRequired, and only falls back to PackageOpenFailure.
                    if (AutoRun.Result == AutoRun.OperationResult.Success)
                        AutoRun.Result = AutoRun.OperationResult.PackageOpenFailure;

                    Shutdown();
                }
            }
            else
            {
                // The load task returns without setting the event for unsupported extensions, e.g.
                // a ".pvsgx" file, so this 10 s timeout is how those end.
                AutoRun.Result = AutoRun.OperationResult.PackageOpenFailure;
                Shutdown();
            }
        }

        #region Constructor

        /// <summary>
        /// Stores the host callbacks and sets the idle state; the GUSManager is not created here
        /// but in Initialise.
        /// </summary>
        internal MainWindowViewModel(DoPostLoadDelegate postLoad, ObtainPackagePasswordDelegate obtainPackagePassword, GUSManager.AnnouncePackageOpenFailureDelegate showPackageOpenFailure, AnnounceOperationStateDelegate announceOperationState, GenericProxyFunctionDelegate requestManualResetProvider, ShutdownDelegate shutdown)
        {
            vsgClient = new XAPIControlClient();
            systemSettings = new SystemSettings();

            ShutdownProxy = shutdown;
            DoPostLoad = postLoad;
            globalTime = new Stopwatch();
            aboutDetailText = new StringBuilder();
            deviceConnectionMode = GUSManager.DeviceConnectionMode.NotConnected;
            selectButtonEnabled = true;
            showLoadingOverlay = false;
            sourceFile = string.Empty;
            ObtainPackagePassword = obtainPackagePassword;
            ShowPackageOpenFailure = showPackageOpenFailure;
            packageValid = false;
            operationRunning = false;
            AnnounceOperationStateProxy = announceOperationState;
            operationStatus = string.Empty;
            progress = 0;
            operationFailed = false;
            pvsgValidated = false;
            RequestManualResetProvider = requestManualResetProvider;

            tempDirCleanup = new List<string>();
            combinedPackageProperties = new List<string>();
            // Unsignalled, so the first wait in AutoRunOperation blocks until a load or an
            // operation finishes.
            autorunSemaphore = new ManualResetEvent(false);

            // Initialise any way, so we can pass off to error dialog.
            XAPISystemInfo.Init();
            // Must come after XAPISystemInfo.Init, because InstallInfo reads its directories from
            // it.
            localInstallInfo = new InstallInfo();

            // Initialise the event log
            InternalEventLog.Initialise();
        }

        #endregion
        #region External Interface

        /// <summary>
        /// Hands the current AutoRun.Result, cast to int, to the host as the exit code, then shuts
        /// down the GUSManager, which must already exist.
        /// </summary>
        private void Shutdown()
        {
            // Shutdown actually requests class shutdown if needed.
            ShutdownProxy?.Invoke((int)AutoRun.Result);
            gus.Shutdown();
        }

        /// <summary>
        /// In manual mode, loads a package whose name is already in sourceFile, e.g. one copied
        /// from AutoRun by Initialise; in automatic mode AutoRunOperation does the loading.
        /// </summary>
        internal void PostInitLoad()
        {
            if (!AutoRun.RunAutomatically)
            {
                if (!string.IsNullOrEmpty(sourceFile))
                {
                    ProcessSourceFileSelection(sourceFile);
                }
            }
        }

        /// <summary>
        /// Operation completion reporting routine for an unsuccessful completion.
        /// </summary>
        /// <param name="failureMessage">Failure message to announce.</param>
        private void AnnounceOperationFailure(string failureMessage)
        {
            // Following interface requirements is a bit of a pain, but gets us no domain issues, etc.
            // Have to queue up tasks to be run on the UI thread.
            operationRunning = false;
            // Flags are changed before the notifications below, so the bound getters read the new
            // values.
            pvsgValidated = false;
            selectButtonEnabled = true;
            OnPropertyChanged("StartButtonEnabled");
            OnPropertyChanged("CancelButtonEnabled");
            OnPropertyChanged("SelectButtonEnabled");

            // Manual mode reports the message to the host; automatic mode records GeneralFailure
            // and ends the run.
            if (!AutoRun.RunAutomatically)
            {
                AnnounceOperationStateProxy(failureMessage, false);
            }
            else
            {
                AutoRun.Result = AutoRun.OperationResult.GeneralFailure;
                Shutdown();
            }

            // Wakes AutoRunOperation; in automatic mode the result is already recorded at this
            // point.
            autorunSemaphore.Set();

            // Passing the failed flag turns the bar to the failure brush; the two zero attempt
            // counts clear the attempt text.
            UpdateOperationState("Operation failed", true, ProgressMax, 0, 0);
        }

        /// <summary>
        /// Host callback signature: the message to show and whether the operation succeeded.
        /// </summary>
        internal delegate void AnnounceOperationStateDelegate(string msg, bool success);

        /// <summary>
        /// Operation completion reporting routine for a successful completion.
        /// </summary>
        private void AnnounceOperationSuccess()
        {
            // Following interface requirements is a bit of a pain, but gets us no domain issues, etc.
            // Have to queue up tasks to be run on the UI thread.
            operationRunning = false;
            // Same reset as the failure path, so the window returns to its idle button state.
            pvsgValidated = false;
            selectButtonEnabled = true;
            OnPropertyChanged("StartButtonEnabled");
            OnPropertyChanged("CancelButtonEnabled");
            OnPropertyChanged("SelectButtonEnabled");

            if (!AutoRun.RunAutomatically)
            {
                // Only manual runs get a completion message; automatic runs record Success and
                // end.
                AnnounceOperationStateProxy("The operation completed successfully.", true);
            }
            else
            {
                AutoRun.Result = AutoRun.OperationResult.Success;
                Shutdown();
            }

            // Wakes the 240 s wait in AutoRunOperation.
            autorunSemaphore.Set();

            // The bar is filled to ProgressMax with the normal brush, because the failed flag is
            // false.
            UpdateOperationState("Operation complete", false, ProgressMax, 0, 0);
        }

        /// <summary>
        /// Update current operation state and percentage complete.
        /// </summary>
        /// <param name="status">Name for the current operation.</param>
        /// <param name="failed">Failure has been reported.</param>
        /// <param name="percentageComplete">Progress bar percent complete.</param>
        /// <param name="attemptsUsed">Admittedly silly descriptor, but it allows to use multiple attempts at the same procedure.</param>
        /// <param name="attemptsTotal">See notes above about attempts used argument.</param>
        private void UpdateOperationState(string status,
                bool failed,
                int percentageComplete,
                int attemptsUsed = 0,
                int attemptsTotal = 0)
        {
            // Receives progress reports from the GUSManager through the callback registered in
            // Initialise, and local updates on completion and cancel.
            operationStatus = status;
            operationFailed = failed;
            progress = percentageComplete;

            // Both counts zero means there is no attempt to show; otherwise e.g. (2, 5) gives "2
            // of 5" and "Attempt 2 of 5 possible attempts".
            if (attemptsUsed == 0 && attemptsTotal == 0)
            {
                attemptInfo = attemptInfoText = string.Empty;
            }
            else
            {
                attemptInfo = attemptsUsed + " of " + attemptsTotal;
                attemptInfoText = "Attempt " + attemptsUsed + " of " + attemptsTotal + " possible attempts";
            }

            // Refreshes every property derived from these fields, including the bar colour, which
            // depends on the failed flag.
            OnPropertyChanged("ProgressBarColour");
            OnPropertyChanged("OperationStatus");
            OnPropertyChanged("Progress");
            OnPropertyChanged("RunningSpinnerVisibility");
            OnPropertyChanged("PercentageCompleteString");
            OnPropertyChanged("AttemptInfo");
            OnPropertyChanged("AttemptInfoText");
        }

        /// <summary>
        /// Update routine for the device connection mode property.
        /// </summary>
        /// <param name="mode">The device connection mode to update to.</param>
        private void DeviceConnectionModeChanged(GUSManager.DeviceConnectionMode mode)
        {
            // Handler for the GUSManager DeviceConnectionModeChanged event.
            deviceConnectionMode = mode;

            // Deal with device validation here. We're either connected,
            //  or have been connected to previously, so we know.
            if (deviceConnectionMode == GUSManager.DeviceConnectionMode.Connected)
                pvsgValidated = true;

            // The status text and both colours are computed from the mode on each read, so all
            // three are refreshed.
            OnPropertyChanged("ExtConnectionStateText");
            OnPropertyChanged("ExtConnectionStateColour");
            OnPropertyChanged("ExtConnectionStateForegroundColour");
        }

        #endregion
        #region Initialisation

        /// <summary>
        /// Host hook invoked at the end of Initialise.
        /// </summary>
        internal delegate void DoPostLoadDelegate();
        internal delegate void ProgramLoadStateChangedDelegate(int percentageComplete);
        /// <summary>
        /// Receives the process exit code taken from AutoRun.Result.
        /// </summary>
        internal delegate void ShutdownDelegate(int exitCode);

        /// <summary>
        /// Creates the GUSManager and wires it to this view model; must run before any command,
        /// load or shutdown, since all of them use it.
        /// </summary>
        internal void Initialise()
        {
            globalTime.Start();

            gus = new GUSManager();
            // The handler is attached before Init, so a mode change raised during initialisation
            // is not missed.
            gus.DeviceConnectionModeChanged += DeviceConnectionModeChanged;
            // Callbacks for failure, progress, success and manual reset requests, in the order
            // Init expects them.
            gus.Init(AnnounceOperationFailure,
                    UpdateOperationState,
                    AnnounceOperationSuccess,
                    RequestManualReset);

            gusInitTime = globalTime.ElapsedMilliseconds;

            // Makes sourceFile hold the package to run; in automatic mode AutoRunOperation loads
            // it itself.
            if (!string.IsNullOrEmpty(AutoRun.TargetSoftwarePackage))
            {
                sourceFile = AutoRun.TargetSoftwarePackage;
            }

            // Called only after gus and sourceFile are set, so the host can go on to PostInitLoad
            // or AutoRunOperation.
            DoPostLoad();
        }

        #endregion

        /// <summary>
        /// Replaces the default settings with those returned by the driver client and applies their
        /// Theme through the running App.
        /// </summary>
        public void ReadSystemSettings()
        {
            systemSettings = vsgClient.GetSystemSettings();

            // Update the theme if supported.
            (System.Windows.Application.Current as App).ChangeTheme(systemSettings.Theme);
        }
        #region Properties
        // Setting for progress bar colour
        public Brush ProgressBarColour
        {
            // Builds a new brush on each read: the first colour while operationFailed is set, the
            // second otherwise.
            get
            {
                if (operationFailed)
                {
                    return (SolidColorBrush)new BrushConverter().ConvertFromString("#ff4e50");
                }
                else
                {
                    return (SolidColorBrush)new BrushConverter().ConvertFromString("#5dce6b");
                }
            }
        }

        /// <summary>
        /// Request manual reset from USB interface has been made. Bubble up to client side.
        /// </summary>
        private void RequestManualReset()
        {
            RequestManualResetProvider();
            return;
        }

        // Show/hide loading overlay.
        private bool showLoadingOverlay;
        /// <summary>
        /// Collapsed rather than Hidden, so the overlay takes no layout space when off.
        /// </summary>
        public Visibility LoadingOverlayVisibility
        {
            get { return showLoadingOverlay ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility RunningSpinnerVisibility
        {
            get { return operationRunning ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// E.g. progress 45 gives "45%".
        /// </summary>
        public string PercentageCompleteString
        {
            get { return progress.ToString() + "%"; }
        }

        // Set visibility of loading overlay.
        private void SetLoadingOverlay(bool visible)
        {
            // Set internal variable, signal update.
            showLoadingOverlay = visible;
            OnPropertyChanged("LoadingOverlayVisibility");
        }

        // The source file
        private string sourceFile;
        /// <summary>
        /// Writes from a binding are discarded by the empty setter; the value changes only in
        /// ProcessSourceFileSelection and Initialise.
        /// </summary>
        public string SourceFile
        {
            get
            {
                return sourceFile;
            }
            set
            {
            }
        }
        // Package information to display.
        public string PackageInfo
        {
            // Empty unless the last load was accepted and the GUSManager still reports the package
            // as okay; any exception, including a null gus before Initialise, also yields an empty
            // string.
            get
            {
                try
                {
                    if (packageValid && gus.TargetPackageOkay())
                    {
                        return gus.GetPackageInfo();
                    }
                    else
                    {
                        return String.Empty;
                    }
                }
                catch
                {
                    return String.Empty;
                }
            }
        }

        // Progressbar max.
        public int ProgressMax
        {
            // Fixed at 100, so progress values are percentages.
            get
            {
                return 100;
            }
        }

        // Current progress.
        public int Progress
        {
            get
            {
                return progress;
            }
        }

        /// <summary>
        /// Enabled only when no operation is running.
        /// </summary>
        public bool SelectButtonEnabled
        {
            get
            {
                return selectButtonEnabled && !operationRunning;
            }
        }

        /// <summary>
        /// Needs an accepted package and no running operation.
        /// </summary>
        public bool StartButtonEnabled
        {
            get
            {
                return packageValid &&
                        !operationRunning;
            }
        }

        public bool CancelButtonEnabled
        {
            get
            {
                return operationRunning;
            }
        }

        /// <summary>
        /// Shown for the whole run when the program runs automatically.
        /// </summary>
        public Visibility AutoRunOverlayVisibility
        {
            get { return AutoRun.RunAutomatically ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Only the Bootstrapped state, shown on the caution background, uses the dark foreground;
        /// TryFindResource returns null when a key is not found.
        /// </summary>
        public Brush ExtConnectionStateForegroundColour
        {
            get
            {
                switch (deviceConnectionMode)
                {
                    case GUSManager.DeviceConnectionMode.Bootstrapped:
                        return Application.Current.TryFindResource(new ComponentResourceKey { ResourceId = "SeldelioDarkBlue" }) as Brush;
                    default:
                        return Application.Current.TryFindResource(new ComponentResourceKey { ResourceId = "SeldelioWhite" }) as Brush;
                };
            }
        }

        /// <summary>
        /// Unknown and any other value share the dark brush through the default case.
        /// </summary>
        public Brush ExtConnectionStateColour
        {
            get
            {
                switch (deviceConnectionMode)
                {
                    case GUSManager.DeviceConnectionMode.BlankDevice:
                        return Application.Current.TryFindResource(new ComponentResourceKey { ResourceId = "SeldelioBlueInfo" }) as Brush;
                    case GUSManager.DeviceConnectionMode.Bootstrapped:
                        return Application.Current.TryFindResource(new ComponentResourceKey { ResourceId = "SeldelioYellowCaution" }) as Brush;
                    case GUSManager.DeviceConnectionMode.Connected:
                        return Application.Current.TryFindResource(new ComponentResourceKey { ResourceId = "SeldelioGreenOkay" }) as Brush;
                    case GUSManager.DeviceConnectionMode.NotConnected:
                        return Application.Current.TryFindResource(new ComponentResourceKey { ResourceId = "SeldelioRedAlert" }) as Brush;
                    case GUSManager.DeviceConnectionMode.Unknown:
                    default:
                        return Application.Current.TryFindResource(new ComponentResourceKey { ResourceId = "SeldelioDarkBlue" }) as Brush;
                };
            }
        }

        // The current operation status
        public string OperationStatus
        {
            get
            {
                return operationStatus;
            }
        }

        // Current attempt information.
        public string AttemptInfo
        {
            get
            {
                return attemptInfo;
            }
        }

        // Current attempt information, with text.
        public string AttemptInfoText
        {
            get
            {
                return attemptInfoText;
            }
        }

        /// <summary>
        /// Bootstrapped is shown as "UPDATE" and BlankDevice as "BOOT MODE".
        /// </summary>
        public string ExtConnectionStateText
        {
            get
            {
                // Friendly, short string to show connection mode.
                switch (deviceConnectionMode)
                {
                    case GUSManager.DeviceConnectionMode.BlankDevice:
                        return "BOOT MODE";
                    case GUSManager.DeviceConnectionMode.Bootstrapped:
                        return "UPDATE";
                    case GUSManager.DeviceConnectionMode.Connected:
                        return "CONNECTED";
                    case GUSManager.DeviceConnectionMode.NotConnected:
                        return "NOT CONNECTED";
                    case GUSManager.DeviceConnectionMode.Unknown:
                    default:
                        return "UNKNOWN";
                };
            }
        }

        #endregion
        #region Command Interface

        /// <summary>
        /// Always executable; RelayCommand is given a predicate that returns true.
        /// </summary>
        public ICommand CloseApp
        {
            get
            {
                if (closeApp == null)
                {
                    closeApp = new RelayCommand(param => _CloseApp(),
                            param => true);
                }

                return closeApp;
            }
        }

        /// <summary>
        /// Manual mode asks for confirmation and uses AppShutdown, which also removes the temporary
        /// directories; automatic mode calls Shutdown directly.
        /// </summary>
        private void _CloseApp()
        {
            // Dialog Box.
            if (!AutoRun.RunAutomatically)
            {
                if (PMsgBox.Show("Are you sure you want to close the Seldelio Vehicle System Gateway Update Suite?", "Application Close", PMsgBox.Icon.Question, PMsgBox.Buttons.YesNo) ==
                        PMsgBox.DialogResult.Yes)
                {
                    AppShutdown();
                }
            }
            else
            {
                Shutdown();
            }
        }

        public ICommand ShowAboutScreen
        {
            get
            {
                if (showAboutScreen == null)
                {
                    showAboutScreen = new RelayCommand(param => _ShowAboutScreen(),
                            param => true);
                }

                return showAboutScreen;
            }
        }

        /// <summary>
        /// Builds the about window from the embedded licence text, the detail text and the
        /// component versions.
        /// </summary>
        private void _ShowAboutScreen()
        {
            // Read EULA Resource.
            Stream sFile;
            var assembly = Assembly.GetExecutingAssembly();
            // Looked up by its exact manifest resource name in the executing assembly.
            sFile = assembly.GetManifestResourceStream("Seldelio.VSG.GUS.GUI.Resources.eula.txt");

            using (StreamReader reader = new StreamReader(sFile))
            {
                var eula = reader.ReadToEnd();

                var detailStr = aboutDetailText.ToString();

                Dictionary<string, string> versionInfo = new Dictionary<string, string>();
                // Convert version info to string format.
                foreach (var kvp in localInstallInfo.componentVersionInfo.OrderBy(x => x.Key))
                {
                    string key = kvp.Key;

                    // A key with a backslash is shortened to its last segment, e.g. "sub\x.dll"
                    // becomes "x.dll"; two keys ending in the same name would make Add throw.
                    if (key.Contains("\\"))
                    {
                        var arr = key.Split('\\');
                        key = arr[arr.Length - 1];
                    }

                    versionInfo.Add(key, kvp.Value);
                }

                // The version shown comes from the update executable's entry; if that file was not
                // found, the text is just "v".
                PAboutWindow about = new PAboutWindow("Seldelio Vehicle System Gateway .::. About",
                        "Seldelio Vehicle System Gateway",
                        "1051606 Update Tool",
                        "v" + versionInfo["pvsgupd.exe"],
                        ref eula,
                        versionInfo,
                        ref detailStr);

                about.CanMinimise = false;
                about.Show();
            }
        }

        public ICommand SelectFile
        {
            get
            {
                if (selectFile == null)
                {
                    selectFile = new RelayCommand(param => _SelectFile(),
                            param => true);
                }

                return selectFile;
            }
        }

        /// <summary>
        /// Password source given to LoadSoftwarePackage; it prefers a preset AutoRun password in
        /// both modes, and present reports whether one was supplied.
        /// </summary>
        private string ObtainPackagePasswordProxy(VerifyPasswordDelegate verify, out bool present)
        {
            if (AutoRun.RunAutomatically)
            {
                if (!string.IsNullOrEmpty(AutoRun.PackagePassword))
                {
                    present = true;
                    return AutoRun.PackagePassword;
                }
                else
                {
                    // In automatic mode there is nobody to ask, so the run is ended with
                    // PasswordRequired, and an empty string is returned with present false.
                    AutoRun.Result = AutoRun.OperationResult.PasswordRequired;
                    present = false;
                    Shutdown();
                    return string.Empty;
                }
            }
            else
            {
                // If running manually and auto options are available, we want to deal with that too.
                if (!string.IsNullOrEmpty(AutoRun.PackagePassword))
                {
                    present = true;
                    return AutoRun.PackagePassword;
                }
                else
                {
                    // Only here does the verify callback reach the interactive prompt.
                    return ObtainPackagePassword(verify, out present);
                }
            }
        }

        /// <summary>
        /// Shuts down first, then deletes the temporary directories; the first failed delete stops
        /// the loop and is swallowed, leaving any later directories in place.
        /// </summary>
        public void AppShutdown()
        {
            Shutdown();

            try
            {
                foreach (var s in tempDirCleanup)
                {
                    Directory.Delete(s, true);
                }
            }
            catch
            {
                // Ignore.
            }
        }

        /// <summary>
        /// Starts loading a package and returns at once; the outcome arrives through packageValid,
        /// the notifications and autorunSemaphore, which AutoRunOperation waits on.
        /// </summary>
        private void ProcessSourceFileSelection(string fileName)
        {
            // Take a filename, and attempt to load it.
            sourceFile = fileName;
            // Cleared and announced before the load starts, so the start button stays disabled
            // while a new package is being read.
            packageValid = false;

            OnPropertyChanged("SourceFile");
            OnPropertyChanged("StartButtonEnabled");
            OnPropertyChanged("PackageInfo");
            SetLoadingOverlay(true);

            // The load runs on a thread-pool task that nothing awaits; failures are reported
            // through ShowPackageOpenFailure.
            Task UITask = Task.Factory.StartNew(
                    () =>
                    {
                        // Do work based on file extension.
                        var configBuild = string.Empty;
                        // A new empty list for each load, so properties from an earlier package
                        // are not carried into the next start.
                        combinedPackageProperties = new List<string>();

                        // Path.GetExtension keeps the dot and the comparison is case-sensitive, so
                        // "pkg.PVSGS" falls to the default case.
                        switch (Path.GetExtension(sourceFile))
                        {
                            case ".pvsgs":
                                configFile = null;
                                break;
                            case ".pvsgx":
                            {
                                // Both rejected cases return before the event is set, so an
                                // automatic run only notices them through its load timeout.
                                SetLoadingOverlay(false);
                                ShowPackageOpenFailure("Combined software and configuration files are not supported in this build.",
                                        GUSManager.PackageOpenFailureReason.GeneralFailure);
                                return;
                            }
                            default:
                                SetLoadingOverlay(false);
                                ShowPackageOpenFailure("The file extension of the supplied package could not be understood.",
                                        GUSManager.PackageOpenFailureReason.GeneralFailure);
                                return;
                        }

                        // Send the package file to the GUS for processing.
                        gus.LoadSoftwarePackage(sourceFile,
                                ObtainPackagePasswordProxy,
                                ShowPackageOpenFailure);

                        // The overlay is hidden whether or not the load succeeded.
                        SetLoadingOverlay(false);

                        // Check if the package we got back is good.
                        if (gus.TargetPackageOkay())
                        {
                            // This is the only place packageValid becomes true. A failed load
                            // leaves it false.
                            packageValid = true;
                            OnPropertyChanged("StartButtonEnabled");
                            OnPropertyChanged("PackageInfo");
                        }

                        // Progress has been made, unblock AutoRun
                        autorunSemaphore.Set();
                    });
        }

        /// <summary>
        /// The dialog filter offers only .pvsgs files; ShowDialog returns a nullable bool, so a
        /// cancelled dialog fails the test below.
        /// </summary>
        private void _SelectFile()
        {
            // Create OpenFileDialog
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "PVSG Target Packages (*.pvsgs)|*.pvsgs";

            // Launch OpenFileDialog by calling ShowDialog method
            var result = dlg.ShowDialog();

            // Get the selected file name and load it if the result is good.
            if (result == true)
            {
                ProcessSourceFileSelection(dlg.FileName);
            }
        }

        /// <summary>
        /// Always executable; whether the operation actually starts is decided inside
        /// _OperationStart.
        /// </summary>
        public ICommand OperationStart
        {
            get
            {
                if (operationStart == null)
                {
                    operationStart = new RelayCommand(param => _OperationStart(),
                            param => true);
                }
                return operationStart;
            }
        }

        /// <summary>
        /// Chooses whether to start from the connection mode: NotConnected never starts, Connected
        /// asks before resetting the device in manual mode, and Bootstrapped or BlankDevice start
        /// directly; Unknown matches no case, so nothing happens.
        /// </summary>
        private void _OperationStart()
        {
            bool startOperation = false;
            switch (deviceConnectionMode)
            {
                case GUSManager.DeviceConnectionMode.NotConnected:
                    if (!AutoRun.RunAutomatically)
                    {
                        // Is there actually a device present? If not, bail.
                        PMsgBox.Show("The hardware is not connected. Please connect the hardware to the PC via USB and try again.",
                                "No Hardware",
                                PMsgBox.Icon.Stop,
                                PMsgBox.Buttons.OK);
                    }
                    else
                    {
                        AutoRun.Result = AutoRun.OperationResult.CommsFailure;
                        Shutdown();
                        return;
                    }

                    break;
                case GUSManager.DeviceConnectionMode.Connected:
                {
                    if (!AutoRun.RunAutomatically)
                    {
                        // Device is running. Do you really want to reset it?
                        if (PMsgBox.Show("The target hardware is currently running. Continuing will reset the device in order to update it.\n\nDo you wish to continue?",
                                "Hardware Reset",
                                PMsgBox.Icon.Question,
                                PMsgBox.Buttons.YesNo) ==
                            PMsgBox.DialogResult.Yes)
                        {
                            startOperation = true;
                        }
                    }
                    else
                    {
                        startOperation = true;
                    }

                    break;
                }
                case GUSManager.DeviceConnectionMode.Bootstrapped:
                case GUSManager.DeviceConnectionMode.BlankDevice:
                    startOperation = true;
                    break;
            }

            if (startOperation)
            {
                // Need to launch operation. Operation can always be launched if update mode/boot mode.
                //  Present it as if the user is confirming device via USB is a Seldelio PVSG.
                bool success = true;

                // Connected and Bootstrapped devices count as validated; only a blank device needs
                // the user's confirmation in manual mode, and automatic mode accepts it without
                // asking.
                if (!pvsgValidated)
                {
                    if (deviceConnectionMode == GUSManager.DeviceConnectionMode.Connected ||
                        deviceConnectionMode == GUSManager.DeviceConnectionMode.Bootstrapped)
                    {
                        success = true;
                        pvsgValidated = true;
                    }
                    else
                    {
                        if (!AutoRun.RunAutomatically)
                        {
                            if (PMsgBox.Show("Is the device attached via USB a Seldelio Vehicle System Gateway? Please confirm before before proceeding.",
                                    "Confirm Device",
                                    PMsgBox.Icon.Information,
                                    PMsgBox.Buttons.YesNo) ==
                                PMsgBox.DialogResult.Yes)
                            {
                                success = true;
                            }
                            else
                            {
                                PMsgBox.Show("This update tool is only intended to be used with the Seldelio Vehicle System Gateway. Please connect a PVSG and try again.",
                                        "Wrong Device",
                                        PMsgBox.Icon.Stop,
                                        PMsgBox.Buttons.OK);

                                success = false;
                            }
                        }
                        else
                        {
                            success = true;
                        }
                    }
                }

                // operationRunning is set before the start request, so the buttons are already
                // locked while the request runs.
                if (success)
                {
                    // If required, change some controls to enabled/disabled.
                    operationRunning = true;
                    OnPropertyChanged("StartButtonEnabled");
                    OnPropertyChanged("CancelButtonEnabled");
                    OnPropertyChanged("SelectButtonEnabled");

                    GUSManager.OperationStartFailureType reason = GUSManager.OperationStartFailureType.None;
                    string startDetail;
                    bool startFlag;
                    // Passes the package data from the last load and the AutoRun NoConfirm flag;
                    // the last two arguments are fixed false.
                    var s = gus.StartUpdateOperation(out reason,
                            configFile,
                            combinedPackageProperties,
                            AutoRun.NoConfirm,
                            out startDetail,
                            out startFlag,
                            false,
                            false);

                    // On a refused start the running flag is restored and the failure reason
                    // decides the message or, in automatic mode, the exit result.
                    if (!s)
                    {
                        operationRunning = false;
                        OnPropertyChanged("StartButtonEnabled");
                        OnPropertyChanged("CancelButtonEnabled");

                        switch (reason)
                        {
                            case GUSManager.OperationStartFailureType.BadMode:
                                if (!AutoRun.RunAutomatically)
                                {
                                    PMsgBox.Show("The update operation cannot be started in this mode. Please try again.",
                                            "Invalid Mode",
                                            PMsgBox.Icon.Stop,
                                            PMsgBox.Buttons.OK);
                                }
                                else
                                {
                                    AutoRun.Result = AutoRun.OperationResult.FailedWrongMode;
                                    Shutdown();
                                }
                                break;
                            case GUSManager.OperationStartFailureType.NoDrivers:
                                if (!AutoRun.RunAutomatically)
                                {
                                    PMsgBox.Show("Failed to connect to the PVSG driver. The driver must be running in order to continue. Please start the PVSG driver application and try again.",
                                            "No Drivers",
                                            PMsgBox.Icon.Stop,
                                            PMsgBox.Buttons.OK);
                                }
                                else
                                {
                                    AutoRun.Result = AutoRun.OperationResult.DriverFailure;
                                    Shutdown();
                                }
                                break;
                            case GUSManager.OperationStartFailureType.PackageNotCompatible:
                                if (!AutoRun.RunAutomatically)
                                {
                                    PMsgBox.Show("The specified package is not compatible with the conected target. Please verify that the package is intended for use with this model.",
                                            "Package Not Compatible",
                                            PMsgBox.Icon.Stop,
                                            PMsgBox.Buttons.OK);
                                }
                                else
                                {
                                    AutoRun.Result = AutoRun.OperationResult.PackageNotCompatible;
                                    Shutdown();
                                }
                                break;
                            case GUSManager.OperationStartFailureType.CommsFailure:
                                if (!AutoRun.RunAutomatically)
                                {
                                    PMsgBox.Show("The device was requested to enter update mode, but it did not respond.",
                                            "Communications Failure",
                                            PMsgBox.Icon.Stop,
                                            PMsgBox.Buttons.OK);
                                }
                                else
                                {
                                    AutoRun.Result = AutoRun.OperationResult.CommsFailure;
                                    Shutdown();
                                }
                                break;
                            // Any other reason is silent in manual mode and ends an automatic run
                            // with GeneralFailure.
                            default:
                                if (!AutoRun.RunAutomatically)
                                {
                                    // Do nothing
                                }
                                else
                                {
                                    AutoRun.Result = AutoRun.OperationResult.GeneralFailure;
                                    Shutdown();
                                }
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Always executable; the connection mode decides inside _OperationCancel whether anything
        /// is cancelled.
        /// </summary>
        public ICommand OperationCancel
        {
            get
            {
                if (operationCancel == null)
                {
                    operationCancel = new RelayCommand(param => _OperationCancel(),
                            param => true);
                }
                return operationCancel;
            }
        }

        // Dev note: we really need to queue up cancel signals and have the main thread consume them
        // if we want mid-ops to be done successfully (such as in cfg write).
        // We don't do this here, we just kill the operation outright. Could lead to corruption.
        private void _OperationCancel()
        {
            // NotConnected cancels without asking, Connected only reports that nothing is running,
            // Bootstrapped and BlankDevice ask first; Unknown matches no case and does nothing.
            bool performCancel = false;

            switch (deviceConnectionMode)
            {
                case GUSManager.DeviceConnectionMode.NotConnected:
                    // Operation should not be running.
                    performCancel = true;
                    break;
                case GUSManager.DeviceConnectionMode.Connected:
                    PMsgBox.Show("There is no operation to stop.",
                            "No Operation",
                            PMsgBox.Icon.Stop,
                            PMsgBox.Buttons.OK);
                    performCancel = false;
                    break;
                case GUSManager.DeviceConnectionMode.Bootstrapped:
                {
                    // Operating running. Ask them for confirmation.
                    if (PMsgBox.Show("If you cancel the upgrade procedure now, the device may be left in an inconsistent state and may require a power cycle.\n\nDo you wish to continue?",
                            "Cancellation Warning",
                            PMsgBox.Icon.Question,
                            PMsgBox.Buttons.YesNo) ==
                        PMsgBox.DialogResult.Yes)
                    {
                        performCancel = true;
                    }

                    break;
                }
                case GUSManager.DeviceConnectionMode.BlankDevice:
                {
                    // Operating running. Ask them for confirmation.
                    if (PMsgBox.Show("If you cancel the upgrade procedure now, the device will not function until the update procedure is run again which also may require a power cycle.\n\nDo you wish to continue?",
                            "Cancellation Warning",
                            PMsgBox.Icon.Question,
                            PMsgBox.Buttons.YesNo) ==
                        PMsgBox.DialogResult.Yes)
                    {
                        performCancel = true;
                    }

                    break;
                }
            }

            if (performCancel)
            {
                // The window is reset to idle whatever the cancel call returns.
                var result = gus.CancelUpdateOperation();
                operationRunning = false;
                pvsgValidated = false;
                selectButtonEnabled = true;
                // 100 equals ProgressMax, so the bar is shown full with the failure brush.
                UpdateOperationState("Operation cancelled", true, 100);
                OnPropertyChanged("StartButtonEnabled");
                OnPropertyChanged("CancelButtonEnabled");
                OnPropertyChanged("SelectButtonEnabled");

                if (!result)
                {
                    // A failed cancel overwrites the status just set, keeping the failed colour.
                    UpdateOperationState("Operation cancellation failed", true, 100);

                    PMsgBox.Show("The operation could not be cancelled in a timely fashion.",
                            "Cancellation Failed",
                            PMsgBox.Icon.Stop,
                            PMsgBox.Buttons.OK);
                }
            }
        }
        #endregion
        #region Support Routines

        /// <summary>
        /// Returns false and raises nothing when the new value equals the old one; CallerMemberName
        /// supplies the calling property's name.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Without an explicit name, the caller's member name is used; the null-conditional call
        /// makes raising the event with no subscribers a no-op.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(caller));
        }
        #endregion
    }
}
