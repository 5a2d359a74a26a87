/*
 * Drives a password prompt that checks the entered password with a supplied delegate, shows a tick
 * or stop icon for one second, then closes the window through another delegate. UnlockMenu records
 * the outcome and starts the timer. When the timer elapses, the icons are hidden, authComplete is
 * set if the check passed, the protection and menu grids swap visibility, and CloseWindow runs
 * whether or not the check passed. The visibility properties are read-only in effect, and they are
 * refreshed only through UpdateUnlockedState.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Seldelio.ZENDAVIK.Support.Delegates;
using System.Timers;
using System.Windows;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ViewModel
{
    public class EnterPasswordWindowViewModel : INotifyPropertyChanged
    {
        public delegate void ClearPasswordBoxDelegate(bool empty = false);
 
        /// <summary>
        /// Delay in milliseconds between showing the tick or stop icon and closing the window.
        /// </summary>
        private const int LOGIN_TIMEOUT_ms = 1000;
     
        private bool authenticated;
        private Visibility protectionTickVisibility;
        private Visibility protectionStopVisibility;
        private Timer loginTimer;

        /// <summary>
        /// Set only after the timer elapses following a successful check, so the menu grid appears
        /// after the delay and not immediately.
        /// </summary>
        private Boolean authComplete;

        private ClearPasswordBoxDelegate ClearPasswordBox;
        private VerifyPasswordDelegate ValidatePassword;
        private string windowTitle;
        private GenericProxyFunctionDelegate CloseWindow;

        public EnterPasswordWindowViewModel(string title, ClearPasswordBoxDelegate clearPasswordBox, VerifyPasswordDelegate validatePassword,GenericProxyFunctionDelegate closeWindow)
        {
            ClearPasswordBox = clearPasswordBox;
            ValidatePassword = validatePassword;
            windowTitle = title;
            CloseWindow = closeWindow;

            protectionStopVisibility = Visibility.Collapsed;
            protectionTickVisibility = Visibility.Collapsed;

            loginTimer = new Timer();
            loginTimer.Interval = LOGIN_TIMEOUT_ms;
            loginTimer.Elapsed += LoginTimerTick;
        }

        public String WindowTitle => windowTitle;

        public void UnlockMenu(string pwd)
        {
            // A failed check clears the password box through the supplied delegate using its
            // default argument, false, and leaves authenticated unchanged.
            if (ValidatePassword(pwd) == true)
            {
                authenticated = true;
            }
            else
            {
                ClearPasswordBox();
            }
            ShowLoginResult();
        }

        private void ShowLoginResult()
        {
            // The timer is started before the icons are set; its Elapsed handler later hides them
            // and closes the window.
            loginTimer.Start();

            if (true == authenticated)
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
        /// System.Timers.Timer raises Elapsed on a thread-pool thread unless a SynchronizingObject
        /// is set. Stopping the timer first makes the close sequence run once per started login
        /// attempt.
        /// </summary>
        private void LoginTimerTick(object sender, EventArgs e)
        {
            loginTimer.Stop();
            protectionStopVisibility = Visibility.Collapsed;
            protectionTickVisibility = Visibility.Collapsed;
       
            if (authenticated)
            {
                authComplete = true;
            }
            UpdateUnlockedState();
            CloseWindow();
        }

        /// <summary>
        /// The setter ignores assigned values; the icon state changes only in ShowLoginResult and
        /// LoginTimerTick.
        /// </summary>
        public Visibility ProtectionTickVisibility {
            get
            {
                return protectionTickVisibility;
            }
            set
            {
                // Nothing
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
                // Nothing
            }
        }

        /// <summary>
        /// Visible until authComplete is set, which makes it the opposite of MenuGridVisibility at
        /// all times.
        /// </summary>
        public Visibility ProtectionGridVisibility
        {
            get
            {
                if (authComplete == false)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
            set
            {
                // Nothing
            }
        }

        public Visibility MenuGridVisibility
        {
            get
            {
                if (authComplete == false)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
            set
            {
                // Nothing
            }
        }

        /// <summary>
        /// Notifies all four visibility properties together because each of them derives from
        /// authenticated, authComplete or the icon fields.
        /// </summary>
        private void UpdateUnlockedState()
        {
            OnPropertyChanged("ProtectionGridVisibility");
            OnPropertyChanged("MenuGridVisibility");
            OnPropertyChanged("ProtectionTickVisibility");
            OnPropertyChanged("ProtectionStopVisibility");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }
            return false;
        }

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {            
            var handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(caller));
        }
    }
}
