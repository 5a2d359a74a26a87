/*
 * Drives the dashboard window and tray icon of a driver management tool: it owns one XAPIClient,
 * builds the dock buttons and applet tabs, and turns driver events and a one-second poll into
 * bindable properties, a bulletin bar and tray balloons. The constructor creates all state and
 * starts the poll timer, and FinishInit must follow once the window is shown to attach the client
 * event handlers and connect. Client callbacks for connection, USB, reprogramming, feature and log
 * changes update fields here and are forwarded to every applet through IDashboardApplet. Each
 * timer tick compares the device's operating mode and active errors with the previous tick, queues
 * BulletinBarEvent entries and shows the first one still live. Tray balloons are built on the WPF
 * dispatcher and handed to the ShowTrayBalloon delegate supplied to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.Controls;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.DashboardApplets;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.Windows;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.FeatureLicensing.Common;
using static Seldelio.ZENDAVIK.Logging.LogTypes;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.Support.Types;
using Seldelio.ZENDAVIK.TCPIP.Discovery;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.ViewModels
{
    /// <summary>
    /// Implements INotifyPropertyChanged by hand; most public properties are computed getters over
    /// private fields, so any code that changes such a field must raise the matching property name
    /// through OnPropertyChanged, often in groups such as UpdateBulletinBar or
    /// UpdateConnectionUIElements.
    /// </summary>
    public class DashboardWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Supplied by the constructor; every tray balloon in this class is shown through it, with
        /// a null timeout for error and failure balloons and a number for the informational ones.
        /// </summary>
        public ShowTrayBalloonDelegate ShowTrayBalloon = null;
        public CloseTrayBalloonDelegate CloseTrayBalloon = null;

        /// <summary>
        /// Reads the install directories from XAPISystemInfo and the file versions of a fixed set
        /// of components once, at construction; IsInitOkay and the About screen read the results
        /// afterwards.
        /// </summary>
        private class InstallInfo
        {
            public string CommonBinDir;
            public string DriverBinDir;

            /// <summary>
            /// Keys are file names resolved against the bin directories, except the key built from
            /// the windir environment variable, which is a full path with a drive colon and is used
            /// as is. Values start empty and receive the file version once a file is found; a
            /// component that is found nowhere keeps its empty string.
            /// </summary>
            public Dictionary<string, string> componentVersionInfo = new Dictionary<string, string>()
            {
                { "cantypes.dll", string.Empty},
                { "cldp.dll", string.Empty },
                { "j1939stack.dll", string.Empty },
                { "j1939types.dll", string.Empty},
                { "libnetdisco.dll", string.Empty},
                { "logprocabinet.dll", string.Empty},
                { "libvsgcontrols.dll", string.Empty },
                { System.IO.Path.Combine(Environment.GetEnvironmentVariable("windir"), @"PH105132.dll"), string.Empty},
                { "pvsgconfig.dll", string.Empty},
                { "pvsgdcs.dll", string.Empty},
                { "pvsgsuppkg.dll", string.Empty},                
                { "pvsgsvc.exe", string.Empty },
                { "pvsgtray.exe", string.Empty },
                { "rp1210server.dll", string.Empty},
                { "rp1210shared.dll", string.Empty },
                { "ugas.dll", string.Empty},
                { "ugasprohndlr.dll", string.Empty},
                { "xapiclient.dll", string.Empty},
                { "xapicom.dll", string.Empty },
                { "xapiserver.dll", string.Empty }
            };

            public InstallInfo()
            {
                // Both values come from XAPISystemInfo, so XAPISystemInfo.Init must already have
                // run; the view model constructor calls it before creating this object.
                CommonBinDir = XAPISystemInfo.CommonBinDir;
                DriverBinDir = XAPISystemInfo.DriverBinDir;

                GetComponentVersionInfo();
            }

            private void GetComponentVersionInfo()
            {
                // Search order is the common bin directory first, then the process's current
                // directory; the first directory holding the file wins.
                string[] dirs = { CommonBinDir, Directory.GetCurrentDirectory() };
                
                // Iterates a copy of the keys so values can be assigned inside the loop without
                // touching the collection being enumerated.
                foreach (var k in new List<string>(componentVersionInfo.Keys))
                {
                    foreach(var dir in dirs)
                    {
                        string p = k;

                        // A colon marks a key that already holds a drive-qualified path, so the
                        // same path is tested for each directory in the search order.
                        if (k.Contains(":"))
                        {
                            // Got a path in the dictionary key; leave this alone.
                        }
                        else
                        {
                            // Example: key cldp.dll with CommonBinDir D becomes D\cldp.dll; if
                            // that file is absent, the same name is tried in the current
                            // directory.
                            p = Path.Combine(dir, k);
                        }

                        if (File.Exists(p))
                        {
                            var info = FileVersionInfo.GetVersionInfo(p);

                            // FileVersion is the version string stored in the file's version
                            // resource; the break ends the directory search at the first hit.
                            componentVersionInfo[k] = info.FileVersion;
                            break;
                        }
                    }
                }
            }

            public bool PathsRetrieved
            {
                get
                {
                    // Evaluates to 1 only when DriverBinDir holds non-whitespace text; for null,
                    // empty or "   " the conditional yields 0 and 1 & 0 makes the property false.
                    // CommonBinDir is not checked here.
                    int result = 1 & (string.IsNullOrEmpty(DriverBinDir) || string.IsNullOrWhiteSpace(DriverBinDir) ? 0 : 1);
                    return result != 0;
                }
            }

            public bool PathsValid
            {
                get
                {
                    bool result = true;
                    // Directory.Exists returns false for a null or missing path, so this is false
                    // whenever the driver bin directory cannot be found on disk.
                    result &= Directory.Exists(DriverBinDir);
                    return result;
                }
            }
        }

        /// <summary>
        /// One queued bulletin bar message. The timer tick scans the list in order, removes entries
        /// whose end condition has been met and shows the first remaining one, so earlier entries
        /// take precedence over later ones.
        /// </summary>
        private class BulletinBarEvent
        {
            internal enum EventMode
            {
                Timed = 0, // Event will disappear from #events after Elapse Time is breached
                OperatingModeChange, // Event will disappear from #bulletinBarEvents if state changes
                ReprogrammingStateChange // Event will disappear from if #reprogrammingState changes
            };

            /// <summary>
            /// Mode selects the bar's colours and icon; EvMode selects which of the fields below
            /// decides when the event ends.
            /// </summary>
            public BulletinBarMode Mode;
            public string Text;
            public EventMode EvMode;
            /// <summary>
            /// Used only by Timed events: an absolute deadline in globalTime milliseconds, so the
            /// event lasts until globalTime.ElapsedMilliseconds reaches it.
            /// </summary>
            public long ElapseTime;
            /// <summary>
            /// Used only by OperatingModeChange events: the device mode that ends the event once
            /// the tick sees it.
            /// </summary>
            public TargetOperatingMode OperatingModeState;
            /// <summary>
            /// Used only by ReprogrammingStateChange events: the reprogramming state that ends the
            /// event.
            /// </summary>
            public ReprogrammingOperationState ReprogrammingState;

        }

        /// <summary>
        /// One button in the dock; Text and Icon describe it and ClickAction.Command performs it.
        /// IconWidth and IconHeight stay 0 for items whose initializer sets no size.
        /// </summary>
        public class DockItem
        {
            /// <summary>
            /// What a dock button does: run an in-process callback, start an external file, or
            /// nothing for the default None.
            /// </summary>
            public class Action
            {
                public enum ActionType
                {
                    None = 0,
                    DoCallback,
                    StartExternal
                }

                public delegate void SimpleActionDelegate();

                public ActionType Type { get; set; }
                public SimpleActionDelegate Callback { get; set; }
                public string ExternalPath { get; set; }

                /// <summary>
                /// Created on first read and reused, so every binding gets the same command
                /// instance; its can-execute test always returns true.
                /// </summary>
                ICommand command;
                public ICommand Command
                {
                    get
                    {
                        if (command == null)
                        {
                            command = new RelayCommand
                            (param => Execute(), param => true);

                        }
                        return command;
                    }
                }

                void Execute()
                {
                    // A Type of None matches no case and the click does nothing.
                    switch (Type)
                    {
                        case ActionType.DoCallback:
                            // Callback may be null; the null-conditional call then does nothing.
                            Callback?.Invoke();
                            break;

                        case ActionType.StartExternal:
                            // Any failure to start the external path, such as a missing file, is
                            // swallowed and the click has no visible effect.
                            try
                            {
                                Process.Start(ExternalPath);
                            }
                            catch { }
                            break;
                    }
                }

                public Action()
                {
                    Type = ActionType.None;
                }

            }

            public double IconHeight
            {
                get;
                set;
            }

            public double IconWidth
            {
                get;
                set;
            }



            public string Text { get; set; }
            public Action ClickAction { get; set; }
            public string Icon { get; set; }

            public DockItem()
            {
                IconWidth = 0.0;
                IconHeight = 0.0;
            }


        }

        /// <summary>
        /// Tab entry for one dashboard page. Selection is not handled here: the command raises the
        /// static OnSelectedChanged event, and the view model, subscribed in InitialiseApplets,
        /// clears every tab and marks the chosen one.
        /// </summary>
        public class Applet : INotifyPropertyChanged
        {
            const double DefaultIconDimension = 16.0;

            /// <summary>
            /// Called this to inform the main window that the visible applet should be changed.
            /// </summary>
            public static event SelectedChangedDelegate OnSelectedChanged;
            public delegate void SelectedChangedDelegate(Applet a);

            public string TabHeader { get; set; }
            public double IconHeight { get; set; }
            public double IconWidth { get; set; }
            public double TabWidth { get; set; }
            public string Icon { get; set; }
            public UserControl Content { get; set; }

            ICommand command;
            bool selected;

            public bool Selected
            {
                get { return selected; }
                // Raises the notification on every assignment, even when the value is unchanged,
                // unlike SetProperty below.
                set { selected = value; OnPropertyChanged("Selected"); }
            }

            public Applet()
            {
                // Icons default to 16 by 16 unless an object initializer sets other sizes after
                // this constructor runs.
                IconWidth = DefaultIconDimension;
                IconHeight = DefaultIconDimension;
                Selected = false;
            }

            public ICommand Command
            {
                get
                {
                    if (command == null)
                    {
                        command = new RelayCommand
                        (param => Select(), param => true);

                    }
                    return command;
                }
            }

            void Select()
            {
                // The event is static, so every subscriber receives selections from any Applet
                // instance, with the clicked applet as the argument.
                OnSelectedChanged?.Invoke(this);
            }


            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// This function tries to set the backing variable to a new value. This also calls the OnPropertyChanged method if values differ.
            /// </summary>
            /// <typeparam name="T">This is the typename of the property you wish to set.</typeparam>
            /// <param name="field">This represents the backing field of the property.</param>
            /// <param name="value">This is the new value that you wish to set the property to.</param>
            /// <param name="propertyName">This is a compiler generated field that will prefill the property name. It would be copyes of the property name in a string. Used in the UI to show what changes.</param>
            /// <returns></returns>
            protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
            {
                // Example: assigning 5 over a field already holding 5 returns false and raises
                // nothing; assigning 6 stores it, notifies and returns true.
                if (EqualityComparer<T>.Default.Equals(field, value)) return false;

                field = value;
                OnPropertyChanged(propertyName);

                return true;
            }

            /// <summary>
            /// When called, this function calls all applicable events relating to the variable that implements the INotifyPropertyChanged.
            /// </summary>
            /// <param name="caller">This is a compiler generated string relating to the use of the invoker that calls the actual property.</param>
            protected void OnPropertyChanged([CallerMemberName] string caller = null)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(caller));
                }
            }

        }


        /// <summary>
        /// Loaded once for the type from the libvsgcontrols assembly; BulletinBarIcon looks up
        /// Canvas icons by key in it.
        /// </summary>
        static ResourceDictionary customIcons = new ResourceDictionary() { Source = new Uri("pack://application:,,,/libvsgcontrols;component/Icons/CustomIcons.xaml", UriKind.RelativeOrAbsolute) };
        /// <summary>
        /// The single driver client; the settings manager and every applet receive this same
        /// instance.
        /// </summary>
        private XAPIClient vsgClient;
        /// <summary>
        /// True after a successful ConnectToDriver or a DriverConnectionFixed event, and while true
        /// ConnectToDriver does nothing. OnDriverConnectionSevered clears it.
        /// </summary>
        bool xapiConnected;
        /// <summary>
        /// Last hardware state passed to UpdateHardwareConnectionState; it drives the tray text and
        /// colour and whether USB info is exposed.
        /// </summary>
        bool hardwareConnected;
        /// <summary>
        /// Cached copy of the client's external connection mode: Usb from the constructor until
        /// connect, then refreshed on connect and on each hardware state update.
        /// </summary>
        private TargetConnectionMode externalConnectionMode;

        public Applet SelectedApplet { get; set; }
        /// <summary>
        /// Replaced wholesale by UpdateXAPIConnections with the list received from the client.
        /// </summary>
        List<XAPIConnectionInfo> xapiConnections = new List<XAPIConnectionInfo>();
        XAPIConnectionInfo selectedXapiConnection;

        /// <summary>
        /// Filled on connect, on each USB info event, and on a full hardware update when the mode
        /// is USB.
        /// </summary>
        USBConnectionInfo usbConnectionInfo;

        HostInfo localHostInfo;
        InstallInfo localInstallInfo;
        TargetInfo localTargetInfo;

        bool engineeringMenuEnabled;
        /// <summary>
        /// Hardware state seen by the last full update in UpdateHardwareConnectionState; a
        /// difference from hardwareConnected is what lets that full update run again.
        /// </summary>
        bool previousHardwareConnectedState;
        /// <summary>
        /// Mirrors the client's secure session; cleared on a severed driver connection and on
        /// hardware disconnect, and read by SecureSessionTrayIconVisibility.
        /// </summary>
        bool secureSessionEstablished;
        /// <summary>
        /// A System.Timers.Timer, so its Elapsed handler runs on a thread-pool thread rather than
        /// the UI thread.
        /// </summary>
        Timer periodicUpdateTimer;
        /// <summary>
        /// True between a DriverConnectionSevered event and the next DriverConnectionFixed; while
        /// set it overrides the hardware state in the tray text and colour.
        /// </summary>
        bool xapiConnectionSevered;

        NetworkClientProfile networkClientConfig;


        /// <summary>
        /// Operating mode seen on the previous tick; PeriodicUpdateTimerTick compares each fresh
        /// reading with it to detect transitions.
        /// </summary>
        TargetOperatingMode targetOperatingMode;

        // Bulletin Bar
        private BulletinBarMode bulletinBarMode;
        /// <summary>
        /// Text of the event currently shown; it keeps its last value when the mode goes OFF, since
        /// the bar is then hidden.
        /// </summary>
        private string bulletinBarText;
        /// <summary>
        /// Ordered queue of bulletin messages; the tick appends entries on mode transitions and
        /// removes those that have ended.
        /// </summary>
        List<BulletinBarEvent> bulletinBarEvents;

        /// <summary>
        /// Last balloon created; the tick reads its view model's mode to decide whether clearing
        /// errors should close it.
        /// </summary>
        private TrayIconPopup trayPopup;

        // This variable keeps track of time for #BulletinBarEvents with timed entries.
        private Stopwatch globalTime;

        /// <summary>
        /// Errors currently announced, compared by Root and Severity pairs; the tick adds new pairs
        /// and drops pairs the device no longer reports.
        /// </summary>
        List<TargetErrorCode> activeErrors = new List<TargetErrorCode>();
        /// <summary>
        /// Gate for tracking new errors on the tick; set by a connected full hardware update and
        /// cleared on disconnect, so reported errors are ignored while disconnected.
        /// </summary>
        private bool errorCheck;

        /// <summary>
        /// Set after the first full update in UpdateHardwareConnectionState; before that, a
        /// disconnected state shows no balloon.
        /// </summary>
        bool firstTrayNotificationShown;


        // Settings Applet
        SystemSettingsManager systemSettingsManager;

        // local dockcontrol values
        DockControl dock;
        /// <summary>
        /// showDock drives DockVisibility and doDockAnimation tells the view to play the show
        /// animation. Hiding clears the animation flag first, and showDock only falls when
        /// DockHideAnimationCompleted is called.
        /// </summary>
        bool showDock;
        bool doDockAnimation;
        /// <summary>
        /// Logical dock state toggled by _ToggleDockState; when hiding it changes before the
        /// visible state does.
        /// </summary>
        DockState dockState;
        public DockControl DockContentProvider { get { return dock; } }
        public Visibility DockVisibility
        {
            get
            {
                if (!showDock)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }
        public bool DoDockAnimation { get { return doDockAnimation; } }

        public bool ShowTaskbarIcon
        {
            get
            {
                return true;
            }
        }

        public bool ShowBulletinBar
        {
            get
            {
                // Hidden only in OFF mode, which the tick sets when no event is live.
                return (bulletinBarMode == BulletinBarMode.OFF) ? false : true;
            }
        }

        /// <summary>
        /// Writes are ignored; the text changes only in the timer tick and reaches the view through
        /// UpdateBulletinBar.
        /// </summary>
        public string BulletinBarText
        {
            get
            {
                return bulletinBarText;
            }
            set
            { }
        }

        /// <summary>
        /// TryFindResource returns null for a missing key, and the as cast gives null for a
        /// resource that is not a Brush, so the binding may receive null.
        /// </summary>
        public Brush BulletinBarBackground
        {
            get
            {
                // OFF and any mode without its own case fall to the default dark blue background.
                switch (bulletinBarMode)
                {
                    case BulletinBarMode.INFO:
                        return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioBlueInfo" }) as Brush; // SeldelioBlueInfo
                    case BulletinBarMode.CAUTION:
                        return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioYellowCaution" }) as Brush; // SeldelioYellowCaution
                    case BulletinBarMode.ERROR:
                        return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioRedAlert" }) as Brush; // SeldelioRedAlert
                    default:
                        return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioDarkBlue" }) as Brush;  // SeldelioDarkBlue
                }
            }
        }

        public Brush BulletinBarForeground
        {
            get
            {
                switch (bulletinBarMode)
                {
                    case BulletinBarMode.INFO:
                        return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioWhite" }) as Brush; // SeldelioWhite
                    case BulletinBarMode.CAUTION:
                        return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioLightBlack" }) as Brush; // SeldelioLightBlack
                    case BulletinBarMode.ERROR:
                        return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioWhite" }) as Brush; // SeldelioWhite
                    default:
                        return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioWhite" }) as Brush; // SeldelioWhite
                }
            }
        }

        /// <summary>
        /// A new VisualBrush is built on each read around the Canvas stored under the mode's key in
        /// customIcons; OFF and any mode without a case use the unknown-event icon.
        /// </summary>
        public VisualBrush BulletinBarIcon
        {
            get
            {
                switch (bulletinBarMode)
                {
                    case BulletinBarMode.ERROR:
                        return new VisualBrush() { Visual = (Canvas) customIcons["mui_event_error"] };
                    case BulletinBarMode.CAUTION:
                        return new VisualBrush() { Visual = (Canvas)customIcons["mui_event_warning"] };
                    case BulletinBarMode.INFO:
                        return new VisualBrush() { Visual = (Canvas)customIcons["mui_information_outline"] };
                    default:
                        return new VisualBrush() { Visual = (Canvas)customIcons["mui_event_unknown"] };
                }
            }
        }


        /// <summary>
        /// All five bar properties are derived from bulletinBarMode and bulletinBarText, so all are
        /// announced together whenever either field changes.
        /// </summary>
        private void UpdateBulletinBar()
        {
            OnPropertyChanged("ShowBulletinBar");
            OnPropertyChanged("BulletinBarBackground");
            OnPropertyChanged("BulletinBarForeground");
            OnPropertyChanged("BulletinBarIcon");
            OnPropertyChanged("BulletinBarText");
        }
        public NetworkClientProfile NetworkClientConfig
        {
            get { return networkClientConfig; }

        }

        // ReprogrammingOperationsApplet
        ReprogrammingOperationState reprogramState;
        /// <summary>
        /// Together with reprogramState these hold the last values from UpdateReprogramState and
        /// are reset by InitialiseReprogrammingInfo; only reprogramState is read by the bulletin
        /// logic here.
        /// </summary>
        string reprogramStatus;
        int reprogramPercentageComplete;
        double reprogramCompletionTime;
        int reprogramFailureCode;

        /// <summary>
        /// This Dashboard viewmodel's constructor.
        /// </summary>
        /// <param name="showTrayBalloon">This delegate method is a referenced method in the consumer so that the main window ViewModel can show the tray balloons (notifications) on the tray icon.</param>
        /// <param name="modifyMainWindowState">Takes a boolean parameter whether or not to show (show = true) or hide/minimize (show = false)</param>
        public DashboardWindowViewModel(ShowTrayBalloonDelegate showTrayBalloon, ModifyWindowStateDelegate modifyMainWindowState, CloseTrayBalloonDelegate closeTrayBalloon)
        {
            // Single location to setup XAPISystemInfo settings.
            XAPISystemInfo.Init();

            // Created before the settings manager and the applets, which all take this instance.
            vsgClient = new XAPIClient();

            systemSettingsManager = new SystemSettingsManager(vsgClient);

            this.ShowTrayBalloon = showTrayBalloon;
            this.ModifyMainWindowState = modifyMainWindowState;
            this.CloseTrayBalloon = closeTrayBalloon;

            localHostInfo = new HostInfo();
            // Reads install paths and component versions now, which relies on XAPISystemInfo.Init
            // having run just above.
            localInstallInfo = new InstallInfo();
            localTargetInfo = new TargetInfo();

            aboutDetailText = new StringBuilder();

            engineeringMenuEnabled = false;
            previousHardwareConnectedState = false;
            secureSessionEstablished = false;
            xapiConnected = false;
            // Assumed USB until the first connect reads the real mode from the client.
            externalConnectionMode = TargetConnectionMode.Usb;
            xapiConnectionSevered = false;

            networkClientConfig = null;

            // Bulletin Bar
            bulletinBarEvents = new List<BulletinBarEvent>();
            activeErrors = new List<TargetErrorCode>(); // used for checking for errors
            errorCheck = false;
            // The bar starts hidden; the first tick recalculates it from the event queue.
            bulletinBarMode = BulletinBarMode.OFF;

            dock = new DockControl();
            showDock = false;
            doDockAnimation = false;
            dockState = DockState.Hidden;

            // InitialiseApplets needs vsgClient and systemSettingsManager already created, because
            // every applet takes the client and the Settings applet also takes the manager.
            InitialiseDock();
            InitialiseApplets();

            // Started before the timer so every Timed deadline is measured on a clock that is
            // already running.
            globalTime = new Stopwatch();
            globalTime.Start();

            // Ticks every 1000 ms from construction on, before FinishInit has connected; the tick
            // calls the client directly and does not check xapiConnected.
            periodicUpdateTimer = new Timer();
            periodicUpdateTimer.Interval = 1000.0;
            periodicUpdateTimer.Elapsed += new ElapsedEventHandler(PeriodicUpdateTimerTick);
            periodicUpdateTimer.Start();

            GatherLicenseInfo();

            InitialiseReprogrammingInfo();
        }

        /// <summary>
        /// Handler for the client's feature summary event and also called once from FinishInit with
        /// the cached summary; forwards the summary to every applet.
        /// </summary>
        private void OnFeatureStateSummaryChanged(VariantFeature.SummaryData summary)
        {
            foreach (var applet in Applets)
            {
                (applet.Content as IDashboardApplet).UpdateFeatureStates(summary);
            }
        }

        private void GatherLicenseInfo()
        {
        }

        /// <summary>
        /// Client event handler; only the secure-session tray icon depends on this flag.
        /// </summary>
        private void OnSecureSessionStateChanged(bool sessionEstablished)
        {
            secureSessionEstablished = sessionEstablished;
            OnPropertyChanged("SecureSessionTrayIconVisibility");
        }


        /// <summary>
        /// Returns 0 when already connected or when connecting succeeds, -1 on any failure. On
        /// success it reads target info, connection mode, USB info, TCP/IP config and the client
        /// list before marking the connection up, so an exception in any of these leaves
        /// xapiConnected false and a later call tries again.
        /// </summary>
        public int ConnectToDriver(bool reportErrors = true)
        {
            if (!xapiConnected)
            {
                try
                {
                    // Connect signals success with 0; any other value is turned into an exception
                    // below so both failure kinds share one catch path.
                    if (vsgClient.Connect() == 0)
                    {

                        TargetInfo info = vsgClient.GetConnectedTargetInfo();

                        // Runs the full hardware update, which also refreshes
                        // externalConnectionMode, notifies every applet and may show a tray
                        // balloon.
                        UpdateHardwareConnectionState(vsgClient.IsHardwareConnected(), info);

                        externalConnectionMode = vsgClient.GetExternalConnectionMode();

                        usbConnectionInfo = vsgClient.GetUSBConnectionInfo();
                        OnPropertyChanged("USBConnectionInformation");

                        networkClientConfig = vsgClient.GetTcpIpConfig();
                        OnPropertyChanged("NetworkClientConfig");

                        OnPropertyChanged("ExternalConnectionMode");
                        
                        // Just refresh the list of connected clients as the XAPICLIENT doesnt do this automatically.
                        UpdateConnectedApplications();

                        xapiConnected = true;

                        return 0;
                    }

                    throw new Exception();
                }
                catch (Exception)
                {
                    // With reportErrors false the failure is silent and only the -1 result reports
                    // it.
                    if (reportErrors == true)
                    {
                        PMsgBox.Show("Failed to connect to PVSG driver. Perhaps the driver is not running?",
                                "Driver Not Running", PMsgBox.Icon.Warning, PMsgBox.Buttons.YesNo);
                    }
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Runs once a second on a timer thread. It reads the operating mode and active errors,
        /// raises a balloon for new error pairs, drops cleared ones, queues bulletin events on mode
        /// transitions, then rebuilds the bar from the event queue. UI objects are created only
        /// inside Dispatcher.Invoke.
        /// </summary>
        private void PeriodicUpdateTimerTick(object sender, EventArgs e)
        {
            // Both values are read once at the start so the whole tick works from one snapshot.
            TargetOperatingMode mode = vsgClient.GetTargetOperatingMode();
            List<TargetErrorCode> tempErrors = vsgClient.GetActiveTargetErrors();

            bool addedNewError = false;

            // Until a connected full hardware update sets errorCheck, reported errors are neither
            // tracked nor announced.
            if (errorCheck)
            {
                if (tempErrors != null)
                {
                    foreach (TargetErrorCode err in tempErrors)
                    {
                        // Only Error and Warning roots are tracked; other roots are ignored.
                        if (err.Root == TargetErrorCode.ErrorRoot.Error || err.Root == TargetErrorCode.ErrorRoot.Warning)
                        {
                            // Deduplication compares Root and Severity only, so two errors with
                            // the same pair count as one. Example: with a Warning of severity S
                            // stored, a second Warning of severity S adds nothing and raises no
                            // balloon.
                            if (activeErrors.Exists(x => (x.Root == err.Root && x.Severity == err.Severity)) == false)
                            {
                                addedNewError = true;
                                activeErrors.Add(err);
                            }

                        }

                    }
                }
            }


            //pop a balloon up in tray is there are errors.
            if (addedNewError)
            {
                // The popup is a UI element, so it is built through the application dispatcher;
                // the task lets the tick continue without waiting for that dispatch.
                Task.Factory.StartNew(() =>
                {
                    Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                    {
                        // Fields such as hardwareConnected are read when the dispatcher runs the
                        // delegate, not when the tick queued it.
                        trayPopup = new TrayIconPopup(new TrayIconPopupOptions
                        {
                            IsHardwareConnected = hardwareConnected,
                            IsUsbConnected = (externalConnectionMode == TargetConnectionMode.Usb) ? true : false,
                            IsTcpIpConnected = (externalConnectionMode == TargetConnectionMode.Network) ? true : false,
                            IsXapiConnectionSevered = xapiConnectionSevered,
                            DoubleClickHandler = TrayPopupRootDoubleClickHandler,
                            BBMode = BulletinBarMode.ERROR,
                            BBText = "PVSG exhibits errors, see Dashboard for more information."
                        });

                        // A null timeout is passed for this error balloon, while the informational
                        // balloons pass a number.
                        ShowTrayBalloon(trayPopup, null);
                    }));
                });
            }
            

            //remove errors if they are cleared
            for (int i = 0; tempErrors != null && i < activeErrors.Count; i++)
            {
                // A stored error is cleared when no reported error has its Root and Severity.
                // Because the loop condition tests tempErrors for null, a null read keeps every
                // stored error.
                if (!tempErrors.Exists(x => (x.Root == activeErrors[i].Root && x.Severity == activeErrors[i].Severity)))
                {
                    //remove the error from our error list
                    activeErrors.Remove(activeErrors[i]);
                    // The next error has moved into slot i, so it is checked next.
                    i--;

                    //close the balloon if there are no other errors and the mode is error from an existing error
                    if (activeErrors.Count <= 0 && trayPopup.vm.BulletinBarMode == BulletinBarMode.ERROR)
                    {
                        // Closes the balloon only when the last error is gone and the newest popup
                        // is an error popup, so a later caution or info balloon is left alone.
                        CloseTrayBalloon();
                    }
                }

            }

            // This function is called to handle operating mode events.

            if (mode != targetOperatingMode)
            {
                // Only a change of mode since the last tick gets here. The branches are tested in
                // order: entering Programming first, then a failed last operation, then a return to
                // Run from Programming. A failed update therefore posts the failure
                // notice and never the completion notice.
                if (mode == TargetOperatingMode.Programming)
                {
                    // Add Bulletin Bar Warning only if successfully updatingmode is entered
                    BulletinBarEvent ev = new BulletinBarEvent();
                    // Example: the mode goes from Run to Programming. This caution event is queued
                    // and, since the stored end mode is Run, it stays on the bar every tick until
                    // the device reports Run.
                    ev.Text = "The PVSG is updating components. Please do not power off the PVSG during this time";
                    ev.Mode = BulletinBarMode.CAUTION;
                    ev.EvMode = BulletinBarEvent.EventMode.OperatingModeChange;
                    // The warning stays until the device reports Run, not for a fixed
                    // time.
                    ev.OperatingModeState = TargetOperatingMode.Run;
                    bulletinBarEvents.Add(ev);

                    Task.Factory.StartNew(() =>
                    {
                        Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                        {
                            trayPopup = new TrayIconPopup(new TrayIconPopupOptions
                            {
                                IsHardwareConnected = hardwareConnected,
                                IsUsbConnected = (externalConnectionMode == TargetConnectionMode.Usb) ? true : false,
                                IsTcpIpConnected = (externalConnectionMode == TargetConnectionMode.Network) ? true : false,
                                IsXapiConnectionSevered = xapiConnectionSevered,
                                DoubleClickHandler = TrayPopupRootDoubleClickHandler,
                                BBMode = BulletinBarMode.CAUTION,
                                BBText = "The PVSG is updating components. Please do not power off the PVSG during this time"
                            });

                            // The balloon gets a timeout, while the bar entry stays until the mode
                            // reaches Run.
                            ShowTrayBalloon(trayPopup, 4000);
                        }));
                    });
                }
                else if (reprogramState == ReprogrammingOperationState.Failed)
                {
                    // Add bulletin bar entry for reprogrammed fail only if corruption occurs.
                    BulletinBarEvent ev = new BulletinBarEvent();
                    // Any mode change other than entering Programming posts this while the last
                    // operation is marked failed. The event lasts until reprogramming state goes
                    // back to Idle.
                    ev.Text = "The last PVSG Update/Configuration has failed. Please perform the operation again.";
                    ev.Mode = BulletinBarMode.ERROR;
                    ev.EvMode = BulletinBarEvent.EventMode.ReprogrammingStateChange;
                    ev.ReprogrammingState = ReprogrammingOperationState.Idle;
                    bulletinBarEvents.Add(ev);

                    Task.Factory.StartNew(() =>
                    {
                        Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                        {
                            trayPopup = new TrayIconPopup(new TrayIconPopupOptions
                            {
                                IsHardwareConnected = hardwareConnected,
                                IsUsbConnected = (externalConnectionMode == TargetConnectionMode.Usb) ? true : false,
                                IsTcpIpConnected = (externalConnectionMode == TargetConnectionMode.Network) ? true : false,
                                IsXapiConnectionSevered = xapiConnectionSevered,
                                DoubleClickHandler = TrayPopupRootDoubleClickHandler,
                                BBMode = BulletinBarMode.ERROR,
                                BBText = "The last PVSG Update/Configuration has failed. Please perform the operation again."
                            });

                            ShowTrayBalloon(trayPopup, null);
                        }));
                    });
                
                }
                else if (mode == TargetOperatingMode.Run && targetOperatingMode == TargetOperatingMode.Programming )
                {
                    // Add bulletin bar notice that the updating phase has been completed
                    BulletinBarEvent ev = new BulletinBarEvent();
                    // Example: the mode goes from Programming to Run at globalTime 12000 ms with
                    // the last operation not failed, giving a deadline of 17000. In this same tick
                    // the caution event is removed because the mode is now Run, so this notice
                    // shows until 17000.
                    ev.Text = "PVSG update has completed";
                    ev.Mode = BulletinBarMode.INFO;
                    ev.EvMode = BulletinBarEvent.EventMode.Timed;
                    ev.ElapseTime = globalTime.ElapsedMilliseconds + 5000; // 5 second event
                    bulletinBarEvents.Add(ev);

                    Task.Factory.StartNew(() =>
                    {
                        Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                        {

                            trayPopup = new TrayIconPopup(new TrayIconPopupOptions
                            {
                                IsHardwareConnected = hardwareConnected,
                                IsUsbConnected = (externalConnectionMode == TargetConnectionMode.Usb) ? true : false,
                                IsTcpIpConnected = (externalConnectionMode == TargetConnectionMode.Network) ? true : false,
                                IsXapiConnectionSevered = xapiConnectionSevered,
                                DoubleClickHandler = TrayPopupRootDoubleClickHandler,
                                BBMode = BulletinBarMode.INFO,
                                BBText = "PVSG update has completed"
                            });

                            ShowTrayBalloon(trayPopup, 4000);
                        }));
                    });
                }
            }

            // Stored after the transition checks, so the comparisons above see the previous tick's
            // mode while the scan below sees the new one.
            targetOperatingMode = mode;

            if (bulletinBarEvents.Count > 0)
            {
                bool didBreak = false; // used to break out from foreach loop
                // Scans from the front; ended events are removed until the first live one is
                // found, which is shown and ends the scan. Events after it are not checked on this
                // tick.
                for (int i = 0; i < bulletinBarEvents.Count; i++)
                {
                    // remove stays true when the event is still live, and such an event is
                    // displayed; the switch sets it false once the event's end condition is met,
                    // and the event is then removed below.
                    bool remove = true; // variable used to check if the messages is not called to be disaplayed
                    // check bulletinBarEvents to see what conditions breach out of displaying messages.
                    switch (bulletinBarEvents[i].EvMode)
                    {
                        case BulletinBarEvent.EventMode.OperatingModeChange:
                            // Ends when the device reaches the mode stored on the event. For the
                            // update warning that mode is Run.
                            if(targetOperatingMode == bulletinBarEvents[i].OperatingModeState)
                            {
                                remove = false;
                            }
                            break;
                        
                        // Example: ElapseTime 17000 keeps the event while ElapsedMilliseconds is
                        // 16999 or less and removes it from 17000 on.
                        case BulletinBarEvent.EventMode.Timed:
                            if (globalTime.ElapsedMilliseconds >= bulletinBarEvents[i].ElapseTime)
                            {
                                remove = false;
                            }
                            break;
                        case BulletinBarEvent.EventMode.ReprogrammingStateChange:
                            // Ends when the reprogramming state returns to the stored value
                            // (Idle), or when the device enters Programming again. A hardware
                            // disconnect resets the state to Idle, so it also ends this event.
                            if (reprogramState == bulletinBarEvents[i].ReprogrammingState || targetOperatingMode == TargetOperatingMode.Programming)
                            {
                                remove = false;
                            }
                            break;
                    }

                    if (remove)
                    {
                        //display message with the highest priority that has not expired
                        bulletinBarMode = bulletinBarEvents[i].Mode;
                        bulletinBarText = bulletinBarEvents[i].Text;
                        UpdateBulletinBar();
                        didBreak = true;
                        break;
                    }
                    bulletinBarEvents.RemoveAt(i); 
                    // The next event has moved into slot i, so it is checked next.
                    i--;
                }

                // if nothing that hasn't expired, just show clock.
                if (!didBreak)
                {
                    // Every queued event had ended, so the bar is hidden; bulletinBarText keeps
                    // its last value.
                    bulletinBarMode = BulletinBarMode.OFF;
                    UpdateBulletinBar();
                    
                }
            }
            else
            {
                // if nothing that hasn't expired, just show clock.
                bulletinBarMode = BulletinBarMode.OFF;
                UpdateBulletinBar();

            }


        }

        /// <summary>
        /// Resets to Idle at construction and whenever hardware disconnects, which also ends any
        /// ReprogrammingStateChange bulletin.
        /// </summary>
        private void InitialiseReprogrammingInfo()
        {
            reprogramState = ReprogrammingOperationState.Idle;
            reprogramStatus = "Unknown operation";
            reprogramPercentageComplete = 0;
            reprogramCompletionTime = 0.0;
            reprogramFailureCode = 0;
        }

        /// <summary>
        /// Opens the licence window modally with the shared client and the cached target info; the
        /// Licenses dock item calls it.
        /// </summary>
        private void ShowLicenseManager()
        {
            LicenceManagerWindow w = new LicenceManagerWindow(vsgClient, localTargetInfo);
            w.ShowDialog();
        }

        /// <summary>
        /// Builds the seven dock buttons: three start external files from XAPISystemInfo paths and
        /// four run methods of this view model. A path that fails to start is ignored by
        /// Action.Execute.
        /// </summary>
        private void InitialiseDock()
        {
            DockItems = new List<DockItem>()
            {
                new DockItem
                {
                    Text = "Configure",
                    Icon = "mui_config_tool",
                    ClickAction = new DockItem.Action
                    {
                        Type = DockItem.Action.ActionType.StartExternal,
                        ExternalPath = XAPISystemInfo.ConfigTool
                    }
                },

                new DockItem
                {
                    Text = "Update",
                    Icon = "mui_update_tool",
                    IconWidth = 80,
                    ClickAction = new DockItem.Action
                    {
                        Type = DockItem.Action.ActionType.StartExternal,
                        ExternalPath = XAPISystemInfo.UpdateTool
                    }
                },

                new DockItem
                {
                    Text = "Restart Service",
                    Icon = "mui_restart_service",
                    IconWidth = 55,
                    ClickAction =
                        new DockItem.Action
                        {
                            Type = DockItem.Action.ActionType.DoCallback,
                            Callback =  new DockItem.Action.SimpleActionDelegate(RestartDriverService)
                        }
                },

                new DockItem
                {
                    Text = "Licenses",
                    Icon = "mui_license_1",
                    IconWidth = 70,
                    ClickAction =
                        new DockItem.Action
                        {
                            Type = DockItem.Action.ActionType.DoCallback,
                            Callback = new DockItem.Action.SimpleActionDelegate(ShowLicenseManager)
                        }
                },

                new DockItem
                {
                    Text = "Help",
                    Icon = "mui_help_dashboard_2",
                    ClickAction = new DockItem.Action {Type = DockItem.Action.ActionType.StartExternal, ExternalPath = XAPISystemInfo.HelpFile}

                },

                new DockItem
                {
                    Text = "About",
                    Icon = "mui_about_dashboard",
                    IconWidth = 55,
                    ClickAction = new DockItem.Action {Type = DockItem.Action.ActionType.DoCallback, Callback = new DockItem.Action.SimpleActionDelegate(_ShowAboutScreen)}
                },

                new DockItem
                {
                    Text = "Shutdown",
                    Icon = "mui_power_off",
                    ClickAction = new DockItem.Action {Type = DockItem.Action.ActionType.DoCallback, Callback = new DockItem.Action.SimpleActionDelegate(_ShutdownDriver)}
                },
            };

            // DockItems is an auto property, so the view learns of the new list only through this
            // explicit notification.
            OnPropertyChanged("DockItems");
        }
        public List<DockItem> DockItems { get; private set; }

        /// <summary>
        /// Starts the service restart script with the runas verb, which asks the shell for
        /// elevation. Disposing the Process object releases only its handle; the started script
        /// keeps running.
        /// </summary>
        private void RestartDriverService()
        {
            using (Process p = new Process())
            {
                p.StartInfo = new ProcessStartInfo(XAPISystemInfo.ServiceRestartScript) { Verb = "runas" };
                try
                {
                    p.Start();
                }
                catch (Win32Exception)
                {
                    // The elevation prompt was declined; nothing is restarted.
                }
            }
        }

        /// <summary>
        /// Builds five applet tabs, each given the shared client, subscribes to the static
        /// selection event and selects the first tab. Every Content is expected to implement
        /// IDashboardApplet, because the handlers in this class cast to it.
        /// </summary>
        private void InitialiseApplets()
        {
            Applets = new List<Applet>
            {
                new Applet { TabHeader="Overview", Icon = "mui_information_outline", TabWidth=110, Content = new OverviewApplet(vsgClient) },
                new Applet { TabHeader="System", Icon = "mui_sitemap", TabWidth=95, Content = new SystemApplet(vsgClient) },
                new Applet { TabHeader="Logs", Icon = "mui_logs_1", TabWidth=70, Content = new LogViewerApplet(vsgClient) },
                new Applet { TabHeader="Manage", Icon = "mui_manage_3", TabWidth=95, Content= new ManagementApplet(vsgClient) },
                new Applet { TabHeader="Settings", Icon = "mui_settings_1", TabWidth=95, Content = new SettingsApplet(vsgClient, systemSettingsManager) }
            };
            // From here on, the command of any Applet routes to SelectApplet in this view model.
            Applet.OnSelectedChanged += new Applet.SelectedChangedDelegate(SelectedAppletChanged);
            SelectApplet(Applets[0]);
        }
        public List<Applet> Applets { get; private set; }

        private void SelectedAppletChanged(Applet a)
        {
            SelectApplet(a);
        }

        /// <summary>
        /// Clears every tab's flag before setting the chosen one, so exactly one applet ends up
        /// selected; a must be non-null.
        /// </summary>
        private void SelectApplet(Applet a)
        {
            foreach(var b in Applets)
            {
                b.Selected = false;
            }

            a.Selected = true;
            SelectedApplet = a;

            OnPropertyChanged("Applets");
            OnPropertyChanged("SelectedApplet");
        }

        /// <summary>
        /// Forwards to the delegate supplied by the constructor; true shows the main window, false
        /// hides or minimises it.
        /// </summary>
        public void setMainWindowState(bool state)
        {
            ModifyMainWindowState(state);
        }


        public bool IsInstanceRunning()
        {

            // Counts processes named after the entry assembly's file without extension; this
            // process is one of them, so a count above one means another copy is running.
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Count() > 1;
        }

        /// <summary>
        /// Returns false with a message when the driver bin directory is unknown or missing. The
        /// checks are exclusive: an empty path reports only the first message, since PathsValid is
        /// not consulted then.
        /// </summary>
        public bool IsInitOkay(out string failInfo)
        {
            bool okay = true;
            failInfo = string.Empty;

            if (!localInstallInfo.PathsRetrieved)
            {
                okay = false;
                failInfo = "The driver installation information could not be retrieved. Please reinstall the driver from the original source package from Seldelio Zenmemex Corporation.";
            }

            else if (!localInstallInfo.PathsValid)
            {
                okay = false;
                failInfo = "The driver installation information was retrieved but the path was invalid. Please reinstall the driver from the original source package from Seldelio Zenmemex Corporation.";
            }

            return okay;
        }

        // Target connection properties
        public USBConnectionInfo USBConnectionInformation
        {
            get
            {
                // While hardware is disconnected a fresh empty USBConnectionInfo is returned, so
                // bindings do not show the last device's details.
                if (hardwareConnected)
                {
                    return usbConnectionInfo;
                }
                else
                {
                    return new USBConnectionInfo();
                }
            }
        }


        public HostInfo HostInformation
        {
            get { return localHostInfo; }
        }


        public TargetInfo TargetInformation
        {
            get { return localTargetInfo; }
        }


        public ObservableCollection<XAPIConnectionInfo> XapiConnections
        {
            get
            {
                // Returns a new ObservableCollection copied from the current list under a lock on
                // that list object, so the view gets a snapshot that changes only when the
                // property is read again.
                lock (xapiConnections)
                {
                    return new ObservableCollection<XAPIConnectionInfo>(xapiConnections);
                }
            }
        }


        /// <summary>
        /// UpdateXAPIConnections raises no notification, so the client count and the mode text
        /// reach the view through this method.
        /// </summary>
        public void UpdateOverview()
        {
            OnPropertyChanged("NumXapiClients");
            OnPropertyChanged("ExternalConnectionModeString");

        }

        public int NumXapiClients
        {
            get { return xapiConnections.Count; }
        }

        // Engineering Menu related
        public Visibility EngineeringMenuVisibility
        {
            get
            {
                if (engineeringMenuEnabled == false)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
            set { }
        }

        public TargetConnectionMode ExternalConnectionMode
        {
            get
            {
                return externalConnectionMode;
            }
        }

        public string ExternalConnectionModeString
        {
            get
            {
                // Any mode other than USB or network, including a disconnected one, shows "Not
                // connected".
                switch (externalConnectionMode)
                {
                    case TargetConnectionMode.Usb:
                        return "USB";
                    case TargetConnectionMode.Network:
                        return "TCP/IP";
                    default:
                        return "Not connected";
                }
            }
        }

        public XAPIConnectionInfo SelectedXapiConnection
        {
            get
            {
                return selectedXapiConnection;
            }
            set
            {
                selectedXapiConnection = value;
                OnPropertyChanged("SelectedXapiConnection");
            }
        }

        /// <summary>
        /// ClientsListVisible and ClientsListNotVisible are exact complements, chosen by whether
        /// any client connection is listed.
        /// </summary>
        public Visibility ClientsListVisible
        {
            get
            {
                if (xapiConnections.Count > 0)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        public Visibility ClientsListNotVisible
        {
            get
            {
                if (xapiConnections.Count == 0)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }


        // Tray stuff
        public string ExtConnectionStateText
        {
            get
            {
                // A severed driver connection overrides the hardware flag, because the hardware
                // state is then unknown.
                if (!xapiConnectionSevered)
                {
                    if (!hardwareConnected)
                    {
                        return "NOT CONNECTED";
                    }
                    else
                    {
                        return "CONNECTED";
                    }
                }
                else
                {
                    // No connection to the vsg driver.
                    return "UNKNOWN";
                }

            }
        }

        public Brush ExtConnectionStateColour
        {
            get
            {
                // Same precedence as the text: severed first, then connected, then disconnected.
                if (xapiConnectionSevered)
                {
                    return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioDarkBlue" }) as Brush;
                }
                else if (hardwareConnected)
                {
                    return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioGreenOkay" }) as Brush;
                }
                else
                {
                    return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioRedAlert" }) as Brush;
                }
            }
        }
        // Hide tray icons if not connected to appropriate device type

        public Visibility USBTrayIconVisibility
        {
            get
            {
                // Queries the client on each read instead of the cached externalConnectionMode;
                // Hidden keeps the icon's layout space, unlike Collapsed.
                if (vsgClient.GetExternalConnectionMode() != TargetConnectionMode.Usb)
                {
                    return Visibility.Hidden;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }
        public Visibility TCPIPTrayIconVisibility
        {
            get
            {
                if (vsgClient.GetExternalConnectionMode() != TargetConnectionMode.Network)
                {
                    return Visibility.Hidden;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }
        public Visibility SecureSessionTrayIconVisibility
        {
            get
            {
                if (!secureSessionEstablished)
                {
                    return Visibility.Hidden;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// This needs to be called after the constructor AND after the main window has showed otherwise the UI is locked up until the application is ready to startup.
        /// </summary>
        public void FinishInit()
        {
            // Start stopwatch.
            PTime.Start();

            // Finalise colour scheme
            (Application.Current as App).InitThemeManager();

            // Settings are read and applied after the theme manager is initialised just above.
            systemSettingsManager.ReadSettings(); // Read system settings.
            systemSettingsManager.ApplyCurrentSkin();

            // Handlers are attached before ConnectToDriver so state changes raised during or after
            // connecting reach this view model.
            vsgClient.XAPIConnectionInfoChanged +=
                new XAPIDelegates.XAPIConnectionInfoChangedDelegate(UpdateXAPIConnections);
            vsgClient.ReprogrammingOperationStateChanged += new ReprogramingStateUpdateDelegate(UpdateReprogramState);
            vsgClient.TargetConnectionStateChanged += new HardwareConnectedStateDelegate(UpdateHardwareConnectionState);
            vsgClient.USBConnectionInfoChanged += new USBConnectionInfoDelegate(UpdateUsbConnectionInfo);
            vsgClient.DriverConnectionFixed += new GenericProxyFunctionDelegate(OnDriverConnectionFixed);
            vsgClient.DriverConnectionSevered += new GenericProxyFunctionDelegate(OnDriverConnectionSevered);
            vsgClient.EventLogReceived += new XAPIDelegates.EventLogReceivedDelegate(EventLogReceived);
            vsgClient.LogInfoReceived += new XAPIDelegates.LogInfoReceivedDelegate(LogInfoReceived);
            vsgClient.SecureSessionStateChanged += new SecureSessionStateChangedDelegate(OnSecureSessionStateChanged);
            vsgClient.FeatureStateSummaryChanged += new XAPIDelegates.FeatureStateSummaryChangedDelegate(OnFeatureStateSummaryChanged);
            
            // Uses the default reportErrors, so a failed connect shows the warning dialog.
            ConnectToDriver();

            // Read directly after connecting so the tray icon and applets start with current
            // values instead of waiting for the next change event.
            secureSessionEstablished = vsgClient.IsSecureSessionEstablished();
            OnFeatureStateSummaryChanged(vsgClient.GetCachedFeatureSummaryData());
            OnPropertyChanged("SecureSessionTrayIconVisibility");
        }

        private void OnDriverConnectionFixed()
        {
            // Sister method called to mirror what is performed when a connection is severed.
            // That is, ConnectToDriver() only needs to run once. Afterwards this method
            // auto refreshes and reconnects.

            xapiConnected = true;
            // Clearing the severed flag lets the tray text and colour reflect real hardware state
            // again the next time they are read.
            xapiConnectionSevered = false;

            UpdateHardwareConnectionState(vsgClient.IsHardwareConnected(), vsgClient.GetConnectedTargetInfo());

            usbConnectionInfo = vsgClient.GetUSBConnectionInfo();
            OnPropertyChanged("USBConnectionInformation");


            networkClientConfig = vsgClient.GetTcpIpConfig();
            OnPropertyChanged("NetworkClientConfig");


            // Just refresh the list of connected clients as the XAPICLIENT doesnt do this automatically.
            UpdateConnectedApplications();
        }

        private void UpdateConnectedApplications()
        {
            UpdateXAPIConnections(vsgClient.GetXAPIConnectionInfo());
        }
        /// <summary>
        /// Called with the client's list both by the client event and by
        /// UpdateConnectedApplications; the field is replaced, not copied, and every applet
        /// receives the same list.
        /// </summary>
        private void UpdateXAPIConnections(List<XAPIConnectionInfo> connections)
        {
            xapiConnections = connections;

            foreach( var applet in Applets)
            {
                (applet.Content as IDashboardApplet).UpdateConnectedApplications(connections);
            }
        }

        /// <summary>
        /// Clears xapiConnected so the next ConnectToDriver call connects again, and sets the
        /// severed flag so the tray shows UNKNOWN on the dark blue resource.
        /// </summary>
        private void OnDriverConnectionSevered()
        {
            xapiConnected = false;
            xapiConnectionSevered = true;
            OnPropertyChanged("ExtConnectionStateColour");
            OnPropertyChanged("ExtConnectionStateText");
            secureSessionEstablished = false;
            OnPropertyChanged("SecureSessionTrayIconVisibility");
        }

        /// <summary>
        /// This method receives event logs from the core log handler. It then forwards them to the applets which need them.
        /// </summary>
        /// <param name="type">The specific core log type that the event belongs to.</param>
        /// <param name="ev">The actual event log with event and timestamp information.</param>
        void EventLogReceived(CoreLogType type, Seldelio.ZENDAVIK.Logging.LogTypes.EventLog ev)
        {
            // Every applet receives every event, whatever its type.
            foreach (var applet in Applets)
            {
                (applet.Content as IDashboardApplet).HandleEventLogs(type, ev);
            }
        }

        /// <summary>
        /// This method receives general log infomation data from the core log handler. It then forwards them to the applets which need them.
        /// </summary>
        /// <param name="type">The core log type which the data belongs to.</param>
        /// <param name="info">This is the event id that generated the data.</param>
        /// <param name="data">This is the actually data/information and time that it needs to be displayed.</param>
        void LogInfoReceived(CoreLogType type, LogInfoType info, LogInfoData data)
        {
            // Applets that implement only IDashboardApplet are skipped.
            foreach (var applet in Applets)
            {
                // Only for v2 versions of the dashboard applets.
                if ((applet.Content as IDashboardApplet) is IDashboardAppletV2)
                {
                    (applet.Content as IDashboardAppletV2).HandleLogInfoData(type, info, data);
                }
            }
        }

        private void UpdateUsbConnectionInfo(USBConnectionInfo usb)
        {
            // Stores the new info and refreshes every connection binding; while hardware is
            // disconnected, USBConnectionInformation still returns an empty object.
            usbConnectionInfo = usb;
            UpdateConnectionUIElements();
        }

        private void UpdateConnectionUIElements()
        {
            OnPropertyChanged("ExtConnectionStateColour");
            OnPropertyChanged("ExtConnectionStateText");
            OnPropertyChanged("USBTrayIconVisibility");
            OnPropertyChanged("TCPIPTrayIconVisibility");
            OnPropertyChanged("USBConnectionInformation");
            OnPropertyChanged("ExternalConnectionModeString");
            OnPropertyChanged("TargetInformation");
            OnPropertyChanged("ConfigRuntimeModifiedVisibility");
            OnPropertyChanged("ConfigRuntimeModifiedTooltip");
            OnPropertyChanged("ExternalConnectionMode");
            OnPropertyChanged("NetworkClientConfig");
            OnPropertyChanged("SelectedConnectionMode");
            OnPropertyChanged("SecureSessionTrayIconVisibility");
        }

        /// <summary>
        /// Handles hardware connect and disconnect, both from the client event and from the connect
        /// paths. It always refreshes the cached target info and the applets; the heavier refresh,
        /// error read and tray balloon run only when the hardware state or connection mode differs
        /// from the last full update.
        /// </summary>
        public void UpdateHardwareConnectionState(bool isConnected, TargetInfo targetInfo)
        {
            bool showError = false;

            // Update connection state
            bool force = (hardwareConnected != isConnected) ? true : false;

            // force was computed before this assignment, so it is true only when this call flips
            // the connected state.
            hardwareConnected = isConnected;

            if (targetInfo != null)
            {
                System.Diagnostics.Trace.WriteLine("UpdateHardwareConnectionState called. LicenceState is " + targetInfo.LicenceState.ToString() + ". Text is " + targetInfo.LicenceStateTextFull);
                // Copies into the existing localTargetInfo object, so TargetInformation keeps
                // returning the same instance.
                localTargetInfo.FromExisting(targetInfo);
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("UpdateHardwareConnectionState called with null targetInfo.");
                // Got a disconnected event, clear the struct for the next time we connect
                localTargetInfo.Empty();
            }
           
            
            // The previous mode is kept to detect a change of connection mode while the state
            // stays the same.
            TargetConnectionMode tempConnect = externalConnectionMode;
            externalConnectionMode = vsgClient.GetExternalConnectionMode();

            // Reset reprogramming state information or active error codes if we lost connection.
            if (!isConnected)
            {
                // On disconnect the secure session, error tracking, reprogramming state and error
                // list are reset, so a reconnect starts with no remembered errors and any failure
                // bulletin ends.
                secureSessionEstablished = false;
                errorCheck = false;
                InitialiseReprogrammingInfo();
                activeErrors.Clear();
                OnPropertyChanged("SecureSessionTrayIconVisibility");
            }
            

            foreach (var a in Applets)
            {
                // Assume that all dashboard applets implement the IDashboardApplet interface.
                (a.Content as IDashboardApplet).UpdateTargetInfo(isConnected, localTargetInfo, externalConnectionMode);
            }


            // Next only update bulk of functions if connection type differs from what was last cached.
            if (hardwareConnected != previousHardwareConnectedState || externalConnectionMode != tempConnect)
            {
                // Example: first connect after start, hardwareConnected going from false to true.
                // This block runs, reads USB info when on USB, reads the TCP/IP config and current
                // errors, enables error tracking and may show a balloon. A repeat call with the
                // same state and mode skips it.
                previousHardwareConnectedState = hardwareConnected;


                if (hardwareConnected)
                {
                    // Select current target's connection type
                    if (externalConnectionMode == TargetConnectionMode.Usb)
                    {
                        usbConnectionInfo = vsgClient.GetUSBConnectionInfo();
                    }

                    networkClientConfig = vsgClient.GetTcpIpConfig();

                    // look for errors
                    UpdateActiveErrors();
                    // showError is fixed here and captured by the balloon delegate below, which
                    // may run later on the dispatcher.
                    showError = activeErrors.Count() > 0;

                    //Only check for new errors if we are connected to the driver, otherwise have it ignore existing errors.
                    errorCheck = true; 
                        
                }


                // Raised on every full update, connected or not, so tray icons, mode text and
                // target info refresh together.
                UpdateConnectionUIElements();

                // Balloons are skipped for a soft update and, before the first full update, for a
                // disconnected state; force further limits them to calls that flipped the
                // connected state, so a mode change alone shows none.
                if ((hardwareConnected || firstTrayNotificationShown) && (targetInfo == null || !targetInfo.IsSoftUpdate))
                {
                    if (force)
                    {
                        Task.Factory.StartNew(() =>
                        {
                            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                            {
                                // The operating mode is read when the dispatcher runs, and an
                                // update in progress takes precedence over both the error and the
                                // plain balloons.
                                if (vsgClient.GetTargetOperatingMode() == TargetOperatingMode.Programming && hardwareConnected == true)
                                {
                                    trayPopup = new TrayIconPopup(new TrayIconPopupOptions
                                    {

                                        IsHardwareConnected = hardwareConnected,
                                        IsUsbConnected = (externalConnectionMode == TargetConnectionMode.Usb) ? true : false,
                                        IsTcpIpConnected = (externalConnectionMode == TargetConnectionMode.Network) ? true : false,
                                        IsXapiConnectionSevered = xapiConnectionSevered,
                                        DoubleClickHandler = TrayPopupRootDoubleClickHandler,
                                        BBMode = BulletinBarMode.CAUTION,
                                        BBText = "The PVSG is updating components. Please do not power off the PVSG during this time"
                                    });

                                    ShowTrayBalloon(trayPopup, null); ;
                                }
                                else
                                {
                                    if (!showError)
                                    {
                                        trayPopup = new TrayIconPopup(new TrayIconPopupOptions
                                        {
                                            IsHardwareConnected = hardwareConnected,
                                            IsUsbConnected = (externalConnectionMode == TargetConnectionMode.Usb) ? true : false,
                                            IsTcpIpConnected = (externalConnectionMode == TargetConnectionMode.Network) ? true : false,
                                            IsXapiConnectionSevered = xapiConnectionSevered,
                                            DoubleClickHandler = TrayPopupRootDoubleClickHandler,
                                            BBMode = BulletinBarMode.OFF
                                        });
                                        // Plain connection balloon with no bar text and a short
                                        // timeout; the error balloon below gets no timeout.
                                        ShowTrayBalloon(trayPopup, 2500);

                                    }
                                    else
                                    {
                                        trayPopup = new TrayIconPopup(new TrayIconPopupOptions
                                        {
                                            IsHardwareConnected = hardwareConnected,
                                            IsUsbConnected = (externalConnectionMode == TargetConnectionMode.Usb) ? true : false,
                                            IsTcpIpConnected = (externalConnectionMode == TargetConnectionMode.Network) ? true : false,
                                            IsXapiConnectionSevered = xapiConnectionSevered,
                                            DoubleClickHandler = TrayPopupRootDoubleClickHandler,
                                            BBMode = BulletinBarMode.ERROR,
                                            BBText = "PVSG exhibits errors, see Dashboard for more information."
                                        });

                                        ShowTrayBalloon(trayPopup, null);
                                    }
                                }
                            }));
                        });
                    }
                }

                // Set only after a full update, so from then on a disconnected report can also
                // show a balloon.
                firstTrayNotificationShown = true;
            }
        }

        /// <summary>
        /// Client event handler; it only stores the values, and the next tick acts on
        /// reprogramState.
        /// </summary>
        public void UpdateReprogramState(ReprogrammingOperationState state, string status, int percentageComplete, double completionTime, int failureCode)
        {
            reprogramState = state;
            reprogramStatus = status;
            reprogramPercentageComplete = percentageComplete;
            reprogramCompletionTime = completionTime;
            reprogramFailureCode = failureCode;
        }

        /// <summary>
        /// Appends every Error and Warning entry reported by the client to activeErrors; a null
        /// result adds nothing.
        /// </summary>
        void UpdateActiveErrors()
        {
            //UPDATE ACTIVE ERRORS

            List<TargetErrorCode> tempErrors = vsgClient.GetActiveTargetErrors();

            if (tempErrors != null)
            {
                foreach (TargetErrorCode err in tempErrors)
                {
                    if (err.Root == TargetErrorCode.ErrorRoot.Error || err.Root == TargetErrorCode.ErrorRoot.Warning)
                    {
                        activeErrors.Add(err);
                    }
                }
            }

        }

        // Event handler called when a double-click event occurs on the System Tray Icon's tray root balloon ( this method was created to avoid a StackOverflowException ).
        private void TrayPopupRootDoubleClickHandler()
        {
            // Shows the main window first, then closes the balloon, both through delegates given
            // to the constructor.
            ModifyMainWindowState(true);
            CloseTrayBalloon();
        }

        /// <summary>
        /// Showing sets showDock at once so the dock becomes visible and animates in. Hiding only
        /// clears the animation flag; DockVisibility stays Visible until DockHideAnimationCompleted
        /// is called.
        /// </summary>
        private void _ToggleDockState()
        {
            switch (dockState)
            {
                case DockState.Visible:
                    doDockAnimation = false;
                    dockState = DockState.Hidden;
                    OnPropertyChanged("DoDockAnimation");
                    break;

                case DockState.Hidden:
                    showDock = true;
                    doDockAnimation = true;
                    dockState = DockState.Visible;
                    OnPropertyChanged("DockVisibility");
                    OnPropertyChanged("DoDockAnimation");
                    break;
            }
        }

        enum DockState
        {
            Visible,
            Hidden
        }

        /// <summary>
        /// Second half of hiding: collapses the dock once the view reports its hide animation
        /// finished.
        /// </summary>
        internal void DockHideAnimationCompleted()
        {
            showDock = false;
            OnPropertyChanged("DockVisibility");
        }


        // Event trigger from the system tray icon (singleclick) also applies for main window re-visit.
        private void _TrayIconLaunch()
        {
            ModifyMainWindowState(true);
        }

        /// <summary>
        /// Reads the licence text from an embedded resource, copies the component versions with
        /// directory parts removed from path keys, and shows the About window modally. The version
        /// shown is the pvsgtray.exe entry, which is empty when that file was not found, giving
        /// just "v".
        /// </summary>
        private void _ShowAboutScreen()
        {
            string strBaseEula = string.Empty;
            using( Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Seldelio.VSG.DriverSuite.ManagementUtility.Resources.eula.txt"))
            {
                using( StreamReader r = new StreamReader(s) )
                {
                    strBaseEula = r.ReadToEnd();
                }
            }

            string strCustomEula = aboutDetailText.ToString();

            Dictionary<string, string> componentVersionInfo = new Dictionary<string, string>();

            foreach (var kvp in localInstallInfo.componentVersionInfo)
            {
                string key = kvp.Key;

                // Example: a key such as C:\dir\name.dll splits on backslashes and keeps name.dll;
                // plain file names pass through unchanged.
                if (key.Contains(@"\"))
                {
                    var split = key.Split('\\');

                    // Keep only the file name after the last back slash.
                    key = split[split.Count() - 1];

                }

                componentVersionInfo.Add(key, kvp.Value);
            }

            PAboutWindow aboutScreen = new PAboutWindow(
                "Seldelio Vehicle System Gateway .::. About",
                "Seldelio Vehicle System Gateway",
                "1051602 Dashboard",
                "v" + localInstallInfo.componentVersionInfo["pvsgtray.exe"],
                ref strBaseEula,
                componentVersionInfo,
                ref strCustomEula);
            {
                aboutScreen.CanMinimise = false;
                aboutScreen.ShowDialog();
            }
        }


        private void _ShutdownDriver()
        {
            
            // Only OK proceeds: the client is disconnected and the poll timer stopped before the
            // application shuts down.
            if (PMsgBox.Show("Are you sure you want to shutdown the PVSG dashboard?", "Shutdown",
                PMsgBox.Icon.Question, PMsgBox.Buttons.OKCancel) == PMsgBox.DialogResult.OK)
            {
                vsgClient.Disconnect();
                periodicUpdateTimer.Stop();
                Application.Current.Shutdown();
            }
        }




        /// <summary>
        /// Each command below is created on first read and reused, and its can-execute test always
        /// returns true.
        /// </summary>
        ICommand trayIconLaunch;

        public ICommand TrayIconLaunch
        {
            get
            {
                if (trayIconLaunch == null)
                {
                    trayIconLaunch = new RelayCommand
                    (param => _TrayIconLaunch(), param => true);

                }
                return trayIconLaunch;
            }
        }

        ICommand shutdownDriver;

        public ICommand ShutdownDriver
        {
            get
            {
                if (shutdownDriver == null)
                {
                    shutdownDriver = new RelayCommand
                    (param => _ShutdownDriver(), param => true);

                }
                return shutdownDriver;
            }
        }

        ICommand toggleDockState;

        public ICommand ToggleDockState
        {
            get
            {
                if (toggleDockState == null)
                {
                    toggleDockState = new RelayCommand
                    (param => _ToggleDockState(), param => true);

                }
                return toggleDockState;
            }
        }


        ICommand showAboutScreen;

        public ICommand ShowAboutScreen
        {
            get
            {
                if (showAboutScreen == null)
                {
                    showAboutScreen = new RelayCommand
                    (param => _ShowAboutScreen(), param => true);

                }
                return showAboutScreen;
            }
        }

        /// <summary>
        /// Created empty in the constructor; its text is passed to the About window as the custom
        /// licence text.
        /// </summary>
        StringBuilder aboutDetailText;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// This function tries to set the backing variable to a new value. This also calls the OnPropertyChanged method if values differ.
        /// </summary>
        /// <typeparam name="T">This is the typename of the property you wish to set.</typeparam>
        /// <param name="field">This represents the backing field of the property.</param>
        /// <param name="value">This is the new value that you wish to set the property to.</param>
        /// <param name="propertyName">This is a compiler generated field that will prefill the property name. It would be copyes of the property name in a string. Used in the UI to show what changes.</param>
        /// <returns></returns>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// When called, this function calls all applicable events relating to the variable that implements the INotifyPropertyChanged.
        /// </summary>
        /// <param name="caller">This is a compiler generated string relating to the use of the invoker that calls the actual property.</param>
        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(caller));
            }
        }
        
        /// <summary>
        /// Supplied by the constructor; invoked from setMainWindowState, the tray launch command
        /// and the balloon double-click handler.
        /// </summary>
        public delegate void ModifyWindowStateDelegate(bool show);
        ModifyWindowStateDelegate ModifyMainWindowState;

        public delegate void CloseTrayBalloonDelegate();

        /// <summary>
        /// timeout is null for balloons that stay until closed; the other calls in this class pass
        /// 4000 or 2500.
        /// </summary>
        public delegate void ShowTrayBalloonDelegate(UIElement balloon, int? timeout);
    }
}
