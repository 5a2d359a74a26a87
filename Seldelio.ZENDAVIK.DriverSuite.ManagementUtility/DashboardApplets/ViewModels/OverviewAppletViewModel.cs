/*
 * Drives the dashboard overview: target and host details, the logged-in user, the connection mode,
 * the client applications attached to the driver and the target's active errors. The owner pushes
 * connection state in through UpdateTargetInfo and the client list through
 * UpdateConnectedApplications. Driver connection and login events refresh the user fields, and a
 * one-second timer polls the client for active errors. Every change is announced through
 * PropertyChanged with explicit names, since most public values are derived from a few private
 * fields such as targetConnected and userIsLoggedIn. Commands open modal windows for login, target
 * details and client status, or act on the selected connected application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.Windows;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.ViewModels;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using System.Windows.Input;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.Common;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.Support.SystemSecurity;
using Seldelio.ZENDAVIK.Support.Types;
using Seldelio.ZENDAVIK.TCPIP.Discovery;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.DashboardApplets.ViewModels
{
    public class OverviewAppletViewModel : INotifyPropertyChanged
    {
        //=====================================================================
        ConnectedApplication selectedConnectedApplication;
        /// <summary>
        /// Number of individual clients in the last list given to UpdateConnectedApplications,
        /// while ConnectedApplications holds one entry per process; the header shows both.
        /// </summary>
        int totalXAPIClientCount;
        //---------------------------------------------------------------------
        public class VisualTargetErrorCode
        {
            public TargetErrorCode Error { get; set; }
            /// <summary>
            /// Maps severity to a brush from application resources; TryFindResource returns null
            /// for a missing key and the as-cast gives null for a non-brush, so the result can be
            /// null. Any severity other than the three listed falls through to the default brush.
            /// </summary>
            public Brush DisplayForeground
            {
                get
                {
                    switch(Error.Severity)
                    {
                        case TargetErrorCode.ErrorSeverity.Information:
                            return Application.Current.TryFindResource(new ComponentResourceKey { ResourceId = "SeldelioBlueInfo" }) as Brush;
                        case TargetErrorCode.ErrorSeverity.Warning:
                            return Application.Current.TryFindResource(new ComponentResourceKey { ResourceId = "SeldelioYellowCaution" }) as Brush;
                        case TargetErrorCode.ErrorSeverity.Error:
                            return Application.Current.TryFindResource(new ComponentResourceKey { ResourceId = "SeldelioRedAlert" }) as Brush;
                    }

                    return Application.Current.TryFindResource(new ComponentResourceKey { ResourceId = "SeldelioDarkBlue" }) as Brush;
                }
            }
        }
        //---------------------------------------------------------------------
        
        //=====================================================================
        void ShowTargetConnectionSwitchDebugError(string root, Exception ex)
        {
        }

        //Goal: Allow the user to switch between local and network connections.
        public TargetConnectionMode SelectedConnectionMode
        {
            get
            {
                // The getter returns the mode last passed to UpdateTargetInfo, and the setter
                // never stores value, so after the closing notification bindings re-read the old
                // mode until UpdateTargetInfo reports the new one.
                return externalConnectionMode;
            }
            set
            {
                // Values other than Usb and Network only raise the change notification.
                switch(value)
                {
                    case TargetConnectionMode.Usb:
                        // Hands the USB switch to the client; the displayed mode follows only when
                        // UpdateTargetInfo later passes it in.
                        zendavikClient.ChangeConnectionModeBegin(TargetConnectionMode.Usb, null);
                        break;

                    case TargetConnectionMode.Network:
                        try
                        {
                            // The flag is set on a worker thread before the dialog opens and
                            // cleared only after ShowDialog returns, so choosing Network again
                            // while the search window is open shows the message box instead.
                            if (!findNetworkDeviceWindowActive)
                            {
                                // StartNew does not wait, so the setter returns and raises its
                                // notification while the task marshals the dialog onto the UI
                                // thread.
                                System.Threading.Tasks.Task.Factory.StartNew(() =>                                                                          
                                    {
                                        try
                                        {
                                            findNetworkDeviceWindowActive = true;

                                            Application.Current.Dispatcher.Invoke(() =>
                                                {
                                                    try
                                                    {
                                                        // WPF windows must be created on the UI thread,
                                                        // which is why this runs inside Dispatcher.Invoke.
                                                        FindNetworkDeviceWindow findDeviceWindow = new FindNetworkDeviceWindow(zendavikClient);
                                                        findDeviceWindow.ShowDialog();
                                                        findNetworkDeviceWindowActive = false;
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        ShowTargetConnectionSwitchDebugError("Stage 3", ex);
                                                    } 
                                                });
                                        }
                                        catch (Exception ex_2)
                                        {
                                            ShowTargetConnectionSwitchDebugError("Stage 2", ex_2);
                                        } 
                                    });
                            }
                            else
                            {
                                PMsgBox.Show("Cannot launch the Find Network Device window because another window is still running!", "Internal Error", PMsgBox.Icon.Stop, PMsgBox.Buttons.OKCancel);
                            }
                        }
                        catch (Exception ex99)
                        {
                            ShowTargetConnectionSwitchDebugError("Stage 1", ex99);
                        }
                        break;
                }

                OnPropertyChanged("SelectedConnectionMode");
            }
        }
        //---------------------------------------------------------------------
        public HostInfo HostInformation { get; set; }
        public TargetInfo TargetInformation { get; set; }

        /// <summary>
        /// True only while the last UpdateTargetInfo reported a connection.
        /// </summary>
        public bool ShowTargetInfo
        {
            get { return targetConnected; }
        }
        //---------------------------------------------------------------------
        public void UpdateTargetInfo(bool connected, TargetInfo info, TargetConnectionMode mode)
        {
            targetConnected = connected;
            externalConnectionMode = mode;

            //Check to see if we got in. If we did, let's pull the current account info back so it can be reflected on-screen.
            //These properties will be hooked into events when an account successfully logs in/out as well.
            if (connected)
            {
                //Target is connected, get the user info:
                UpdateLoggedInUserInfo(zendavikClient.UserGetCurrentInfo());
            }
            else
            {
                ClearLoggedInUserInfo();
            }

            // Updates the existing TargetInformation object from info instead of replacing the
            // reference, then notifies so bindings re-read it.
            TargetInformation.FromExisting(info);
            OnPropertyChanged("TargetInformation");
            OnPropertyChanged("ShowTargetInfo");

            // User info is read again after the target fields change; when disconnected an
            // explicit logged-out info is applied, which blanks the names and flips the login
            // controls.
            if (connected)
            {
                UpdateLoggedInUserInfo(zendavikClient.UserGetCurrentInfo());
            }
            else
            {
                UpdateLoggedInUserInfo(new XAPIUserLoginInfo() { IsUserLoggedIn = false });
            }
        }
        //---------------------------------------------------------------------
        public List<ConnectedApplication> ConnectedApplications { get; set; }
        public ConnectedApplication SelectedConnectedApplication
        {
            get { return selectedConnectedApplication; }
            // Only the properties flag is raised here; UpdateConnectedApplicationsUI re-announces
            // the selection itself whenever the list is rebuilt.
            set
            {
                selectedConnectedApplication = value;
                OnPropertyChanged("ShowConnectedApplicationProperties");
            }
        }
        public bool ShowConnectedApplications
        {
            // Expects a non-null list, which the constructor and UpdateConnectedApplications
            // always assign.
            get { return ConnectedApplications.Count > 0; }
        }
        public bool ShowConnectedApplicationProperties
        {
            get { return selectedConnectedApplication != null; }
        }
        public string ConnectedApplicationsHeader
        {
            // Clients from processes 100, 100 and 200 give two applications and a total of three,
            // shown as "Connected Applications: 2 (3)".
            get { return "Connected Applications: " + ConnectedApplications.Count + " (" + totalXAPIClientCount + ")"; }
        }
        /// <summary>
        /// Raised together because the show flag and header derive from the list, and the selection
        /// is reset each time the list is rebuilt.
        /// </summary>
        void UpdateConnectedApplicationsUI()
        {
            OnPropertyChanged("ConnectedApplications");
            OnPropertyChanged("SelectedConnectedApplication");
            OnPropertyChanged("ShowConnectedApplications");
            OnPropertyChanged("ConnectedApplicationsHeader");
        }
        void ShowConnectedApplicationPropertiesWindowDo()
        {
            // Opens a modal status window for the current selection, passing it as it stands.
            ClientStatusWindow window = new ClientStatusWindow(selectedConnectedApplication, zendavikClient);
            window.ShowDialog();
        }

        /// <summary>
        /// Rebuilds the list from scratch and clears the selection on every call, so no entry from
        /// an earlier list stays selected. Clients are grouped by calling process ID: the first
        /// client for a process creates its entry with that client's assembly name, and later ones
        /// only join its Clients list.
        /// </summary>
        public void UpdateConnectedApplications(List<XAPIConnectionInfo> clients)
        {
            lock(ConnectedApplications)
            {
                ConnectedApplications = new List<ConnectedApplication>(); ;
                selectedConnectedApplication = null;

                totalXAPIClientCount = 0;

                foreach(XAPIConnectionInfo client in clients)
                {
                    // Matching is by process ID alone, so a later client with the same ID keeps
                    // the first client's assembly name on the entry.
                    ConnectedApplication application = ConnectedApplications.FirstOrDefault(a => a.CallingAssemblyProcessId == client.CallingAssemblyProcessId);

                    if(application == null)
                    {
                        application = new ConnectedApplication
                            {
                                CallingAssemblyProcessId = client.CallingAssemblyProcessId,
                                CallingAssemblyName = client.CallingAssemblyName,
                            };

                        ConnectedApplications.Add(application);
                    }

                    application.Clients.Add(client);
                    totalXAPIClientCount++;
                }
            }

            UpdateConnectedApplicationsUI();
        }

        void TerminateConnectedApplicationDo()
        {
            //User clicked the 'Terminate' button, let's warn them of the dangers of doing this first...
            if (PMsgBox.Show("Are you sure you want to terminate this application?\n\nThis will actually stop the application's process!", "Application Shutdown", PMsgBox.Icon.Stop, PMsgBox.Buttons.YesNo) == PMsgBox.DialogResult.Yes && selectedConnectedApplication != null)
            {
                try
                {
                    // The ID is captured first because UpdateConnectedApplications can set the
                    // selection to null before the process is killed.
                    int pid = selectedConnectedApplication.CallingAssemblyProcessId;

                    lock(selectedConnectedApplication)
                    {
                        // The application's driver client connections are ended first; the process
                        // itself is killed only after the half-second pause.
                        zendavikClient.TerminateXapiClients(selectedConnectedApplication.Clients);
                    }

                    //Instead of immediately killing the process, let's wait a beat for the termination to do its job...
                    System.Threading.Thread.Sleep(500);

                    //Finally after we wait, we'll kill the client app's process:
                    System.Diagnostics.Process appProcess = System.Diagnostics.Process.GetProcessById(pid);
                    // Any failure here, including the process having already exited when
                    // GetProcessById runs, lands in the catch and shows the failure message.
                    appProcess.Kill();
                }
                catch
                {
                    PMsgBox.Show("Failed to terminate client process.", "Cannot Terminate", PMsgBox.Icon.Stop, PMsgBox.Buttons.OKCancel);
                }
            }
        }

        void ShowConnectedApplicationWindowDo()
        {
            if(selectedConnectedApplication != null)
            {
                // Looks up the window by process ID; false means none was found, and the user is
                // shown that ID.
                bool isWindowPresent = WindowHelper.BringWindowToFront(selectedConnectedApplication.CallingAssemblyProcessId);
                if (!isWindowPresent)
                {
                    PMsgBox.Show("Failed to find main window for PID " + selectedConnectedApplication.CallingAssemblyProcessId, "Window Missing", PMsgBox.Icon.Stop, PMsgBox.Buttons.OKCancel);
                }
            }
        }
        //---------------------------------------------------------------------
        List<VisualTargetErrorCode> activeTargetErrors;
        public List<VisualTargetErrorCode> ActiveTargetErrors
        {
            get { return activeTargetErrors; }
            // Both names are raised because ShowTargetErrors counts this list.
            set
            {
                activeTargetErrors = value;

                OnPropertyChanged("ActiveTargetErrors");
                OnPropertyChanged("ShowTargetErrors");
            }
        }
        public bool ShowTargetErrors
        {
            // Expects a non-null list; the constructor and PeriodicUpdate always assign one.
            get { return activeTargetErrors.Count > 0; }
        }
        //=====================================================================
        System.Timers.Timer periodicUpdateTimer;
        //=====================================================================
        XAPIClient zendavikClient;

        bool targetConnected;
        TargetConnectionMode externalConnectionMode;
        bool secureSessionEstablished;
        /// <summary>
        /// Login flag from the last user info applied; it enables logout and chooses between the
        /// login and switch controls.
        /// </summary>
        bool userIsLoggedIn;
        //=====================================================================
        public VisibleUserInfo CurrentUser { get; set; }
        /// <summary>
        /// Login and switch are offered whenever a target is connected, logout only while someone
        /// is logged in.
        /// </summary>
        public bool UserLoginEnabled { get { return targetConnected; } }
        public bool UserSwitchEnabled { get { return targetConnected; } }
        public bool UserLogoutEnabled { get { return userIsLoggedIn; } }
        //---------------------------------------------------------------------
        public Visibility UserLoginVisibility
        {
            // The login and switch visibilities are exact opposites; Hidden keeps the layout space
            // so swapping them does not shift neighbouring controls.
            get { return userIsLoggedIn ? Visibility.Hidden : Visibility.Visible; }
        }
        //---------------------------------------------------------------------
        public Visibility UserSwitchVisibility
        {
            get { return userIsLoggedIn ? Visibility.Visible : Visibility.Hidden; }
        }
        //---------------------------------------------------------------------
        void OnUserLoginStateChanged(XAPIUserLoginInfo userInfo)
        {
            UpdateLoggedInUserInfo(userInfo);
        }
        //---------------------------------------------------------------------
        void UpdateLoggedInUserInfo(XAPIUserLoginInfo userInfo)
        {
            // Needs a non-null userInfo and CurrentUser; names are copied first and blanked when
            // nobody is logged in, so a logged-out info never leaves old names on screen.
            CurrentUser.Username = userInfo.Username;
            CurrentUser.DisplayName = userInfo.DisplayName;

            userIsLoggedIn = userInfo.IsUserLoggedIn;

            if (!userIsLoggedIn)
            {
                CurrentUser.Username = "";
                CurrentUser.DisplayName = "";
            }

            // VisibleUserInfo's setters raise nothing, so the whole CurrentUser object is
            // re-announced along with each derived flag.
            OnPropertyChanged("CurrentUser");
            OnPropertyChanged("UserLoginEnabled");
            OnPropertyChanged("UserSwitchEnabled");
            OnPropertyChanged("UserLogoutEnabled");
            OnPropertyChanged("UserLoginVisibility");
            OnPropertyChanged("UserSwitchVisibility");
        }
        //---------------------------------------------------------------------
        void ClearLoggedInUserInfo()
        {
            // Applies a freshly constructed info object, so its default values decide what is
            // shown.
            UpdateLoggedInUserInfo(new XAPIUserLoginInfo());
        }

        /// <summary>
        /// Names shown for the current user; both start empty so bindings never read null before
        /// the first update.
        /// </summary>
        public class VisibleUserInfo : INotifyPropertyChanged
        {
            public VisibleUserInfo()
            {
                Username = string.Empty;
                DisplayName = string.Empty;
            }

            public string Username { get; set; }
            public string DisplayName { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;

            protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] String propertyName = null)
            {
                if (!EqualityComparer<T>.Default.Equals(field, value))
                {
                    field = value;
                    OnPropertyChanged(propertyName);
                    return true;
                }

                return false;
            }

            protected void OnPropertyChanged([CallerMemberName] String caller = null)
            {
                PropertyChangedEventHandler eh = PropertyChanged;

                if (eh != null)
                {
                    eh(this, new PropertyChangedEventArgs(caller));
                }
            }
        }
        //=====================================================================
        bool findNetworkDeviceWindowActive;
        //=====================================================================
        public OverviewAppletViewModel(XAPIClient zendavikClient)
        {
            // Order matters: CurrentUser must exist before UpdateLoggedInUserInfo writes into it,
            // and ConnectedApplications and the error list must exist before getters or the timer
            // read them.
            this.zendavikClient = zendavikClient;
            targetConnected = false;
            
            ConnectedApplications = new List<ConnectedApplication>();

            //Info about host:
            HostInformation = new HostInfo();
            TargetInformation = new TargetInfo();
            
            activeTargetErrors = new List<VisualTargetErrorCode>();

            //Hook in to driver events:
            this.zendavikClient.DriverConnectionFixed += OnDriverConnectionFixed;
            // These events keep the user fields current between UpdateTargetInfo calls: a restored
            // connection reloads the user, a severed one clears it.
            this.zendavikClient.DriverConnectionSevered += OnDriverConnectionSevered;
            this.zendavikClient.UserLoginStateChanged += OnUserLoginStateChanged;

            findNetworkDeviceWindowActive = false;

            //Info about the connected user if there is one:
            CurrentUser = new VisibleUserInfo();
            UpdateLoggedInUserInfo(this.zendavikClient.UserGetCurrentInfo());

            //Setup our periodic timer for keeping things in sync as needed:
            periodicUpdateTimer = new System.Timers.Timer(1000);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so PeriodicUpdate and
            // its notifications run every 1000 ms off the UI thread, starting at once.
            periodicUpdateTimer.Elapsed += PeriodicUpdate;
            periodicUpdateTimer.Start();

            UpdateConnectedApplicationsUI();
            OnPropertyChanged("HostInformation");
            OnPropertyChanged("TargetInformation");
        }

        void OnDriverConnectionFixed()
        {
            //We're in luck! Load up the user login info now.
            UpdateLoggedInUserInfo(zendavikClient.UserGetCurrentInfo());
        }
        void OnDriverConnectionSevered()
        {
            ClearLoggedInUserInfo();
        }

        /// <summary>
        /// Builds a new list on each tick instead of changing the old one, so a reader holding the
        /// previous list sees it unchanged; a null result from the client becomes an empty list,
        /// which makes ShowTargetErrors false.
        /// </summary>
        void PeriodicUpdate(object sender, EventArgs e)
        {
            List<TargetErrorCode> newErrors = zendavikClient.GetActiveTargetErrors();

            activeTargetErrors = new List<VisualTargetErrorCode>();
            if(newErrors != null)
                foreach(TargetErrorCode error in newErrors)
                    activeTargetErrors.Add(new VisualTargetErrorCode { Error = error});

            OnPropertyChanged("ActiveTargetErrors");
            OnPropertyChanged("ShowTargetErrors");
        }
        //=====================================================================
        void ExpandTargetInfoDo()
        {
            // Label and value pairs for the details window in display order; the operating time is
            // formatted with its default ToString.
            List<Tuple<string, string>> targetParams = new List<Tuple<string, string>>
            {
                new Tuple<string, string>("Serial Number", TargetInformation.SerialNumber),
                new Tuple<string, string>("Variant", TargetInformation.Variant),
                new Tuple<string, string>("System Core", TargetInformation.SystemPartNumber),
                new Tuple<string, string>("System Version", TargetInformation.SystemVersion),
                new Tuple<string, string>("Configuration", TargetInformation.ConfigurationLabel),
                new Tuple<string, string>("Configuration Version", TargetInformation.ConfigurationVersion),
                new Tuple<string, string>("Product Licence", TargetInformation.LicenceStateText),
                new Tuple<string, string>("Total Operating Time", TargetInformation.ElapsedOperatingTime.ToString()),
            };

            List<Tuple<string, string>> hostParams = new List<Tuple<string, string>>
            {
                new Tuple<string, string>("Host Name", HostInformation.HostName),
                new Tuple<string, string>("Host OS", HostInformation.OS),
                new Tuple<string, string>("Core Version", HostInformation.CorePCSoftwareVersion),
            };

            // Shown modally, so the method returns only when the user closes the window.
            TargetInformationWindow popup = new TargetInformationWindow(targetParams, hostParams);
            popup.ShowDialog();
        }
        public ICommand ExpandTargetInfo { get { if (expandTargetInfo == null) { expandTargetInfo = new RelayCommand(param => ExpandTargetInfoDo(), param => true); } return expandTargetInfo; } }
        //---------------------------------------------------------------------
        void UserLoginDo(bool switchuser)
        {
            // Login and switch share this window; switchuser is passed through, and it is the only
            // difference between the two commands.
            UserLoginWindow loginWindow = new UserLoginWindow(zendavikClient, switchuser);
            loginWindow.ShowDialog();
        }
        /// <summary>
        /// Commands are created on first read and cached; their can-execute test always returns
        /// true, so none reports itself disabled.
        /// </summary>
        public ICommand UserLogin { get { if (userLogin == null) { userLogin = new RelayCommand(param => UserLoginDo(false), param => true); } return userLogin; } }
        //---------------------------------------------------------------------
        void UserSwitchDo()
        {
            UserLoginDo(true);
        }
        public ICommand UserSwitch { get { if (userSwitch == null) { userSwitch = new RelayCommand(param => UserSwitchDo(), param => true); } return userSwitch; } }
        //---------------------------------------------------------------------
        void UserLogoutDo()
        {
            try
            {
                // Logout errors are swallowed; the on-screen user changes only through the login
                // state event or a later update, as nothing here refreshes it.
                zendavikClient.UserLogout();
            }
            catch { /*NOP*/ }
        }
        public ICommand UserLogout { get { if (userLogout == null) { userLogout = new RelayCommand(param => UserLogoutDo(), param => true); } return userLogout; } }
        //=====================================================================
        ICommand expandTargetInfo;
        ICommand userLogin;
        ICommand userSwitch;
        ICommand userLogout;
        ICommand showConnectedApplicationPropertiesWindow;
        ICommand terminateConnectedApplication;
        ICommand showConnectedApplicationWindow;
        //---------------------------------------------------------------------
        #region ICommand Actions
        public ICommand ShowConnectedApplicationPropertiesWindow { get { if (showConnectedApplicationPropertiesWindow == null) { showConnectedApplicationPropertiesWindow = new RelayCommand(param => ShowConnectedApplicationPropertiesWindowDo(), param => true); } return showConnectedApplicationPropertiesWindow; } }
        public ICommand TerminateConnectedApplication { get { if (terminateConnectedApplication == null) { terminateConnectedApplication = new RelayCommand(param => TerminateConnectedApplicationDo(), param => true); } return terminateConnectedApplication; } }
        public ICommand ShowConnectedApplicationWindow { get { if (showConnectedApplicationWindow == null) { showConnectedApplicationWindow = new RelayCommand(param => ShowConnectedApplicationWindowDo(), param => true); } return showConnectedApplicationWindow; } }
        #endregion
        //=====================================================================
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigns and notifies only when the default equality comparer sees a change, and returns
        /// whether it did; CallerMemberName supplies the property name.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] String propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }

            return false;
        }

        protected void OnPropertyChanged([CallerMemberName] String caller = null)
        {
            // Copying the handler first means an unsubscribe between the null check and the call
            // cannot leave a null delegate to invoke.
            PropertyChangedEventHandler eh = PropertyChanged;

            if (eh != null)
            {
                eh(this, new PropertyChangedEventArgs(caller));
            }
        }
    }
}
