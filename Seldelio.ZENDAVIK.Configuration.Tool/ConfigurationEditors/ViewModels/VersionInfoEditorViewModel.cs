/*
 * Exposes the store's version information to the view. Assigning VersionInfo replaces the store's
 * object and raises its change notification. UpdateView re-reads every binding, and IsEditEnabled
 * is true only at the Edit unlock level.
 */
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.Configuration.Tool.Windows;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
    public class VersionInfoEditorViewModel : INotifyPropertyChanged
    {
        public VersionInformation VersionInfo
        {
            // Read from the store on every access, so a replaced object is picked up at once.
            get { return DataManager.DataStore.VersionInfo; }
            set
            {
                DataManager.DataStore.VersionInfo = value;

                OnPropertyChanged("VersionInfo");
            }
        }

        public bool IsEditEnabled
        {
            get
            {
                return DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit;
            }
        }

        public void UpdateView()
        {
            // The empty name asks bindings to refresh all properties.
            OnPropertyChanged(string.Empty);
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Changes and notifies only when the default comparer sees a different value, and returns
        /// whether it did.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName]string propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }
            else
            {
                return false;
            }
        }

        protected void OnPropertyChanged([CallerMemberName]string caller = null) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(caller)); }
        #endregion

    }
}
