/*
 * Edits the store's time/date configuration. Every setter writes straight into TimeDateConfig and
 * then calls CheckConfig, which picks the check for the selected source and raises the view's
 * visibility notifications. For a J1939 source, the check looks for a J1939 configuration on the
 * chosen CAN bus that has both J1939 and management enabled. It requires that configuration's
 * management source address to differ from the time/date source address, and copies the management
 * address into the configuration when it does. The error state drives ShowErrorNotification and
 * ErrorText, in the same way as the other editors.
 */
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using System.ComponentModel;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
    public class TimeDateEditorViewModel : INotifyPropertyChanged
    {
        ErrorType errorType = ErrorType.None;
        /// <summary>
        /// Only one error is reported at a time. The latest check overwrites it.
        /// </summary>
        enum ErrorType { None, TimeDateAddressConflict, TimeDateNoStack };
        public bool ShowErrorNotification
        {
            get { return errorType == ErrorType.None ? false : true; }
        }

        public string ErrorText
        {
            get
            {
                switch (errorType)
                {
                    case ErrorType.TimeDateAddressConflict:
                        return "You may not set the time/date source address to that of the management interface";

                    case ErrorType.TimeDateNoStack:
                        return "The interface selected must have a J1939 management interface configured on it";

                    default:
                        return string.Empty;
                }
            }
        }

        void UpdateErrorState(ErrorType e)
        {
            errorType = e;
            OnPropertyChanged("ShowErrorNotification");
            OnPropertyChanged("ErrorText");
        }

        public Types.TimeDateConfiguration TimeDateConfig
        {
            // Read from the store on every access, so it always reflects the current DataStore.
            get { return DataManager.DataStore.TimeDateConfig; }
            set {}
        }

        public bool IsEditEnabled
        {
            get
            {
                return DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit;
            }
        }

        public int J1939SourceInterface
        {
            get { return TimeDateConfig.J1939SourceBus; }
            set
            {
                TimeDateConfig.J1939SourceBus = value;
                CheckConfig();
            }
        }

        public int J1939SourceAddress
        {
            get { return TimeDateConfig.J1939SourceAddress; }
            set
            {
                // The cast keeps only the low 8 bits, so 300 would be stored as 44.
                TimeDateConfig.J1939SourceAddress = (byte)value;
                CheckConfig();
            }
        }

        public Dictionary<int, string> J1939SourceInterfaces
        {
            get
            {
                var retDict = DataManager.DataStorage.CANBusEnumeration;

                return retDict;
            }
        }

        public Dictionary<int, string> J1939SourceAddresses
        {
            get
            {
                return ConfigurationEditors.Types.TimeDateConfiguration.AllowableJ1939SourceAddresses;
            }
        }

        public TimeDateConfiguration.TimeDateSource TimeDateSource
        {
            get { return TimeDateConfig.Source; }
            // The order is write, validate, then notify the source-dependent elements.
            set
            {
                TimeDateConfig.Source = value;
                CheckConfig();
                UpdateVariableViewUIElements();
            }
        }

        /// <summary>
        /// Raises notifications for these three names so that controls bound to them are re-read.
        /// </summary>
        void UpdateVariableViewUIElements()
        {
            OnPropertyChanged("J1939TimeConfigVisibility");

            OnPropertyChanged("J1939ErrorVisibility");
            OnPropertyChanged("J1939ErrorInfo");
        }

        /// <summary>
        /// Scans every J1939 configuration without stopping early. Example: source interface 1 and
        /// address 40, with a matching bus-1 configuration whose management address is 41, copies
        /// 41 into the configuration, clears the error and returns true. If that address were 40,
        /// the result would be TimeDateAddressConflict and false. With several matches, the last
        /// one decides the error state, while any passing match makes the result true.
        /// </summary>
        bool CheckJ1939Config()
        {
            var retVal = false;

            try
            {
                var m = false;
                foreach (Types.J1939ManagementConfiguration.J1939Config j in DataManager.DataStore.J1939Configuration.J1939Configurations)
                {
                    if (j.CANBusId == J1939SourceInterface && j.ManagementEnabled && j.IsJ1939Enabled)
                    {
                        m = true;
                        if (j.ManagementSourceAddress != J1939SourceAddress)
                        {
                            TimeDateConfig.J1939ManagementSourceAddress = j.ManagementSourceAddress;
                            UpdateErrorState(ErrorType.None);
                            retVal = true;
                        }
                        else
                        {
                            UpdateErrorState(ErrorType.TimeDateAddressConflict);
                        }
                    }
                }

                // No enabled management configuration exists on the selected bus.
                if (!m)
                {
                    UpdateErrorState(ErrorType.TimeDateNoStack);
                }
            }
            catch { }

            return retVal;
        }

        /// <summary>
        /// A None source is always valid and clears the error. J1939 defers to the bus check. Any
        /// other source value returns false and leaves the error state unchanged.
        /// </summary>
        internal bool CheckConfig()
        {
            var retVal = false;

            switch (TimeDateSource)
            {
                case TimeDateConfiguration.TimeDateSource.None:
                    UpdateErrorState(ErrorType.None);
                    retVal = true;
                    break;

                case TimeDateConfiguration.TimeDateSource.J1939:
                    retVal = CheckJ1939Config();
                    break;
            }

            // Runs after every check, so the error and configuration visibility follow the result.
            UpdateVariableViewUIElements();

            return retVal;
        }

        public void UpdateView()
        {
            // The empty name tells bindings to re-read all properties.
            OnPropertyChanged(string.Empty);
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigns and notifies only when the value differs under the default equality comparer,
        /// and reports whether it did.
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
