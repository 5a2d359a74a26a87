using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Seldelio.ZENDAVIK.WPF.Controls;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using System.Windows;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ViewModel
{
    /// <summary>
    /// Holds all of the view model data for the Edit Message Filter Entry View/Window
    /// </summary>
    public class EditMessageFilterEntryWindowViewModel : INotifyPropertyChanged
    {
        #region Variables
        /// <summary>
        /// Maintains a reference to the original filter entry
        /// </summary>
        private CANRoutingTableEntry filterEntry;

        /// <summary>
        /// Maintains a reference to the working filter entry
        /// </summary>
        private CANRoutingTableEntry workingEntry;

        /// <summary>
        /// Maintains the type of entry (11-bit/29-bit)
        /// </summary>
        private CANRoutingTable.CANRoutingTableType mode;

        /// <summary>
        /// Maintains a boolean value that indicates whether or not the entry has been edited
        /// </summary>
        private bool edited;

        /// <summary>
        /// Maintains a counter for the number of validation errors that are currently flagged
        /// </summary>
        private int errorCount;

        /// <summary>
        /// Maintains a flag that indicates whether or not a destination route exists
        /// </summary>
        private bool destinationRouteValid;

        /// <summary>
        /// Returns the type of error
        /// </summary>
        private ErrorType errorType;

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
            /// The error is that there are no destination routes 
            /// </summary>
            NoDestRoutes
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Maintains the only constructor for this class
        /// </summary>
        /// <param name="entry"></param>
        public EditMessageFilterEntryWindowViewModel(CANRoutingTableEntry entry, 
            CANRoutingTable.CANRoutingTableType mode)
        {
            // Set the filter entry and the working entry
            filterEntry = entry;
            // Edits go to this copy, so Cancel leaves the caller's entry untouched. The original
            // changes only in SaveDo.
            workingEntry = new CANRoutingTableEntry(filterEntry);
            workingEntry.SuppressKeyDataChangedEvents(false);

            // Set the mode
            this.mode = mode;

            // Clear the edited boolean value
            edited = false;

            // Update the working entry destination routes event
            workingEntry.DestinationRoutesChanged += OnDestinationRouteChange;
            // A core id change affects no cached flag, so it goes straight to CheckForErrors. The
            // route flag below must be set before the first check, which reads it.
            workingEntry.CoreIdChanged += CheckForErrors;

            // Determine whether a destination route exists
            destinationRouteValid = workingEntry.DoesRouteExist();
                        
            // Check for errors
            CheckForErrors();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Checks the validity of the destination routes
        /// </summary>
        private void OnDestinationRouteChange()
        {
            // Recompute the cached flag first, since CheckForErrors reads the flag rather than the
            // entry.
            destinationRouteValid = workingEntry.DoesRouteExist();
            CheckForErrors();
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

                    case ErrorType.NoDestRoutes:
                        return "At least one destination route must be specified";

                    default:
                        return string.Empty;
                }
            }
        }
        #endregion

        #region Check Logic
        /// <summary>
        /// Checks to see if any errors are present, in order of priority.
        /// </summary>
        private void CheckForErrors()
        {
            // If the error count tracker has went positive, there is an existing error
            if (errorCount > 0)
            {
                // Only the first failing condition is reported: field validation, then missing
                // routes, then duplicate. A duplicate is flagged only when the fields are valid
                // and a route exists.
                UpdateErrorState(ErrorType.InputValidation);
            }
            else if (destinationRouteValid == false)
            {
                // Indicate that there are no valid destination routes
                UpdateErrorState(ErrorType.NoDestRoutes);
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
        public CANRoutingTableEntry FilterEntry
        {
            // Returns the working copy, not the original, so bindings edit the copy.
            get { return workingEntry; }
        }

        /// <summary>
        /// Gets the CAN Bus index reference enumeration 
        /// </summary>
        public Dictionary<int, string> CANBusEnumeration
        {
            get { return DataManager.DataStorage.CANBusEnumeration; }
        }
        #endregion       
        
        #region Commands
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
        /// Gets the bindable command for the save button
        /// </summary>
        public ICommand Save
        {
            get
            {
                if (save == null)
                {
                    // Neither command ever disables itself. SaveButtonEnabled carries the error
                    // state for the Save button.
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
        /// Returns a boolean value that indicates if the j1939 priority control group should be enabled
        /// </summary>
        public bool EnableJ1939Priority
        {
            get
            {
                // Priority controls need both the J1939PriPgnAndSa routing mode and the Edit
                // unlock level. These Enable properties are computed on each read, and no change
                // notification is raised for them in this class.
                return DataManager.DataStore.CANRouterOptions.RouteMode ==
                    CANRoutingOptions.RoutingMode.J1939PriPgnAndSa &&
                    DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit;
            }
        }

        /// <summary>
        /// Returns a boolean value that indicates whether or not the j1939 PGN related controls
        /// should be enabled
        /// </summary>        
        public bool EnableJ1939Pgn
        {
            get
            {
                // PGN controls are on in all three J1939 modes, source address controls only in
                // the two that include SA, and priority only in J1939PriPgnAndSa. Example: in
                // J1939Pgn mode at Edit level, PGN is enabled while source address and priority
                // are not.
                return ((DataManager.DataStore.CANRouterOptions.RouteMode == CANRoutingOptions.RoutingMode.J1939PriPgnAndSa) ||
                    DataManager.DataStore.CANRouterOptions.RouteMode == CANRoutingOptions.RoutingMode.J1939Pgn ||
                     DataManager.DataStore.CANRouterOptions.RouteMode == CANRoutingOptions.RoutingMode.J1939PgnAndSa)
                    && DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit;
            }
        }

        /// <summary>
        /// Returns a boolean value that indicates whether or not the j1939 Source address related controls
        /// should be enabled
        /// </summary>        
        public bool EnableJ1939SourceAddress
        {
            get
            {
                return (DataManager.DataStore.CANRouterOptions.RouteMode == CANRoutingOptions.RoutingMode.J1939PriPgnAndSa ||
                    DataManager.DataStore.CANRouterOptions.RouteMode == CANRoutingOptions.RoutingMode.J1939PgnAndSa)
                    && DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit;
            }
        }

        /// <summary>
        /// Returns a boolean value that indicates if the message identifier control group should be enabled
        /// </summary>
        public bool EnableMessageIdentifier
        {
            get
            {
                // An 11-bit table enables the identifier group whatever the routing mode. Any
                // other table needs MessageId routing, and the Edit level is required either way.
                return (DataManager.DataStore.CANRouterOptions.RouteMode == CANRoutingOptions.RoutingMode.MessageId ||
                   mode == CANRoutingTable.CANRoutingTableType.x11Bit)
                   && DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit;
            }
        }

        /// <summary>
        /// Returns a visibility value that indicates if the 29-bit user interface should be visible
        /// </summary>        
        public Visibility Message29BitUIVisibility
        {
            get
            {
                // Only x11Bit hides the 29-bit UI; every other table type shows it. This is always
                // the inverse of Message11BitUIVisibility.
                if (mode == CANRoutingTable.CANRoutingTableType.x11Bit)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
            // Assignments are discarded. The value depends only on mode, which is set only in the
            // constructor.
            set
            {
                // Do nothing, just to keep the interface clean
            }
        }

        /// <summary>
        /// Returns a visibility value that indicates if the 11-bit user interface should be visible
        /// </summary>
        public Visibility Message11BitUIVisibility
        {
            get
            {
                if (mode != CANRoutingTable.CANRoutingTableType.x11Bit)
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
                // Do nothing, just to keep the interface clean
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
