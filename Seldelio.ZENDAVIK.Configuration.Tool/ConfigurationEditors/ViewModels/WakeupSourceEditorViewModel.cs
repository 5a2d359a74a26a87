/*
 * Binds the wake-up editor to the store's WakeupSourceConfig. The getters read it on every access,
 * and the setters write straight into it. UpdateView refreshes every binding. Sleep modes are
 * offered through a copy of the configuration's lookup table.
 */
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
    public class WakeupSourceEditorViewModel : INotifyPropertyChanged
    {
        
        public List<WakeupSourceConfiguration.WakeupOption> WakeupSources
        {
            get
            {
                // Returns whatever the configuration's WakeupConfig yields. No copy is made here,
                // so edits to these options act on the store's list.
                return DataManager.DataStore.WakeupSourceConfig.WakeupConfig;
            }
        }


        public Dictionary<WakeupSourceConfiguration.SleepPowerMode, string> SleepModeLookup
        {
            get
            {
                // A new dictionary copy on each read, so the view cannot alter the shared lookup.
                return new Dictionary<WakeupSourceConfiguration.SleepPowerMode, string>(WakeupSourceConfiguration.SleepPowerModeLookup);
            }
        }


        public WakeupSourceEditorViewModel()
        {
        }

        public void UpdateView()
        {
            OnPropertyChanged(string.Empty);
        }

        public bool IsEditEnabled
        {
            get
            {
                return DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit;
            }
        }
        
        public uint WakeupTimeout
        {
            get { return DataManager.DataStore.WakeupSourceConfig.WakeupTimeout; }
            set
            {
                DataManager.DataStore.WakeupSourceConfig.WakeupTimeout = value;
                // Notifies after the store write, so the view shows the stored value.
                OnPropertyChanged("WakeupTimeout");
            }
        }

        public WakeupSourceConfiguration.SleepPowerMode SleepMode
        {
            get { return DataManager.DataStore.WakeupSourceConfig.SleepMode; }
            set
            {
                DataManager.DataStore.WakeupSourceConfig.SleepMode = value;
            }
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigns and notifies only when the value differs under the default equality comparer.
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
