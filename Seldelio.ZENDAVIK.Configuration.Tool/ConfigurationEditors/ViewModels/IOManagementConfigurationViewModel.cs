/*
 * Exposes the I/O management lists held in DataManager.DataStore to a WPF view. No state is kept
 * here: each property reads the store on every access, so edits to the returned lists act on
 * whatever objects the store holds. Change notifications are raised by hand. The owner calls
 * UpdateView after the store is reloaded, and CANLoggingEnabledChanged when CAN logging ports
 * change elsewhere, so that dependent bindings read the store again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
    public class IOManagementConfigurationViewModel: INotifyPropertyChanged
    {
        public List<IOManagementConfiguration.InputOption> OutputInputSources
        {
            get { return DataManager.DataStore.IOManagementConfig.OutputIOConfig; }
        }

        public List<IOManagementConfiguration.InputOption> WifiInputSources
        {
            get { return DataManager.DataStore.IOManagementConfig.WifiIOConfig; }
        }

        public List<IOManagementConfiguration.CANLogInputTriggerOption> CANLogInputTriggerSources
        {
            get { return DataManager.DataStore.IOManagementConfig.CANLogTriggerIOConfig; }
        }

        public Dictionary<IOManagementConfiguration.CANLogInputTriggerDirection, string> CANLogInputTriggerOptionsLookup
        {
            get { return IOManagementConfiguration.CANLogInputTriggerOptionsLookup; }
        }


        public IOManagementConfigurationViewModel()
        {

        }

        public void UpdateView()
        {
            // An empty property name tells WPF bindings that every property on this object may
            // have changed, so all of them read again.
            OnPropertyChanged(String.Empty);
        }

        public void CANLoggingEnabledChanged()
        {
            // IsCANLoggingEnabled is computed from the logging configuration, which this view
            // model does not watch, so the owner must call this when port enablement changes.
            OnPropertyChanged("IsCANLoggingEnabled");
        }

        public bool IsEditEnabled
        {
            get { return DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit; }
        }

        public bool IsCANLoggingEnabled
        {
            // True when at least one CAN logging port is enabled; an empty port list gives false.
            get { return DataManager.DataStore.LoggingConfig.CANLoggingConfig.PortProperties.Count(c => c.Enabled) > 0; }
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
            // Copying the delegate before the null check keeps a subscriber removed in between
            // from causing a null call.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(caller));
        }
    }
}
