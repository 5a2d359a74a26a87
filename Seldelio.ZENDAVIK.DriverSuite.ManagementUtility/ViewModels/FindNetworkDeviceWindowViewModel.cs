/*
 * Backs a window in which the user picks how to reach a network target: Ethernet or wireless, and
 * either automatic discovery or a typed IP address and port. In automatic mode a pool task asks
 * the discovery client for targets and fills AvailableTargets. In manual mode the typed text is
 * parsed into an address and port. Connect hands the chosen target to the injected client's
 * connection-mode change and closes the window through a delegate on success. For wireless, OnLoad
 * starts WLAN setup that lists nearby networks, and joining writes a generated profile and waits
 * on an event set by the WLAN connection notification. Most properties are computed views with
 * empty setters, refreshed by batches of OnPropertyChanged calls, often from pool threads.
 */
using ManagedWifi.NativeWifi;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.Common;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.Controls;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.TCPIP.Discovery;
using Seldelio.ZENDAVIK.WPF.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static ManagedWifi.NativeWifi.WlanClient;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.ViewModels
{
    public class FindNetworkDeviceWindowViewModel : INotifyPropertyChanged
    {
        #region Constants

        /// <summary>
        /// The three discovery values go straight to DiscoveryClient.Discover in StartDiscovery, in
        /// the order retries, timeout, no-takers retries. What each one controls is decided inside
        /// Discover.
        /// </summary>
        private const int DISCOVERY_NUM_RETRIES = 2;
        private const int DISCOVERY_NO_TAKERS_RETRIES = 3;
        private const int DISCOVERY_TIMEOUT_ms = 1000;
        /// <summary>
        /// Used as the starting discovery port and as the fallback when the DiscoveryPort text
        /// cannot be converted to an int.
        /// </summary>
        private const int DISCOVERY_DEFAULT_PORT = 62712;

        /// <summary>
        /// Used as the starting manual port and as the fallback when the ManualPort text cannot be
        /// converted to an int.
        /// </summary>
        private const int COMMS_DEFAULT_PORT = 62714;

        /// <summary>
        /// Longest time the join task waits on wirelessSettingsSemaphore before it gives up and
        /// shows the timeout message.
        /// </summary>
        private const int WIRELESS_JOIN_TIMEOUT_ms = 20000;
        /// <summary>
        /// Pause after any connection notification, success or failure, before the wireless UI
        /// properties are raised again. The connected-network lookup that those properties make
        /// therefore runs 2 s after the notification.
        /// </summary>
        private const int WIRELESS_JOIN_SUCCESS_HOLD_OFF_TIME_ms = 2000;

        /// <summary>
        /// Applied after each interface's Scan, and only when a rescan is asked for. With two
        /// adapters a rescan therefore sleeps 2 s in total before the lists are complete.
        /// </summary>
        private const int WLAN_POST_SCAN_WAIT_TIME_ms = 1000;

        #endregion Constants

        #region Private members

        /// <summary>
        /// IsXapiOkay gates Connect, and ChangeConnectionMode performs the actual switch to a
        /// network target.
        /// </summary>
        private XAPIClient zendavikClient;
        /// <summary>
        /// A single instance is reused. StartDiscovery calls Init on it with the current port
        /// before every Discover.
        /// </summary>
        private DiscoveryClient disco;

        // UI Model
        private DiscoveryMode discoveryMode;
        /// <summary>
        /// Starts true, so WirelessConnectionSettingsVisibility is collapsed until the bound value
        /// is set to No.
        /// </summary>
        private bool wirelessAlreadyConnected;

        /// <summary>
        /// Only the Wireless value changes anything in this class, through
        /// WirelessSettingsVisibility.
        /// </summary>
        private ConnectionType connectionType;
        /// <summary>
        /// Set to true by Discover and cleared by the discovery task. While it is true,
        /// ConnectButtonEnabled is false.
        /// </summary>
        private bool showConnectionInfoLoadingOverlay;
        private bool showConnectingLoadingOverlay;
        private bool showWirelessSettingsLoadingOverlay;

        // Discovery
        private int discoveryPort;
        /// <summary>
        /// Stays null until the first discovery finishes or Auto mode is chosen. It is always
        /// replaced as a whole list and never edited in place.
        /// </summary>
        private List<NetworkClientProfile> discoveredClients;
        /// <summary>
        /// Read by Connect in Auto mode. Replacing the discovered list does not clear it.
        /// </summary>
        private NetworkClientProfile selectedDiscoveredClient;

        // Manual

        private IPAddress manualIPAddress;
        /// <summary>
        /// Kept as an int. The bound ManualPort property converts it to and from text.
        /// </summary>
        private int manualPort;

        // Wireless
        private List<WlanData> availableWirelessNetworks;
        /// <summary>
        /// Created on a pool task by TryInitWlanClient. Every member that enumerates wireless
        /// interfaces reads it.
        /// </summary>
        private WlanClient wlanClient;
        private WlanData selectedWirelessNetwork;
        /// <summary>
        /// Manual-reset event for one join attempt. The join resets it, the notification handler
        /// sets it, and the join's pool task waits on it.
        /// </summary>
        private ManualResetEvent wirelessSettingsSemaphore;
        /// <summary>
        /// Comes from .NET's NetworkInterface list, not from the WLAN client. This lets it report
        /// adapters even when the WLAN client failed to start.
        /// </summary>
        private bool wirelessAdaptersAvailable;
        /// <summary>
        /// Unknown means no result yet. The notification handler writes a value only while this is
        /// Unknown, so the first qualifying notification wins.
        /// </summary>
        private WlanConnectionResult wlanConnectionResult;
        /// <summary>
        /// Set by TryInitWlanClient. Together with wirelessAdaptersAvailable it decides
        /// NoWirelessAdaptersVisibility and which error text is shown.
        /// </summary>
        private bool wlanClientInitialised;
        /// <summary>
        /// Its token is passed to the init task's StartNew. Cancelling it only stops the task from
        /// running if the task has not started yet.
        /// </summary>
        private CancellationTokenSource wlanClientInitCancellationSource;

        /// <summary>
        /// Supplied by the window. It is called synchronously at the start of each join attempt,
        /// even for open networks.
        /// </summary>
        private GetWirelessNetworkKeyDelegate GetWirelessNetworkKey;
        /// <summary>
        /// Supplied by the window. It is called from pool-task threads in the join, discovery and
        /// connect paths.
        /// </summary>
        private ShowUIMessageDelegate ShowUIMessage;
        /// <summary>
        /// Called from the connect pool task once the connection-mode change returns Success.
        /// </summary>
        private CloseWindowDelegate CloseWindow;

        #endregion Private members

        #region Public Properties

        /// <summary>
        /// Setting this raises the whole visibility group, because the wireless panel depends on
        /// it.
        /// </summary>
        public ConnectionType SelectedConnectionType
        {
            get
            {
                return connectionType;
            }

            set
            {
                connectionType = value;
                OnPropertyChanged();
                UpdateUIComponentVisibility();
            }
        }

        /// <summary>
        /// Only Yes maps to true. No and None both store false, and the getter can only return Yes
        /// or No. For example, setting None and reading it back gives No.
        /// </summary>
        public ConvertibleBool WirelessAlreadyConnected
        {
            get
            {
                return wirelessAlreadyConnected ? ConvertibleBool.Yes : ConvertibleBool.No;
            }

            set
            {
                wirelessAlreadyConnected = value == ConvertibleBool.Yes;
                OnPropertyChanged();
                UpdateUIComponentVisibility();
            }
        }

        /// <summary>
        /// Any change raises the visibility group, because the results, settings and manual panels
        /// all depend on the mode.
        /// </summary>
        public DiscoveryMode FindMode
        {
            get
            {
                return discoveryMode;
            }

            set
            {
                discoveryMode = value;
                OnPropertyChanged();

                // The list is cleared every time Auto is set, even if Auto was already selected.
                // The previously selected target is left in place.
                if (discoveryMode == DiscoveryMode.Auto)
                {
                    //Do not permit persistence of available targets
                    discoveredClients = new List<NetworkClientProfile>();
                    OnPropertyChanged(nameof(AvailableTargets));
                }

                UpdateUIComponentVisibility();
            }
        }

        #region UI Properties

        /// <summary>
        /// Checks run in this order: no selection, invalid selection, already connected, otherwise
        /// joinable. Each read of the connected case calls FindConnectedWirelessNetwork, which
        /// queries every interface.
        /// </summary>
        public string WirelessJoinButtonTooltip
        {
            get
            {
                if (selectedWirelessNetwork != null)
                {
                    if (selectedWirelessNetwork.Valid)
                    {
                        if (selectedWirelessNetwork.NetworkName == FindConnectedWirelessNetwork())
                        {
                            return "You are already connected to this network";
                        }
                        return "Connect to the selected network";
                    }
                    return "Cannot join the selected network because it is not valid";
                }
                return "Select a network to connect to";
            }
            // As with the other computed properties, the setter drops the value. Changes are
            // announced by explicit OnPropertyChanged calls elsewhere.
            set
            {
            }
        }

        public bool ConnectButtonEnabled
        {
            get
            {
                return !showConnectionInfoLoadingOverlay;
            }
            set
            {
            }
        }

        // Filled with a list of compatible relay devices. The first device in the list is the device to connect to.
        public List<NetworkClientProfile> AvailableTargets
        {
            // Returns null before the first discovery, unless Auto mode has been chosen.
            get
            {
                return discoveredClients;
            }
            set
            {
            }
        }

        /// <summary>
        /// Any text Convert.ToInt32 rejects, such as "abc" or a number too large for an int,
        /// becomes 62712. Any integer text is kept exactly as given, so "70000" is stored as 70000.
        /// </summary>
        public string DiscoveryPort
        {
            get
            {
                return discoveryPort.ToString();
            }
            set
            {
                try
                {
                    discoveryPort = Convert.ToInt32(value);
                }
                catch
                {
                    discoveryPort = DISCOVERY_DEFAULT_PORT;
                }

                // Raised on both paths, so a rejected entry is replaced in the box by the fallback
                // value.
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Same conversion rule as DiscoveryPort, with 62714 as the fallback.
        /// </summary>
        public string ManualPort
        {
            get
            {
                return manualPort.ToString();
            }
            set
            {
                try
                {
                    manualPort = Convert.ToInt32(value);
                }
                catch
                {
                    manualPort = COMMS_DEFAULT_PORT;
                }

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Text that IPAddress.Parse rejects becomes 0.0.0.0. IPv6 text is accepted as well, and
        /// the getter shows the parsed form rather than what was typed.
        /// </summary>
        public string ManualIPAddress
        {
            get
            {
                return manualIPAddress.ToString();
            }
            set
            {
                try
                {
                    manualIPAddress = IPAddress.Parse(value);
                }
                catch
                {
                    manualIPAddress = IPAddress.Parse("0.0.0.0");
                }

                // Raised on both paths, so the box shows the normalised address or 0.0.0.0.
                OnPropertyChanged();
            }
        }

        public NetworkClientProfile SelectedAvailableTarget
        {
            get
            {
                return selectedDiscoveredClient;
            }
            set
            {
                // Connect in Auto mode sends this profile as it is.
                selectedDiscoveredClient = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Every property that reads the selection is raised here. When
        /// FindAvailableWirelessNetworks clears the field directly, it bypasses these
        /// notifications.
        /// </summary>
        public WlanData SelectedWirelessNetwork
        {
            get
            {
                return selectedWirelessNetwork;
            }

            set
            {
                selectedWirelessNetwork = value;

                OnPropertyChanged();
                OnPropertyChanged(nameof(SignalStrengthVisibility));
                OnPropertyChanged(nameof(SignalStrengthColour));
                OnPropertyChanged(nameof(WirelessConnectedVisibility));
                OnPropertyChanged(nameof(WirelessKeyInputVisible));
                OnPropertyChanged(nameof(WirelessJoinEnabled));
                OnPropertyChanged(nameof(WirelessJoinButtonTooltip));
            }
        }

        /// <summary>
        /// The native quality value runs from 0 to 100. Above 66 gives the first brush, 34 to 66
        /// the second, and 33 or below the third. For example, 66 gives the second and 67 the
        /// first. With no selection, the third brush is used.
        /// </summary>
        public System.Windows.Media.Brush SignalStrengthColour
        {
            get
            {
                if (selectedWirelessNetwork != null)
                {
                    uint index = selectedWirelessNetwork.Network.wlanSignalQuality;

                    // TryFindResource returns null when the key is not found, and the as cast then
                    // passes that null on to the binding.
                    if (index > 66)
                        return System.Windows.Application.Current.TryFindResource(new System.Windows.ComponentResourceKey() { ResourceId = "SeldelioGreenOkay" }) as System.Windows.Media.Brush;
                    else if (index > 33)
                        return System.Windows.Application.Current.TryFindResource(new System.Windows.ComponentResourceKey() { ResourceId = "SeldelioYellowCaution" }) as System.Windows.Media.Brush;
                    else
                        return System.Windows.Application.Current.TryFindResource(new System.Windows.ComponentResourceKey() { ResourceId = "SeldelioRedAlert" }) as System.Windows.Media.Brush;
                }
                else
                {
                    return System.Windows.Application.Current.TryFindResource(new System.Windows.ComponentResourceKey() { ResourceId = "SeldelioRedAlert" }) as System.Windows.Media.Brush;
                }
            }
            set
            {
            }
        }

        public List<WlanData> AvailableWirelessNetworks
        {
            get
            {
                // Each read builds a new list, dropping entries with an empty or undecodable SSID
                // and sorting by name. A bound list therefore changes only when this property is
                // raised.
                return availableWirelessNetworks.Where(x => x.Valid).OrderBy(x => x.NetworkName).ToList();
            }
            set
            {
            }
        }

        public System.Windows.Visibility WirelessSettingsVisibility
        {
            get
            {
                // Any connection type other than Wireless collapses the wireless panel.
                return connectionType != ConnectionType.Wireless ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility WirelessConnectionSettingsVisibility
        {
            get
            {
                return !wirelessAlreadyConnected ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
            set
            {
            }
        }

        public System.Windows.Visibility DiscoveryResultsVisibility
        {
            get
            {
                // Uses the same condition as DiscoverySettingsVisibility, so both panels always
                // appear and disappear together.
                return discoveryMode != DiscoveryMode.Auto ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility DiscoverySettingsVisibility
        {
            get
            {
                return discoveryMode != DiscoveryMode.Auto ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility ManualConnectionSettingsVisibility
        {
            get
            {
                // Shown only in Manual mode. Auto and None both collapse it.
                return discoveryMode != DiscoveryMode.Manual ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility ConnectionLoadingOverlayVisibility
        {
            get
            {
                // Tracks the discovery flag that also drives ConnectButtonEnabled.
                return !showConnectionInfoLoadingOverlay ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility ConnectingOverlayVisibility
        {
            get
            {
                // Set and cleared around each ChangeConnectionMode call inside Connect.
                return !showConnectingLoadingOverlay ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility WirelessSettingsOverlayVisibility
        {
            get
            {
                // Raised only by ToggleWirelessSettingsLoadingOverlay, not by the general
                // visibility batch.
                return !showWirelessSettingsLoadingOverlay ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility ConnectionSettingsVisibility
        {
            get
            {
                // Reads through the FindMode getter. Only None collapses the connection settings.
                return FindMode == DiscoveryMode.None ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility SignalStrengthVisibility
        {
            get
            {
                // Uses Hidden rather than Collapsed, so in WPF the indicator keeps its layout
                // space while it is invisible.
                if (selectedWirelessNetwork == null || !selectedWirelessNetwork.Valid)
                    return System.Windows.Visibility.Hidden;
                return System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility WirelessConnectedVisibility
        {
            get
            {
                // Visible only when the valid selected SSID matches the network an interface
                // currently reports as connected.
                if (selectedWirelessNetwork == null || !selectedWirelessNetwork.Valid || selectedWirelessNetwork.NetworkName != FindConnectedWirelessNetwork())
                    return System.Windows.Visibility.Hidden;
                return System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility WirelessKeyInputVisible
        {
            get
            {
                // The key box is shown for a valid, not-yet-connected network whose default auth
                // is not open, so SharedKey, WPA-PSK and RSNA-PSK networks ask for a key.
                if (selectedWirelessNetwork == null || !selectedWirelessNetwork.Valid || selectedWirelessNetwork.Network.dot11DefaultAuthAlgorithm == Wlan.Dot11AuthAlgorithm.IEEE80211_Open || selectedWirelessNetwork.NetworkName == FindConnectedWirelessNetwork())
                    return System.Windows.Visibility.Hidden;
                return System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public System.Windows.Visibility NoWirelessAdaptersVisibility
        {
            get
            {
                // Visible unless both an 802.11 adapter was found and the WLAN client started.
                // Failing either condition shows the no-adapter panel.
                return wirelessAdaptersAvailable && wlanClientInitialised ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
            set
            {
            }
        }

        public bool WirelessJoinEnabled
        {
            get
            {
                // Uses the same three conditions as the tooltip. Join is allowed only for a valid
                // selection that is not already the connected network.
                if (selectedWirelessNetwork == null || !selectedWirelessNetwork.Valid || selectedWirelessNetwork.NetworkName == FindConnectedWirelessNetwork())
                    return false;
                return true;
            }
            set
            {
            }
        }

        #endregion UI Properties

        /// <summary>
        /// Raised after changes to the mode, the connection type, the connected flag, or the
        /// connecting overlay. The wireless overlay and adapter properties are refreshed by their
        /// own paths.
        /// </summary>
        private void UpdateUIComponentVisibility()
        {
            OnPropertyChanged(nameof(WirelessSettingsVisibility));
            OnPropertyChanged(nameof(WirelessConnectionSettingsVisibility));
            OnPropertyChanged(nameof(DiscoveryResultsVisibility));
            OnPropertyChanged(nameof(DiscoverySettingsVisibility));
            OnPropertyChanged(nameof(ManualConnectionSettingsVisibility));
            OnPropertyChanged(nameof(ConnectionLoadingOverlayVisibility));
            OnPropertyChanged(nameof(ConnectionSettingsVisibility));
            OnPropertyChanged(nameof(ConnectingOverlayVisibility));
        }

        #endregion Public Properties

        #region Constructors

        /// <summary>
        /// Only sets defaults and creates the discovery client. No WLAN API call happens until
        /// OnLoad.
        /// </summary>
        public FindNetworkDeviceWindowViewModel(XAPIClient zendavikClient, GetWirelessNetworkKeyDelegate getWirelessNetworkKey, ShowUIMessageDelegate showUIMessage, CloseWindowDelegate closeWindow)
        {
            CloseWindow = closeWindow;
            wlanClientInitialised = false;
            this.zendavikClient = zendavikClient;
            discoveryMode = DiscoveryMode.None;
            // Starts true, so the wireless connection settings stay hidden until the user answers
            // No.
            wirelessAlreadyConnected = true;
            connectionType = ConnectionType.None;
            discoveryPort = DISCOVERY_DEFAULT_PORT;
            selectedDiscoveredClient = null;
            manualPort = COMMS_DEFAULT_PORT;
            // Matches the value ManualIPAddress falls back to when its text is rejected.
            manualIPAddress = IPAddress.Parse("0.0.0.0");
            availableWirelessNetworks = new List<WlanData>();
            showConnectionInfoLoadingOverlay = false;
            showConnectingLoadingOverlay = false;
            showWirelessSettingsLoadingOverlay = false;
            // Created unsignalled. Each join attempt resets it again before subscribing to
            // notifications.
            wirelessSettingsSemaphore = new ManualResetEvent(false);
            wirelessAdaptersAvailable = false;
            wlanConnectionResult = WlanConnectionResult.Unknown;
            wlanClientInitCancellationSource = new CancellationTokenSource();

            GetWirelessNetworkKey = getWirelessNetworkKey;
            ShowUIMessage = showUIMessage;

            disco = new DiscoveryClient();
        }

        #endregion Constructors

        #region Public Functions

        /// <summary>
        /// WlanClient creation and the first network listing both run on a pool task, so the
        /// property notifications they raise come from that thread. If construction throws, the
        /// initialised flag stays false.
        /// </summary>
        private void TryInitWlanClient()
        {
            Task.Factory.StartNew(
                () =>
                {
                    try
                    {
                        wlanClient = new WlanClient();
                        if (wlanClient != null)
                        {
                            wlanClientInitialised = true;
                            // Called without rescan, so it lists only what each interface already
                            // knows about and does not trigger a new scan.
                            FindAvailableWirelessNetworks();
                        }
                    }
                    catch (Exception)
                    {
                        wlanClientInitialised = false;
                    }
                },
            wlanClientInitCancellationSource.Token);
        }

        /// <summary>
        /// The key prompt, profile write and connect request run on the calling thread. The wait
        /// for the outcome runs on a pool task, so the method returns as soon as that task is
        /// queued. The outcome is reported through messages and property notifications.
        /// </summary>
        public bool JoinSelectedWirelessNetwork()
        {
            bool result = false;
            if (selectedWirelessNetwork != null)
            {
                var key = GetWirelessNetworkKey();
                try
                {
                    // Wait for wlan connection event here with timeout
                    ToggleWirelessSettingsLoadingOverlay(true);
                    // The result and the event are reset before subscribing, because the handler
                    // only records a result while it is Unknown, and a set event would end the wait
                    // of this attempt at once.
                    wlanConnectionResult = WlanConnectionResult.Unknown;
                    wirelessSettingsSemaphore.Reset();
                    selectedWirelessNetwork.Interface.WlanConnectionNotification += OnWLANConnectionNotification;
                    // The AllUser flag and the overwrite argument set to true replace any stored
                    // profile that has the same name.
                    selectedWirelessNetwork.Interface.SetProfile(Wlan.WlanProfileFlags.AllUser, selectedWirelessNetwork.GetProfileString(key), true);
                    // Connects by profile name. GetProfileString uses the SSID as the profile
                    // name, so passing NetworkName selects the profile that was just written.
                    selectedWirelessNetwork.Interface.Connect(Wlan.WlanConnectionMode.Profile, Wlan.Dot11BssType.Any, selectedWirelessNetwork.NetworkName);

                    Task.Factory.StartNew(
                        () =>
                        {
                            // WaitOne returns false if nothing calls Set within 20 s. That is the
                            // timeout branch.
                            if (!wirelessSettingsSemaphore.WaitOne(WIRELESS_JOIN_TIMEOUT_ms))
                            {
                                //Connection attempt timeout
                                selectedWirelessNetwork.Interface.WlanConnectionNotification -= OnWLANConnectionNotification;
                                ShowUIMessage("Failed to join the selected network in a timely fashion. Check the settings and try again.", "Join Failed", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                                UpdateWirelessConnectionUI();
                            }
                            else
                            {
                                //Connection response
                                selectedWirelessNetwork.Interface.WlanConnectionNotification -= OnWLANConnectionNotification;

                                // Only a failed attempt produces a message. A Connected result
                                // falls through silently to the delayed UI refresh.
                                switch (wlanConnectionResult)
                                {
                                    case WlanConnectionResult.FailedBadPassphrase:
                                        {
                                            ShowUIMessage("The request to join the selected network failed due to a bad passphrase. Check the passphrase and try again.", "Join Failed", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                                        }
                                        break;
                                }

                                Thread.Sleep(WIRELESS_JOIN_SUCCESS_HOLD_OFF_TIME_ms);
                                UpdateWirelessConnectionUI();
                            }

                            // Reached on both the timeout and the response branches, so the
                            // overlay shown before SetProfile is always removed by this task.
                            ToggleWirelessSettingsLoadingOverlay(false);
                        });
                }
                catch (Exception ex)
                {
                    // This catch covers exceptions thrown by SetProfile or Connect on the calling
                    // thread. In that case the wait task is never queued, so the cleanup below is
                    // the only cleanup.
                    if (ex is System.ComponentModel.Win32Exception)
                    {
                        var code = (ex as System.ComponentModel.Win32Exception).NativeErrorCode;
                        //If code is profile does not match network, outright failure is the answer
                        if (code == 1206) //ERROR_BAD_PROFILE
                        {
                            // Shown directly on the calling thread, unlike the messages from the
                            // pool task, which go through ShowUIMessage.
                            PMsgBox.Show("The passphrase is invalid for the given network.", "Join Error", PMsgBox.Icon.Warning, PMsgBox.Buttons.OK);
                        }
                        else
                        {
                            PMsgBox.Show("An unrecoverable error occurred when trying to join the selected network.", "Join Error", PMsgBox.Icon.Warning, PMsgBox.Buttons.OK);
                        }
                    }
                    else
                    {
                        PMsgBox.Show("An unrecoverable error occurred when trying to join the selected network.", "Join Error", PMsgBox.Icon.Warning, PMsgBox.Buttons.OK);
                    }

                    // Unsubscribing here keeps a late notification from writing a result for an
                    // attempt that has already failed.
                    selectedWirelessNetwork.Interface.WlanConnectionNotification -= OnWLANConnectionNotification;
                    ToggleWirelessSettingsLoadingOverlay(false);
                }
            }
            else
            {
                PMsgBox.Show("You must select a network to join!", "No Network Selected", PMsgBox.Icon.Warning, PMsgBox.Buttons.OK);
            }

            return result;
        }

        public string WirelessSettingsErrorText
        {
            get
            {
                // Chosen by the initialisation flag alone. When the client started, the no-adapter
                // wording is used.
                return !wlanClientInitialised ? "The wireless network client manager failed to initialise. Are you sure your adapter is enabled?" : "You don't seem to have any wireless-capable network adapters installed. Are you sure your adapter is enabled?";
            }
        }

        /// <summary>
        /// Raised after a join attempt, because the connected network may have changed. That
        /// affects the tooltip, the badge, the key box and the join button.
        /// </summary>
        private void UpdateWirelessConnectionUI()
        {
            OnPropertyChanged(nameof(SignalStrengthVisibility));
            OnPropertyChanged(nameof(SignalStrengthColour));
            OnPropertyChanged(nameof(WirelessConnectedVisibility));
            OnPropertyChanged(nameof(WirelessKeyInputVisible));
            OnPropertyChanged(nameof(WirelessJoinEnabled));
            OnPropertyChanged(nameof(WirelessJoinButtonTooltip));
            OnPropertyChanged(nameof(WirelessSettingsErrorText));
            OnPropertyChanged(nameof(NoWirelessAdaptersVisibility));
        }

        /// <summary>
        /// Only ACM notifications are handled, and only ConnectionComplete and
        /// ConnectionAttemptFail. Every ConnectionAttemptFail is recorded as FailedBadPassphrase,
        /// and connNotifyData is not read. Other codes leave the result at Unknown, and the wait
        /// continues.
        /// </summary>
        private void OnWLANConnectionNotification(Wlan.WlanNotificationData notifyData, Wlan.WlanConnectionNotificationData connNotifyData)
        {
            if (wlanConnectionResult == WlanConnectionResult.Unknown)
            {
                if (notifyData.NotificationCode is Wlan.WlanNotificationCodeAcm)
                {
                    switch ((Wlan.WlanNotificationCodeAcm)notifyData.NotificationCode)
                    {
                        case Wlan.WlanNotificationCodeAcm.ConnectionComplete:
                            // Success
                            wlanConnectionResult = WlanConnectionResult.Connected;
                            // Releases the join task's WaitOne, which then unsubscribes this
                            // handler and reads the result.
                            wirelessSettingsSemaphore.Set();
                            break;

                        case Wlan.WlanNotificationCodeAcm.ConnectionAttemptFail:
                            wlanConnectionResult = WlanConnectionResult.FailedBadPassphrase;
                            wirelessSettingsSemaphore.Set();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Calling this again creates a new WlanClient and lists the networks again.
        /// </summary>
        public void OnLoad()
        {
            TryInitWlanClient();
        }

        private void ToggleConnectionInfoLoadingOverlay(bool show)
        {
            showConnectionInfoLoadingOverlay = show;
            OnPropertyChanged(nameof(ConnectionLoadingOverlayVisibility));
            // Raised together because the Connect button is disabled exactly while this overlay is
            // shown.
            OnPropertyChanged(nameof(ConnectButtonEnabled));
        }

        private void ToggleWirelessSettingsLoadingOverlay(bool show)
        {
            showWirelessSettingsLoadingOverlay = show;
            OnPropertyChanged(nameof(WirelessSettingsOverlayVisibility));
        }

        /// <summary>
        /// Walks the interfaces in order and returns the SSID of the first available-network entry
        /// flagged Connected. The SSID is decoded as ASCII up to SSIDLength bytes. If no entry is
        /// connected, it returns an empty string.
        /// </summary>
        private string FindConnectedWirelessNetwork()
        {
            string result = String.Empty;
            foreach (WlanInterface wlanIface in wlanClient.Interfaces)
            {
                var availableNetworks = wlanIface.GetAvailableNetworkList(0);
                foreach (Wlan.WlanAvailableNetwork net in availableNetworks)
                {
                    if ((net.flags & Wlan.WlanAvailableNetworkFlags.Connected) == Wlan.WlanAvailableNetworkFlags.Connected)
                    {
                        string ssid = Encoding.ASCII.GetString(net.dot11Ssid.SSID, 0, (int)net.dot11Ssid.SSIDLength);
                        return ssid;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Clears the selection and rebuilds the list from scratch. Adapters are detected through
        /// .NET's NetworkInterface, and each WLAN interface's available-network list is then read.
        /// A network that is currently connected is reselected through the property, so its
        /// dependent views refresh.
        /// </summary>
        public void FindAvailableWirelessNetworks(bool rescan = false)
        {
            // Only raises the adapter panel's visibility. The method still continues past this
            // point.
            if (!wlanClientInitialised)
            {
                OnPropertyChanged(nameof(NoWirelessAdaptersVisibility));
            }

            // Cleared without notification. Bindings see the change only if a connected network is
            // reselected, or when AvailableWirelessNetworks is raised at the end.
            selectedWirelessNetwork = null;
            availableWirelessNetworks = new List<WlanData>();
            // Counts any interface whose type is Wireless80211, whatever its operational status.
            wirelessAdaptersAvailable = NetworkInterface.GetAllNetworkInterfaces().Where(x => x.NetworkInterfaceType == NetworkInterfaceType.Wireless80211).Count() > 0;
            OnPropertyChanged(nameof(NoWirelessAdaptersVisibility));

            if (wirelessAdaptersAvailable)
            {
                // Read once before the loop, so rescans within this call do not change which SSID
                // is treated as connected.
                string connectedNet = FindConnectedWirelessNetwork();

                foreach (WlanInterface wlanIface in wlanClient.Interfaces)
                {
                    if (rescan)
                    {
                        wlanIface.Scan();
                        // Runs inside the per-interface loop, so each interface's list is read
                        // after its own wait.
                        Thread.Sleep(WLAN_POST_SCAN_WAIT_TIME_ms);
                    }
                    var availableNetworks = wlanIface.GetAvailableNetworkList(0);
                    foreach (Wlan.WlanAvailableNetwork net in availableNetworks)
                    {
                        // A network can be reported more than once (with and without a profile),
                        // so each SSID is listed once, whatever its flags. Of those, only connectable ones
                        // with an auth algorithm that GetProfileString can build a profile for are
                        // kept.
                        if (!availableWirelessNetworks.Exists(x => x.NetworkName == Encoding.ASCII.GetString(net.dot11Ssid.SSID, 0, (int)net.dot11Ssid.SSIDLength)))
                        {
                            if (net.networkConnectable && WlanData.IsNetworkSupported(net))
                            {
                                // The Network setter decodes NetworkName and sets Valid. The
                                // reporting interface is kept with the entry so a later join uses
                                // the adapter that saw the network. The first interface to report
                                // an SSID wins.
                                var netData = new WlanData() { Interface = wlanIface, Network = net };
                                availableWirelessNetworks.Add(netData);

                                // Server-side selection to basically auto-connect to the device you're already assocated with
                                if (netData.NetworkName == connectedNet)
                                {
                                    // Goes through the property setter, so the signal, badge and
                                    // join-button properties are raised for the connected network.
                                    SelectedWirelessNetwork = netData;
                                }
                            }
                        }
                    }
                }
            }

            // Raised even when no adapter was found, so the list becomes empty in the view.
            OnPropertyChanged(nameof(AvailableWirelessNetworks));
        }

        /// <summary>
        /// Each run re-initialises discovery on the current port and replaces the whole list. The
        /// connect-button lock is released once results are in, or once a failure is shown.
        /// </summary>
        private void StartDiscovery()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Init runs on every pass with the port current at that moment, so a port
                    // edited between runs takes effect on the next Discover.
                    disco.Init(discoveryPort);
                    // If Init or Discover throws, this assignment is skipped and the previous list
                    // stays in place.
                    discoveredClients = disco.Discover(DISCOVERY_NUM_RETRIES, DISCOVERY_TIMEOUT_ms, DISCOVERY_NO_TAKERS_RETRIES);
                    OnPropertyChanged(nameof(AvailableTargets));
                }
                catch (Exception ex)
                {
                    ShowUIMessage("Network discovery failed: " + ex.Message, "Discovery Failed", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                }
                // Outside the try, so the Connect button is re-enabled on both success and
                // failure.
                ToggleConnectionInfoLoadingOverlay(false);
            });
        }

        /// <summary>
        /// The driver check runs on the calling thread. The connection change runs on a pool task
        /// so a slow target does not block the window, and its messages go through ShowUIMessage to
        /// the window's thread. The window closes only when the mode change returns Success; on
        /// failure it stays open for another try.
        /// </summary>
        internal void Connect()
        {
            if (zendavikClient.IsXapiOkay())
            {
                Task.Factory.StartNew(() =>
                {
                    switch (discoveryMode)
                    {
                        case DiscoveryMode.Auto:
                            {
                                // With no selected target, only a warning is shown, and neither
                                // the overlay nor the mode change is started.
                                if (selectedDiscoveredClient != null)
                                {
                                    showConnectingLoadingOverlay = true;
                                    UpdateUIComponentVisibility();

                                    // Passes the discovered profile exactly as it was selected
                                    // from the list.
                                    var connectionResult = zendavikClient.ChangeConnectionMode(Support.Types.TargetConnectionMode.Network, selectedDiscoveredClient);
                                    if (connectionResult != XAPICommon.ConnectionModeChangeResult.Success)
                                    {
                                        showConnectingLoadingOverlay = false;
                                        UpdateUIComponentVisibility();
                                        ShowUIMessage("The selected target could not be reached. This may be because the network is down or otherwise inoperable.", "Connection Failed", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                                    }
                                    else
                                    {
                                        showConnectingLoadingOverlay = false;
                                        UpdateUIComponentVisibility();
                                        CloseWindow();
                                    }
                                }
                                else
                                {
                                    ShowUIMessage("Please select a client to connect to.", "No Client Selected", PMsgBox.Icon.Warning, PMsgBox.Buttons.OK);
                                }
                            }
                            break;

                        case DiscoveryMode.Manual:
                            {
                                showConnectingLoadingOverlay = true;
                                UpdateUIComponentVisibility();

                                // Builds the profile from the parsed manual fields. If the address
                                // text was never accepted, the target is 0.0.0.0.
                                var connectionResult = zendavikClient.ChangeConnectionMode(Support.Types.TargetConnectionMode.Network, new NetworkClientProfile() { TargetCommsPort = manualPort, TargetIPAddress = manualIPAddress });
                                if (connectionResult != XAPICommon.ConnectionModeChangeResult.Success)
                                {
                                    showConnectingLoadingOverlay = false;
                                    UpdateUIComponentVisibility();
                                    ShowUIMessage("The selected target could not be reached. This may be because the network is down or otherwise inoperable.", "Connection Failed", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                                }
                                else
                                {
                                    showConnectingLoadingOverlay = false;
                                    UpdateUIComponentVisibility();
                                    CloseWindow();
                                }
                            }
                            break;

                        // Reached when FindMode is None.
                        default:
                            ShowUIMessage("Please select a discovery mechanism.", "No Discovery Mechanism", PMsgBox.Icon.Warning, PMsgBox.Buttons.OK);
                            break;
                    }
                });
            }
            else
            {
                // Shown on the calling thread, and no task is started.
                PMsgBox.Show("The connection mode cannot be changed whilst the dashboard is not connected to the driver. Please connect to the driver service and try again.", "Driver Not Connected", PMsgBox.Icon.Warning, PMsgBox.Buttons.OK);
            }
        }

        internal void Discover()
        {
            // StartDiscovery returns once its task is queued. The port is raised afterwards so the
            // box shows the stored value, including a fallback.
            StartDiscovery();
            OnPropertyChanged(nameof(DiscoveryPort));
            ToggleConnectionInfoLoadingOverlay(true);
        }

        #endregion Public Functions

        #region Commands

        private System.Windows.Input.ICommand joinNetworkCommand;

        /// <summary>
        /// Created on first read and then reused. Its can-execute always returns true, so whether
        /// joining is possible is shown through WirelessJoinEnabled instead.
        /// </summary>
        public System.Windows.Input.ICommand JoinNetworkCommand
        {
            get
            {
                if (joinNetworkCommand == null)
                {
                    joinNetworkCommand = new RelayCommand(param => this._JoinNetworkCommand(), param => true);
                }
                return joinNetworkCommand;
            }
        }

        private void _JoinNetworkCommand()
        {
            // The bool returned by JoinSelectedWirelessNetwork is ignored here.
            JoinSelectedWirelessNetwork();
        }

        #endregion Commands

        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns false and raises nothing when the new value equals the field under the default
        /// comparer. Otherwise it stores the value and raises the calling property's name.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// With no argument, CallerMemberName supplies the calling property's name. The event is
        /// raised on whatever thread calls this, including pool-task threads.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(caller));
            }
        }

        #endregion INotifyPropertyChanged Implementation

        #region Wireless Structs

        /// <summary>
        /// Pairs one native available-network entry with the interface that reported it, adding a
        /// decoded name and a validity flag.
        /// </summary>
        public class WlanData
        {
            private Wlan.WlanAvailableNetwork network;

            public string NetworkName { get; set; }

            /// <summary>
            /// False until Network is assigned with a non-empty, decodable SSID.
            /// </summary>
            public bool Valid;

            /// <summary>
            /// Assigning a network decodes its SSID. An empty SSID, as a hidden network reports,
            /// leaves Valid false. If SSIDLength exceeds the byte array, GetString throws, and a
            /// placeholder name with Valid false is stored.
            /// </summary>
            public Wlan.WlanAvailableNetwork Network
            {
                get { return network; }
                set
                {
                    network = value;
                    try
                    {
                        NetworkName = Encoding.ASCII.GetString(Network.dot11Ssid.SSID, 0, (int)Network.dot11Ssid.SSIDLength);
                        Valid = !String.IsNullOrEmpty(NetworkName);
                    }
                    catch
                    {
                        NetworkName = "* BAD SSID *";
                        Valid = false;
                    }
                }
            }

            /// <summary>
            /// Accepts exactly the four auth algorithms that GetProfileString has templates for.
            /// Any other network is left out of the list.
            /// </summary>
            public static bool IsNetworkSupported(Wlan.WlanAvailableNetwork net)
            {
                return (net.dot11DefaultAuthAlgorithm == Wlan.Dot11AuthAlgorithm.IEEE80211_Open ||
                    net.dot11DefaultAuthAlgorithm == Wlan.Dot11AuthAlgorithm.IEEE80211_SharedKey ||
                    net.dot11DefaultAuthAlgorithm == Wlan.Dot11AuthAlgorithm.WPA_PSK ||
                    net.dot11DefaultAuthAlgorithm == Wlan.Dot11AuthAlgorithm.RSNA_PSK);
            }

            // Reformat the API structures into something easier to understand
            public WlanInterface Interface;

            public WlanData()
            {
                // Keeps an entry built without a network invalid, so it is filtered out of
                // AvailableWirelessNetworks.
                Valid = false;
            }

            /// <summary>
            /// Builds WLAN profile XML in which the profile name and the SSID are both the escaped
            /// NetworkName. SecurityElement.Escape replaces the five XML special characters, so an
            /// SSID such as A&amp;B becomes A&amp;amp;B. The key is written unprotected as plain
            /// key material.
            /// </summary>
            public String GetProfileString(String key)
            {
                String authLine = String.Empty;
                String escapedName = SecurityElement.Escape(NetworkName);
                String escapedKey = SecurityElement.Escape(key);
                switch (network.dot11DefaultAuthAlgorithm)
                {
                    // Open networks get open authentication with no encryption. The key argument
                    // is not used.
                    case Wlan.Dot11AuthAlgorithm.IEEE80211_Open:
                        {
                            authLine = String.Format(
                            @"<?xml version=""1.0""?>
                                <WLANProfile xmlns=""http://www.microsoft.com/networking/WLAN/profile/v1"">
                                <name>{0}</name>
                                <SSIDConfig>
                                    <SSID>
                                    <name>{0}</name>
                                    </SSID>
                                </SSIDConfig>
                                <connectionType>ESS</connectionType>
                                <connectionMode>auto</connectionMode>
                                <MSM>
                                    <security>
                                        <authEncryption>
                                            <authentication>open</authentication>
                                            <encryption>none</encryption>
                                            <useOneX>false</useOneX>
                                        </authEncryption>
                                    </security>
                                </MSM>
                                </WLANProfile>", escapedName);
                        }
                        break;

                    // Shared-key networks are written as open authentication with WEP encryption,
                    // using the key as a network key at index 0.
                    case Wlan.Dot11AuthAlgorithm.IEEE80211_SharedKey:
                        {
                            authLine = String.Format(
                            @"<?xml version=""1.0""?>
                                <WLANProfile xmlns=""http://www.microsoft.com/networking/WLAN/profile/v1"">
                                <name>{0}</name>
                                <SSIDConfig>
                                    <SSID>
                                    <name>{0}</name>
                                    </SSID>
                                </SSIDConfig>
                                <connectionType>ESS</connectionType>
                                <connectionMode>auto</connectionMode>
                                <MSM>
                                    <security>
                                        <authEncryption>
                                            <authentication>open</authentication>
                                            <encryption>WEP</encryption>
                                            <useOneX>false</useOneX>
                                        </authEncryption>
                                        <sharedKey>
				                            <keyType>networkKey</keyType>
				                            <protected>false</protected>
				                            <keyMaterial>{1}</keyMaterial>
			                            </sharedKey>
                                        <keyIndex>0</keyIndex>
                                    </security>
                                </MSM>
                                </WLANProfile>", escapedName, escapedKey);
                        }
                        break;

                    // WPA-PSK is written as WPAPSK with TKIP, and the key is given as a
                    // passphrase.
                    case Wlan.Dot11AuthAlgorithm.WPA_PSK:
                        {
                            authLine = String.Format(
                            @"<?xml version=""1.0""?>
                                <WLANProfile xmlns=""http://www.microsoft.com/networking/WLAN/profile/v1"">
                                <name>{0}</name>
                                <SSIDConfig>
                                    <SSID>
                                    <name>{0}</name>
                                    </SSID>
                                </SSIDConfig>
                                <connectionType>ESS</connectionType>
                                <connectionMode>auto</connectionMode>
                                <MSM>
                                    <security>
                                        <authEncryption>
                                            <authentication>WPAPSK</authentication>
                                            <encryption>TKIP</encryption>
                                            <useOneX>false</useOneX>
                                        </authEncryption>
                                        <sharedKey>
				                            <keyType>passPhrase</keyType>
				                            <protected>false</protected>
				                            <keyMaterial>{1}</keyMaterial>
			                            </sharedKey>
                                    </security>
                                </MSM>
                                </WLANProfile>", escapedName, escapedKey);
                        }
                        break;

                    // RSNA-PSK is written as WPA2PSK with AES, and the key is given as a
                    // passphrase.
                    case Wlan.Dot11AuthAlgorithm.RSNA_PSK:
                        {
                            authLine = String.Format(
                            @"<?xml version=""1.0""?>
                                <WLANProfile xmlns=""http://www.microsoft.com/networking/WLAN/profile/v1"">
                                <name>{0}</name>
                                <SSIDConfig>
                                    <SSID>
                                    <name>{0}</name>
                                    </SSID>
                                </SSIDConfig>
                                <connectionType>ESS</connectionType>
                                <connectionMode>auto</connectionMode>
                                <MSM>
                                    <security>
                                        <authEncryption>
                                            <authentication>WPA2PSK</authentication>
                                            <encryption>AES</encryption>
                                            <useOneX>false</useOneX>
                                        </authEncryption>
                                        <sharedKey>
				                            <keyType>passPhrase</keyType>
				                            <protected>false</protected>
				                            <keyMaterial>{1}</keyMaterial>
			                            </sharedKey>
                                    </security>
                                </MSM>
                                </WLANProfile>", escapedName, escapedKey);
                        }
                        break;
                }
                // Returns an empty string for any auth algorithm outside the four cases.
                // IsNetworkSupported keeps such networks out of the list.
                return authLine;
            }
        }

        #endregion Wireless Structs

        #region Nested Types

        /// <summary>
        /// The getter of WirelessAlreadyConnected never returns None. On set, None is treated the
        /// same as No.
        /// </summary>
        public enum ConvertibleBool
        {
            No,
            Yes,
            None
        }

        /// <summary>
        /// Only Wireless is tested in this class, so Ethernet and None show the same panels.
        /// </summary>
        public enum ConnectionType
        {
            Ethernet,
            Wireless,
            None
        }

        /// <summary>
        /// Auto shows discovery, Manual shows the address fields, and None hides the connection
        /// settings and makes Connect warn.
        /// </summary>
        public enum DiscoveryMode
        {
            Auto,
            Manual,
            None
        }
        /// <summary>
        /// Unknown is the "no answer yet" value. The notification handler writes only Connected or
        /// FailedBadPassphrase.
        /// </summary>
        private enum WlanConnectionResult
        {
            Connected,
            FailedBadPassphrase,
            Failed,
            Unknown,
        }

        #endregion Nested Types

        #region Delegates

        /// <summary>
        /// Its return value goes straight into GetProfileString as the key.
        /// </summary>
        public delegate string GetWirelessNetworkKeyDelegate();

        /// <summary>
        /// Invoked from pool-task threads as well as from the calling thread.
        /// </summary>
        public delegate void ShowUIMessageDelegate(string msg, string title, PMsgBox.Icon icon, PMsgBox.Buttons buttons);

        /// <summary>
        /// Invoked from the connect pool task after a successful mode change.
        /// </summary>
        public delegate void CloseWindowDelegate();

        #endregion Delegates
    }
}
