/*
 * Holds the splash screen's loading percentage for data binding; callers push values through
 * UpdateLoadingStatus, which stores them and raises PropertyChanged for the read-only Progress
 * property.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using Seldelio.ZENDAVIK.GUS.Backend;

namespace Seldelio.ZENDAVIK.GUS.GUI.ViewModels
{
    /// <summary>
    /// ViewModel for AppSplashScreen.
    /// </summary>
    internal class AppSplashViewModel : INotifyPropertyChanged
    {
        private int progress;

        /// <summary>
        /// AppSplashScreen model constructor.
        /// </summary>
        internal AppSplashViewModel()
        {
            progress = 0;
        }

        /// <summary>
        /// Raises the notification on every call, even when the value is unchanged, and enforces no
        /// range, so the value is stored as given.
        /// </summary>
        internal void UpdateLoadingStatus(int percentageComplete)
        {
            progress = percentageComplete;
            OnPropertyChanged("Progress");
        }

        // Progress state.
        public int Progress
        {
            get { return progress; }
        }

        #region INotifyPropertyChanged implementation.

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Assigns and notifies only when the value differs under the type's default equality, and
        /// returns whether it changed.
        /// </summary>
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
