/*
 * Drives the password dialog: UnlockMenu checks the entry through a supplied delegate, shows a
 * tick or stop indicator, and starts a one-second timer. When the timer elapses, the indicators
 * are hidden, the menu grid replaces the protection grid if the check passed, and the window is
 * closed through another delegate, so the dialog closes after each attempt, pass or fail. The
 * visibility properties are computed from private fields and published only through
 * UpdateUnlockedState, and their setters do nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows;
using System.Timers;

namespace Seldelio.ZENDAVIK.GUS.GUI.ViewModels
{
    using Support.Delegates;

    /// <summary>
    /// Viewmodel for the password entry dialogue.
    /// </summary>
    public class EnterPasswordWindowViewModel : INotifyPropertyChanged
    {
        public delegate void ClearPasswordBoxDelegate(bool empty = false);

        /// <summary>
        /// Milliseconds for which the tick or stop indicator stays visible before the dialog
        /// closes.
        /// </summary>
        private const int LOGIN_TIMEOUT_ms = 1000;

        /// <summary>
        /// Set once a password passes; nothing in this class resets it to false.
        /// </summary>
        private bool authenticated;
        private Visibility protectionTickVisibility, protectionStopVisibility;
        private Timer loginTimer;
        /// <summary>
        /// Set when the timer expires, and only after a successful check; it switches the two
        /// grids.
        /// </summary>
        private bool authComplete;

        private ClearPasswordBoxDelegate ClearPasswordBox;
        private VerifyPasswordDelegate ValidatePassword;

        private string windowTitle;
        private GenericProxyFunctionDelegate CloseWindow;

        /// <summary>
        /// Constructor.
        /// </summary>
        public EnterPasswordWindowViewModel(string title, ClearPasswordBoxDelegate clearPasswordBox, VerifyPasswordDelegate validatePassword, GenericProxyFunctionDelegate closeWindow)
        {
            ClearPasswordBox = clearPasswordBox;
            ValidatePassword = validatePassword;

            windowTitle = title;
            CloseWindow = closeWindow;

            protectionStopVisibility = Visibility.Collapsed;
            protectionTickVisibility = Visibility.Collapsed;

            // System.Timers.Timer raises Elapsed on a thread-pool thread, so LoginTimerTick and
            // the CloseWindow delegate run off the UI thread.
            loginTimer = new Timer();
            loginTimer.Interval = LOGIN_TIMEOUT_ms;
            loginTimer.Elapsed += LoginTimerTick;
        }

        public string WindowTitle
        {
            get
            {
                return windowTitle;
            }
        }

        public void UnlockMenu(string pwd)
        {
            if(ValidatePassword(pwd))
            {
                authenticated = true;
            }
            else
            {
                // Called with its default of false, so the rejected text stays in the box.
                ClearPasswordBox();
            }

            ShowLoginResult();
        }

        private void ShowLoginResult()
        {
            // The timer starts before the indicators change; the notifications below are raised on
            // the calling thread.
            loginTimer.Start(); // Start timer.            

            if(authenticated)
            {
                protectionStopVisibility = Visibility.Collapsed;
                protectionTickVisibility = Visibility.Visible;
            }
            else
            {
                protectionStopVisibility = Visibility.Visible;
                protectionTickVisibility = Visibility.Collapsed;
            }

            UpdateUnlockedState();
        }

        public bool IsAuthenticated()
        {
            return authenticated;
        }

        /// <summary>
        /// Stops the timer so it fires only once per attempt, then hides both indicators.
        /// </summary>
        private void LoginTimerTick(object sender, EventArgs e)
        {
            loginTimer.Stop();
            protectionStopVisibility = Visibility.Collapsed;
            protectionTickVisibility = Visibility.Collapsed;
            if(authenticated)
            {
                authComplete = true;
            }
            UpdateUnlockedState();
            // Closing is left to the delegate, which has to marshal to the UI thread because this
            // runs on a timer thread.
            CloseWindow();
        }

        public Visibility ProtectionTickVisibility
        {
            get
            {
                return protectionTickVisibility;
            }
            // Empty setter: assignments from bindings are ignored, and the getter keeps reporting
            // the field.
            set
            {
                
            }
        }

        public Visibility ProtectionStopVisibility
        {
            get
            {
                return protectionStopVisibility;
            }
            set
            {

            }
        }

        /// <summary>
        /// The protection grid and the menu grid are always opposite: before authComplete the
        /// protection grid is visible and the menu collapsed, and afterwards the reverse.
        /// </summary>
        public Visibility ProtectionGridVisibility
        {
            get
            {
                return (authComplete) ? Visibility.Collapsed : Visibility.Visible;
            }
            set
            {
            }
        }

        public Visibility MenuGridVisibility
        {
            get
            {
                return (authComplete) ? Visibility.Visible : Visibility.Collapsed;
            }
            set
            {
            }
        }


        #region INotifyPropertyChanged Implementation.

        /// <summary>
        /// Update state of UI visibility variables.
        /// </summary>
        private void UpdateUnlockedState()
        {
            // Raises all four names together because the getters derive from shared fields, and
            // any change may affect each of them.
            OnPropertyChanged("ProtectionGridVisibility");
            OnPropertyChanged("MenuGridVisibility");
            OnPropertyChanged("ProtectionTickVisibility");
            OnPropertyChanged("ProtectionStopVisibility");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }
            return false;
        }

        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(caller));
        }

        #endregion

    }
}
