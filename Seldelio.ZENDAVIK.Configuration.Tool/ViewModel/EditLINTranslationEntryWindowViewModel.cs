using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Seldelio.ZENDAVIK.WPF.Controls;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using System.Windows;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ViewModel
{
    /// <summary>
    /// Holds all of the view model data for the Edit LIN Translation Entry View/Window
    /// </summary>
    public class EditLINTranslationEntryWindowViewModel : INotifyPropertyChanged
    {
        #region Variables
        /// <summary>
        /// Maintains a reference to the original filter entry
        /// </summary>
        private LINTranslationTableEntry filterEntry;

        /// <summary>
        /// Maintains a reference to the working filter entry
        /// </summary>
        private LINTranslationTableEntry workingEntry;

        /// <summary>
        /// Maintains a boolean value that indicates whether or not the entry has been edited
        /// </summary>
        private bool edited;

        /// <summary>
        /// Maintains a counter for the number of validation errors that are currently flagged
        /// </summary>
        private int errorCount;

        /// <summary>
        /// Maintains a flag if the pgn is valid for SA translation or not
        /// </summary>
        private bool j1939CaValid;

        /// <summary>
        /// Maintains a flag if the lin bus selected is enabled or not
        /// </summary>
        private bool linBusEnabled;

        /// <summary>
        /// Returns the type of error
        /// </summary>
        private ErrorType errorType;

        /// <summary>
        /// Maintains the bindable command for adding an id
        /// </summary>
        private ICommand add;

        /// <summary>
        /// Maintains the bindable command for deleting an id
        /// </summary>
        private ICommand deleteID;

        /// <summary>
        /// Maintains the bindable command for the save button
        /// </summary>
        private ICommand save;

        /// <summary>
        /// Maintains the bindable command for the cancel button
        /// </summary>
        private ICommand cancel;
        #endregion
        
        #region Enumerations
        /// <summary>
        /// Indicates the current mode for the error tracker
        /// </summary>
        public enum ErrorTrackerAction
        {
            /// <summary>
            /// Indicates that the counter has gone positive, or an error has been added
            /// </summary>
            Add,
            
            /// <summary>
            /// Indicates that the counter has gone to 0, or an error has been removed
            /// </summary>
            Remove
        }

        /// <summary>
        /// Maintains a list of types of errors
        /// </summary>
        private enum ErrorType
        {
            /// <summary>
            /// No error is present.
            /// </summary>
            None = 0,
            /// <summary>
            /// The error is that the entry already exists
            /// </summary>
            AlreadyExists,

            /// <summary>
            /// The error is that there is a validation error on one of the input text boxes
            /// </summary>
            InputValidation,

            /// <summary>
            /// The error is that there is no corresponding J1939 CA for this translation
            /// </summary>
            NoTranslationJ1939CA,

            /// <summary>
            /// The error is that the designated LIN bus for the entry is not enabled
            /// </summary>
            LINNotEnabled
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Maintains the only constructor for this class
        /// </summary>
        /// <param name="entry"></param>
        public EditLINTranslationEntryWindowViewModel(LINTranslationTableEntry entry)
        {
            // Set the filter entry and the working entry
            filterEntry = entry;
            // Edits go to this copy, so Cancel leaves the caller's entry untouched. The original
            // changes only in SaveDo.
            workingEntry = new LINTranslationTableEntry(filterEntry);
            workingEntry.SuppressKeyDataChangedEvents(false);

            // Clear the edited boolean value
            edited = false;

            // Starts on the first allowable identifier. If that table were empty, this would be
            // the default pair, whose key is 0.
            SelectedID = AllowableLINIdentifiers.FirstOrDefault();

            // Update the working entry Translate J1939 event
            workingEntry.TranslatedJ1939CAChanged += OnTranslatedJ1939CAChange;
            // Handlers go on the working copy only, and events it raised before this point are not
            // seen here.
            workingEntry.SelectedLINBusChanged += OnSelectedLINBusChange;
            // A core id change affects no cached flag, so it goes straight to CheckForErrors.
            workingEntry.CoreIdChanged += CheckForErrors;

            // Both flags are cached and refreshed only by the two change handlers. They must be
            // set before the first CheckForErrors below, which reads them.
            linBusEnabled = workingEntry.IsLINEnabled();
            j1939CaValid = workingEntry.DoesJ1939CaExist();

            // Check for errors
            CheckForErrors();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Is called when the translation J1939 CA is changed. Updates the existing state
        /// and checks for errors accordingly
        /// </summary>
        private void OnTranslatedJ1939CAChange()
        {
            // Recompute the cached flag first, since CheckForErrors reads the flag rather than the
            // entry.
            j1939CaValid = workingEntry.DoesJ1939CaExist();
            CheckForErrors();
        }

        /// <summary>
        /// Is called when the selected LIN Bus changes.
        /// </summary>
        private void OnSelectedLINBusChange()
        {
            linBusEnabled = workingEntry.IsLINEnabled();
            CheckForErrors();
        }

        /// <summary>
        /// Checks to see if any errors are present, in order of priority.
        /// </summary>
        private void CheckForErrors()
        {
            // If the error count tracker has went positive, there is an existing error
            if (errorCount > 0)
            {
                // Only the first failing condition is reported, in this order: field validation,
                // entry check, missing CA, disabled bus, duplicate. A duplicate is flagged only
                // once everything else passes.
                UpdateErrorState(ErrorType.InputValidation);
            }
            else if (workingEntry.CheckTranslationEntry() == false)
            {
                UpdateErrorState(ErrorType.InputValidation);
            }
            else if (j1939CaValid == false)
            {
                UpdateErrorState(ErrorType.NoTranslationJ1939CA);
            }
            else if (linBusEnabled == false)
            {
                UpdateErrorState(ErrorType.LINNotEnabled);
            }
            else if (workingEntry.CheckForDuplicate(workingEntry, filterEntry) == true)
            {
                UpdateErrorState(ErrorType.AlreadyExists);
            }
            else
            {
                // Indicate that we have no errors
                UpdateErrorState(ErrorType.None);
            }
        }

        /// <summary>
        /// Updates the error state
        /// </summary>
        /// <param name="e"></param>
        private void UpdateErrorState(ErrorType e)
        {
            // All three properties derive from errorType, so each must be re-raised here. A new
            // derived property needs its own line.
            errorType = e;
            OnPropertyChanged("ShowErrorNotification");
            OnPropertyChanged("ErrorNotificationText");
            OnPropertyChanged("SaveButtonEnabled");
        }

        /// <summary>
        /// Updates the current error count and updates the error state accordingly. Note that
        /// the rationale behind using a counter is that multiple textboxes, etc may share the
        /// same validation rule. Therefore, using a boolean variable would not be accurate accurate,
        /// as changing one boolean from false to true, then back would clear the error on both, 
        /// even though the other one is still in error. 
        /// </summary>
        /// <param name="action">The action to take with the error tracker counter</param>
        internal void UpdateErrorTracker(ErrorTrackerAction action)
        {
            // Each Add must be balanced by exactly one Remove from the same control, since only
            // errorCount > 0 is tested. Example: two boxes fail (count 2), one is fixed (count 1),
            // and the error stays until the other is fixed.
            switch (action)
            {
                case ErrorTrackerAction.Add:
                    // Add to the counter
                    errorCount++;
                    break;

                case ErrorTrackerAction.Remove:
                    // Remove to the counter
                    errorCount--;
                    break;
            }

            // Check for errors
            CheckForErrors();
        }
        #endregion

        #region Get/Set
        /// <summary>
        /// Returns a boolean value that indicates whether or not the error notification should
        /// be shown
        /// </summary>
        public bool ShowErrorNotification
        {
            get { return errorType != ErrorType.None; }
        }

        /// <summary>
        /// Returns the error notification text that should be displayed
        /// </summary>
        public string ErrorNotificationText
        {
            get
            {
                switch (errorType)
                {
                    case ErrorType.AlreadyExists:
                        return "A matching filter entry already exists";

                    case ErrorType.InputValidation:
                        return "One or more validation errors are present in the entry";

                    case ErrorType.NoTranslationJ1939CA:
                        return ("A J1939 CA must be configured for this entry");
                        
                    case ErrorType.LINNotEnabled:
                        return ("The LIN Bus selected for this entry must be enabled");

                    default:
                        return string.Empty;
                }
            }
        }
        #endregion

        #region Implementation Members
        /// <summary>
        /// Indicates whether or not these filter entry has been edited
        /// </summary>
        /// <returns><b>True</b> if these filter entry has been edited; 
        /// otherwise, <b>False</b></returns>
        public bool IsChanged()
        {
            // Set only by SaveDo. Cancel, or closing the window any other way, leaves it false.
            return edited;
        }

        /// <summary>
        /// Returns a reference to the filter entry
        /// </summary>
        public LINTranslationTableEntry FilterEntry
        {
            // Returns the working copy, not the original, so bindings and the add and delete
            // commands edit the copy.
            get { return workingEntry; }
        }

        /// <summary>
        /// Gets the LIN Bus numerical index reference enumeration 
        /// </summary>
        public Dictionary<int, string> LINBusEnumeration
        {
            get { return DataManager.DataStorage.LINBusEnumeration; }
        }

        public Dictionary<LINConfiguration.FilterMode, string> SubscriptionModeLookup
        {
            get { return LINConfiguration.FilterModeLookup; }
        }

        public IEnumerable<J1939ManagementConfiguration.J1939Config> SelectableJ1939CAs
        {
            // Only CAs with management enabled are offered, and the filter is re-run on every
            // read.
            get { return DataManager.DataStore.J1939Configuration.J1939Configurations.Where(config => config.ManagementEnabled); }
        }

        public Dictionary<LINConfiguration.ResponseOption, string> ResponseOptionLookup
        {
            get { return LINConfiguration.ResponseOptionLookup; }
        }

        public Dictionary<byte, string> AllowableLINIdentifiers
        {
            get { return LINConfiguration.AllowableLINIdentifiers; }
        }

        /// <summary>
        /// Returns or sets the selectedID
        /// </summary>
        public KeyValuePair<byte, string> SelectedID { get; set; }
        #endregion

        #region Commands
        /// <summary>
        /// Removes an identifier from the Filter Entry
        /// </summary>
        /// <param name="param">The identifier to remove</param>
        private void DeleteDo(object param)
        {
            // Any parameter that is not a boxed byte, including null or a boxed int, is ignored.
            if (param is byte)
                FilterEntry.DeleteID((byte)param);
            
        }

        /// <summary>
        /// Adds the selected identifier, or all identifiers, to the Filter Entry
        /// </summary>
        private void AddDo()
        {
            // A key above MAX_LIN_HEADER_ID means all identifiers: every id from 0 up to and
            // including the maximum is added.
            if (SelectedID.Key > LINConfiguration.MAX_LIN_HEADER_ID)
            {
                // MAX_LIN_HEADER_ID must stay below 255. At 255 the byte counter wraps to 0 and
                // the loop never ends.
                for (byte i = 0; i <= LINConfiguration.MAX_LIN_HEADER_ID; i++)
                {
                    FilterEntry.AddId(i);
                }
            }
            else
            {
                FilterEntry.AddId(SelectedID.Key);   
            }
        }
        
        /// <summary>
        /// Saves and closes the window
        /// </summary>
        /// <param name="param">Optional parameter for a window to close</param>
        private void SaveDo(object param)
        {
            // Copy the data over from the working version to the original 
            filterEntry.UpdateFrom(workingEntry);

            // Let the parent know that the data has been edited
            edited = true;

            // Close the window
            if (param is Window)
                (param as Window).Close();

            // Raised after the original has been updated and the window closed, so listeners see
            // the saved values.
            filterEntry.RaiseEntryEdited();
        }

        /// <summary>
        /// Cancels and closes the window
        /// </summary>
        /// <param name="param">Optional parameter for a window to close</param>
        private void CancelDo(object param)
        {
            // Close the window
            if (param is Window)
                (param as Window).Close();
        }
        #endregion

        #region Bindable Members
        /// <summary>
        /// Gets the bindable command for add button
        /// </summary>
        public ICommand Add
        {
            get
            {
                if (add == null)
                {
                    // None of these commands ever disables itself. SaveButtonEnabled carries the
                    // error state for the Save button.
                    add = new RelayCommand(
                        param => this.AddDo(),
                        param => true);
                }

                return add;
            }            
        }

        /// <summary>
        /// Gets the bindable command for delete button
        /// </summary>
        public ICommand DeleteID
        {
            get
            {
                if (deleteID == null)
                {
                    deleteID = new RelayCommand(
                        param => this.DeleteDo(param),
                        param => true);
                }

                return deleteID;
            }
        }

        /// <summary>
        /// Gets the bindable command for the save button
        /// </summary>
        public ICommand Save
        {
            get
            {
                if (save == null)
                {
                    save = new RelayCommand(
                        param => this.SaveDo(param),
                        param => true);
                }

                return save;
            }
        }

        /// <summary>
        /// Gets the bindable command for the cancel button
        /// </summary>
        public ICommand Cancel
        {
            get
            {
                if (cancel == null)
                {
                    cancel = new RelayCommand(
                        param => this.CancelDo(param),
                        param => true);
                }

                return cancel;
            }
        }

        /// <summary>
        /// Returns a boolean value that indicates whether or not the save button should be
        /// enabled in the window. 
        /// </summary>
        public bool SaveButtonEnabled
        {
            // True exactly when no error is reported.
            get { return !ShowErrorNotification; }
        }
        #endregion        

        #region Interface
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName]string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value) == false)
            {
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }
            return false;
        }

        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(caller));
            }
        }
        #endregion
    }
}
