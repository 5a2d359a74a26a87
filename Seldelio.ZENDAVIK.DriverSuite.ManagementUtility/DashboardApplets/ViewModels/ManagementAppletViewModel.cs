/*
 * Shows shortcut buttons, each tied to a driver permission, and keeps them in step with the target
 * connection and the logged-in user. Connection updates and login state events both recompute an
 * Available flag on every shortcut. They either ask the client about each shortcut's permission or
 * clear them all, then raise notifications for the filtered list and its visibility. The list
 * property hands out only available shortcuts, so the view shows just what the current user may
 * run. Each shortcut's command calls back into this view model, which asks for confirmation before
 * the client erases the chosen log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.Windows;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.ViewModels;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.Support.SystemSecurity;
using Seldelio.ZENDAVIK.Support.Types;
using Seldelio.ZENDAVIK.TCPIP.Discovery;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.DashboardApplets.ViewModels
{
    public class ManagementAppletViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Connection state from the last UpdateTargetInfo call; a login event can only enable
        /// shortcuts while this is true, so a login with no target attached leaves every shortcut
        /// hidden.
        /// </summary>
        bool targetConnected;

        XAPIClient zendavikClient;

        /// <summary>
        /// Full set of shortcuts, available or not; it is built once in the constructor and
        /// afterwards only the Available flags change.
        /// </summary>
        List<ManagementShortcut> managementShortcuts;

        public List<ManagementShortcut> ManagementShortcuts
        {
            // Builds a new filtered list on every read, so a raised notification makes the view
            // re-read and pick up the current flags.
            get { return managementShortcuts.Where(x => x.Available).ToList(); }
        }

        public Visibility ManagementShortcutsVisibility
        {
            // Collapsed rather than Hidden, so the area takes no space; with only EraseCanLogs
            // granted the list has one entry and this is Visible, with neither granted it is
            // Collapsed.
            get { return ManagementShortcuts.Count > 0 ? Visibility.Visible : Visibility.Collapsed; }
        }

        public ManagementAppletViewModel(XAPIClient zendavikClient)
        {
            this.zendavikClient = zendavikClient;
            this.zendavikClient.UserLoginStateChanged += OnUserLoginStateChanged;

            // Both shortcuts start unavailable through the ManagementShortcut constructor until a
            // connection or login update checks their permissions.
            managementShortcuts = new List<ManagementShortcut>
                                      {
                                          new ManagementShortcut 
                                          {
                                              Text = "Erase Fault Log",
                                              IconSource = "mui_db_erase",
                                              CommandCallback = this.EraseFaultLogs,
                                              AssociatedPermission = Permission.EraseFaultLogs
                                          },
                                          new ManagementShortcut
                                          {
                                              Text = "Erase CAN Log",
                                              IconSource = "mui_db_erase",
                                              CommandCallback = this.EraseCANLogs,
                                              AssociatedPermission = Permission.EraseCanLogs
                                          },

                                      };
        }

        /// <summary>
        /// Only the connection flag is used here: connected asks the client for each permission,
        /// disconnected clears every shortcut whoever is logged in.
        /// </summary>
        public void UpdateTargetInfo(bool connected, TargetInfo info, TargetConnectionMode mode)
        {
            targetConnected = connected;

            if (targetConnected)
                UpdateManagementShortcutAvailability();
            else
                ClearAllShortcuts();
        }

        void OnUserLoginStateChanged(XAPIUserLoginInfo userInfo)
        {
            // All three conditions must hold; a null info, a logged-out user or a missing target
            // each clear the shortcuts instead.
            if (targetConnected && userInfo != null && userInfo.IsUserLoggedIn)
                UpdateManagementShortcutAvailability();
            else
                ClearAllShortcuts();
        }

        void ClearAllShortcuts()
        {
            // UpdateManagementShortcutAvailability takes the same lock, so a clear and a
            // permission refresh never interleave their writes to the flags.
            lock (managementShortcuts)
            {
                foreach(ManagementShortcut s in managementShortcuts)
                {
                    s.Available = false;
                }
            }

            // Both names are raised because the visibility is derived from the filtered list and
            // would otherwise stay stale.
            OnPropertyChanged("ManagementShortcuts");
            OnPropertyChanged("ManagementShortcutsVisibility");
        }

        void UpdateManagementShortcutAvailability()
        {
            lock (managementShortcuts)
            {
                foreach (ManagementShortcut s in managementShortcuts)
                {
                    // One permission query per shortcut, and the answer becomes the flag directly,
                    // so a denied permission hides only that shortcut.
                    s.Available = zendavikClient.UserQueryPermission(s.AssociatedPermission);
                }
            }

            OnPropertyChanged("ManagementShortcuts");
            OnPropertyChanged("ManagementShortcutsVisibility");
        }

        void EraseFaultLogs()
        {
            // Only a Yes answer erases; any other dialog result leaves the log untouched.
            if (PMsgBox.Show("Are you sure you wish to erase the fault logs?", "Erase Logs", PMsgBox.Icon.Question, PMsgBox.Buttons.YesNo) == PMsgBox.DialogResult.Yes)
            {
                zendavikClient.EraseFaultLog();
            }
        }
        void EraseCANLogs()
        {
            if (PMsgBox.Show("Are you sure you wish to erase the CAN logs?", "Erase Logs", PMsgBox.Icon.Question, PMsgBox.Buttons.YesNo) == PMsgBox.DialogResult.Yes)
            {
                zendavikClient.EraseCANLog();
            }
        }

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
            // The handler is copied to a local first so an unsubscribe between the null check and
            // the call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler eh = PropertyChanged;

            if (eh != null)
            {
                eh(this, new PropertyChangedEventArgs(caller));
            }
        }

        public class ManagementShortcut : INotifyPropertyChanged
        {
            public delegate void CommandActionCallback();

            public ManagementShortcut()
            {
                // Starts unavailable so a new shortcut stays out of the filtered list until a
                // permission check says otherwise.
                Available = false;
            }

            void CommandActionDo()
            {
                // A shortcut with no callback makes its command a no-op rather than throwing.
                if(CommandCallback != null)
                    CommandCallback();
            }

            public string IconSource { get; set; }
            public string Text { get; set; }
            public bool Available;
            private ICommand commandAction;
            public CommandActionCallback CommandCallback;
            public Permission AssociatedPermission;
            /// <summary>
            /// Created on first read and cached, with a can-execute test that always returns true;
            /// whether the button appears depends only on Available through the filtered list.
            /// </summary>
            public ICommand CommandAction { get { if (commandAction == null) { commandAction = new RelayCommand(param => CommandActionDo(), param => true); } return commandAction; } }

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
    }
}
