/*
 * View model for a dialog that adds a fault to the fault logging configuration or edits one
 * already there. Add starts from a new fault and Edit from a copy of the original. Validation runs
 * again whenever the view reports an input error added or removed, and whenever any LoggableFault
 * raises its static CorePropertiesChanged event. Input errors take priority over the duplicate
 * check, and any error disables Save. Save appends the new fault to the configuration, or copies
 * the edits back into the original.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ViewModel
{
    public class EditFaultLogConfigWindowViewModel : INotifyPropertyChanged
    {
        public bool IsEdited { get; set; }
        /// <summary>
        /// Lookup tables for the view's bus and source address selectors.
        /// </summary>
        public Dictionary<int, string> CANBusEnumeration { get { return  DataManager.DataStorage.CANBusEnumeration; } }
        public Dictionary<int, string> J1939SourceAddresses { get { return ModuleIdentity.AllowableJ1939SourceAddresses; } }

        public enum Mode
        {
            Add,
            Edit
        }

        public enum ErrorTrackerAction
        {
            Add,
            Remove
        }

        private enum ErrorType
        {
            None,
            AlreadyExists,
            InputValidation
        }

        private ErrorType errorType;
        /// <summary>
        /// Net count of input validation errors reported by the view through UpdateErrorTracker.
        /// Any value of zero or below counts as no input error.
        /// </summary>
        private int                                 errorCount;
        private Mode                                mode;
        /// <summary>
        /// In Edit mode this is the caller's fault, changed only in SaveDo. It is also the
        /// reference for the unchanged-edit case in CheckForErrors.
        /// </summary>
        private FaultLoggingConfiguration.LoggableFault originalFault;

        public FaultLoggingConfiguration.LoggableFault Fault { get; set; }

        /// <summary>
        /// Editing is allowed only at the Edit unlock level.
        /// </summary>
        public bool IsEditEnabled { get { return DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit; } }

        public string WindowTitle
        {
            get
            {
                switch (mode)
                {
                    case Mode.Add:
                        return "Add Fault to Log";

                    case Mode.Edit:
                        return "Edit Fault to Log";

                    default:
                        return "Unknown Mode!";
                }
            }
        }

        public bool SaveButtonEnabled { get { return !ShowErrorNotification; } }

        public bool ShowErrorNotification
        {
            get
            {
                return (errorType == ErrorType.None) ? false : true;
            }
        }

        public string ErrorText
        {
            get
            {
                switch (errorType)
                {
                    default:
                    case ErrorType.None:
                        return string.Empty;

                    case ErrorType.AlreadyExists:
                        return "The specified fault already exists";

                    case ErrorType.InputValidation:
                        return "One or more validation errors are present in the entry";
                }
            }
        }

        private void UpdateErrorState(ErrorType e)
        {
            errorType = e;
            OnPropertyChanged("ShowErrorNotification");
            OnPropertyChanged("ErrorText");
            OnPropertyChanged("SaveButtonEnabled");
        }

        /// <summary>
        /// Each Add needs a matching Remove, because validation clears only when the count falls
        /// back to zero.
        /// </summary>
        internal void UpdateErrorTracker(ErrorTrackerAction action)
        {
            switch(action)
            {
                case ErrorTrackerAction.Add:
                    errorCount++;
                    break;

                case ErrorTrackerAction.Remove:
                    errorCount--;
                    break;
            }

            CheckForErrors();
        }

        /// <summary>
        /// Sets exactly one error state, checked in order: input errors first, then duplicates. For
        /// example, an Edit that changes nothing finds originalFault.Equals(Fault) true and skips
        /// the duplicate check, even though the original is in the configuration.
        /// </summary>
        private void CheckForErrors()
        {
            if (errorCount > 0)
            {
                UpdateErrorState(ErrorType.InputValidation);
                return;
            }

            switch(mode)
            {
                case Mode.Add:
                    // In Add mode any equal fault already in the configuration blocks saving.
                    if (DataManager.DataStore.LoggingConfig.FaultLoggingConfig.Contains(Fault))
                    {
                        UpdateErrorState(ErrorType.AlreadyExists);
                        return;
                    }
                    break;
                
                case Mode.Edit:
                    /* Check if they are editing an item which doesn't actually differ from the original - if so ignore it */
                    if (!originalFault.Equals(Fault) && DataManager.DataStore.LoggingConfig.FaultLoggingConfig.Contains(Fault))
                    {
                        UpdateErrorState(ErrorType.AlreadyExists);
                        return;
                    }
                    break;

            }

            /* Passed all required validation */
             UpdateErrorState(ErrorType.None);
        }

        /// <summary>
        /// In Add mode the new fault keeps its default values. In Edit mode it gets a copy of the
        /// original's values.
        /// </summary>
        public EditFaultLogConfigWindowViewModel(EditFaultLogConfigWindowViewModel.Mode mode, FaultLoggingConfiguration.LoggableFault fault)
        {
            IsEdited = false;
            this.mode = mode;
            originalFault = fault;

            Fault = new FaultLoggingConfiguration.LoggableFault();

            if (this.mode == Mode.Edit)
            {
                Fault.UpdateFrom(originalFault);
            }

            // The event is static, so a core property change on any LoggableFault instance
            // triggers revalidation here.
            FaultLoggingConfiguration.LoggableFault.CorePropertiesChanged += OnCorePropertiesChanged;

            // Run once at the start, so an Add whose default fault already exists shows the
            // duplicate error before any input.
            CheckForErrors();
        }




        /// <summary>
        /// The fault passed in is ignored; validation always checks Fault.
        /// </summary>
        private void OnCorePropertiesChanged(FaultLoggingConfiguration.LoggableFault f)
        {
            CheckForErrors();
        }

        private void SaveDo(object param)
        {
            switch (mode)
            {
                case Mode.Add:
                    // The working fault object itself is added, so the view model hands it over to
                    // the configuration.
                    DataManager.DataStore.LoggingConfig.FaultLoggingConfig.Faults.Add(Fault);
                    break;

                case Mode.Edit:
                    // Copies the edits into the original object, so the configuration keeps the
                    // same fault instance.
                    originalFault.UpdateFrom(Fault);
                    break;
            }

            IsEdited = true;
            if (param is Window)
            {
                (param as Window).Close();
            }
        }

        private ICommand save;
        public ICommand Save
        {
            get
            {
                if (save == null)
                {
                    save = new RelayCommand(param => SaveDo(param),
                        param => true);
                }

                return save;
            }
        }

        /// <summary>
        /// Closes without touching the original fault or the configuration, leaving IsEdited false.
        /// </summary>
        private void CancelDo(object param)
        {
            if (param is Window)
            {
                (param as Window).Close();
            }
        }

        private ICommand cancel;
        public ICommand Cancel
        {
            get
            {
                if (cancel == null)
                {
                    cancel = new RelayCommand(param => CancelDo(param),
                        param => true);
                }

                return cancel;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            var temp = PropertyChanged;
            if (temp != null) temp(this, new PropertyChangedEventArgs(caller));
        }
    }
}
