/*
 * Exposes the CAN logging settings in DataManager.DataStore.LoggingConfig.CANLoggingConfig to a
 * WPF view as bindable properties. Getters read straight from the shared data store and setters
 * write straight back, so this view model keeps no copy of its own. Most setters then raise
 * PropertyChanged for the property they changed. Turning continuous logging on also forces the
 * log-full action to StopLogging. UpdateView lets callers refresh every binding after the store
 * has changed from elsewhere.
 */
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
    public class CANLoggingEditorViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Hands back the shared static lookup on CANLoggingConfiguration that pairs each full
        /// action with a string, for the view to bind to.
        /// </summary>
        public Dictionary<CANLoggingConfiguration.CANLogFullAction, string> CANLogFullActionLookup
        {
            get
            {
                return CANLoggingConfiguration.CANLogFullActionLookup;
            }
        }

        /// <summary>
        /// The setter replaces the whole list reference in the store, so PropertyChanged fires only
        /// on replacement, not when items inside the list are edited.
        /// </summary>
        public List<CANLoggingConfiguration.CANLoggingPortSettings> PortProperties
        {
            get
            {
                return DataManager.DataStore.LoggingConfig.CANLoggingConfig.PortProperties;
            }
            set
            {
                DataManager.DataStore.LoggingConfig.CANLoggingConfig.PortProperties = value;
                OnPropertyChanged("PortProperties");
            }
        }

        public CANLoggingConfiguration.CANLogFullAction LogFullAction
        {
            get
            {
                return DataManager.DataStore.LoggingConfig.CANLoggingConfig.LogFullAction;
            }
            set
            {
                // Writes the store without raising PropertyChanged; the continuousCanLog setter
                // raises "LogFullAction" itself after changing it.
                DataManager.DataStore.LoggingConfig.CANLoggingConfig.LogFullAction = value;
            }
        }

        public void UpdateView()
        {
            // An empty property name in PropertyChangedEventArgs is the INotifyPropertyChanged
            // convention for all properties having changed, so the view re-reads every binding.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Editing is allowed only when the store's resultant unlock level is exactly Edit.
        /// </summary>
        public bool IsEditEnabled => DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit;

        #region Public Properties
        public bool continuousCanLog { get {return
            DataManager.DataStore.LoggingConfig.CANLoggingConfig.continuousCanLog; }
        set { DataManager.DataStore.LoggingConfig.CANLoggingConfig.continuousCanLog =value;
                // Tests the value just stored, so setting true forces LogFullAction to
                // StopLogging, while setting false leaves LogFullAction as it was.
                if(DataManager.DataStore.LoggingConfig.CANLoggingConfig.continuousCanLog)
                {
                    LogFullAction = CANLoggingConfiguration.CANLogFullAction.StopLogging;
                }
                OnPropertyChanged("continuousCanLog");
                // Raised on every set, even when LogFullAction was not touched, so the view always
                // re-reads the action after this property changes.
                OnPropertyChanged("LogFullAction");
            }
        }

        public int numPreTriggerMessages
        {
            get
            {
                return DataManager.DataStore.LoggingConfig.CANLoggingConfig.numPreTriggerMessages;
            }
            set
            {
                DataManager.DataStore.LoggingConfig.CANLoggingConfig.numPreTriggerMessages = value;
                OnPropertyChanged("numPreTriggerMessages");
            }
        }

        public int numPostTriggerSeconds
        {
            get
            {
                return DataManager.DataStore.LoggingConfig.CANLoggingConfig.numPostTriggerSeconds;
            }
            set
            {
                DataManager.DataStore.LoggingConfig.CANLoggingConfig.numPostTriggerSeconds = value;
                OnPropertyChanged("numPostTriggerSeconds");
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Performs no checks and returns true.
        /// </summary>
        public bool ValidateAll()
        {
            return true;
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigns and notifies only when object.Equals reports a difference, and returns whether
        /// it changed; CallerMemberName fills propertyName with the calling property's name.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value)) return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }


        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            // Copies the event to a local before the null check, so a handler removed on another
            // thread between the check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(caller));
            }
        }
        #endregion
    }
}
