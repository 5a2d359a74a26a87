/*
 * Backs a window that adds a new user account or edits an existing one, working on a separate copy
 * so the original account changes only when Save runs. Validation runs in CheckForErrors, which
 * the constructor calls and which also runs on static UserAccount change events and on error-count
 * updates from UpdateErrorTracker. CheckForErrors settles on a single ErrorType, and the bound
 * properties for error text, the save button and the password icons are derived from that value
 * and from the password-complexity flag. Save either adds the copy to the user manager or copies
 * it back onto the original, sets IsEdited and closes the window passed as the command parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using static Seldelio.ZENDAVIK.Configuration.Tool.Data.DataManager;
using System.Media;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using System.ComponentModel;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.WPF.Controls;
using System.Windows.Input;
using System.Windows;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ViewModel
{
    public class EditUserWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts false in the constructor and becomes true only in SaveDo, so a caller can tell a
        /// saved window from a cancelled one.
        /// </summary>
        public bool IsEdited { get; set; }
        public enum Mode
        {
            Add,
            Edit
        }

        private bool isPasswordOkay;
        private enum ErrorType
        {
            None,
            AlreadyExists,
            InputValidation,
            UsernameReserved,
            PasswordInvalid
        }
        /// <summary>
        /// Only one error is reported at a time; CheckForErrors chooses it by precedence and every
        /// bound error property reads from this field.
        /// </summary>
        private ErrorType errorType;
        /// <summary>
        /// Count of outstanding input-validation errors, changed only through UpdateErrorTracker;
        /// any value above zero takes precedence over every other check.
        /// </summary>
        private int errorCount;

        private bool showPasswordComplexityRequirements;

        public enum ErrorTrackerAction
        {
            Add,
            Remove
        }

        private Mode mode;
        /// <summary>
        /// The account passed to the constructor; in Edit mode it is written only by SaveDo, while
        /// the bindings edit User.
        /// </summary>
        private UserAccount originalUser;

        public Dictionary<UserAccount.AuthenticationMode, string> AuthenticationModeLookup
        {
            get
            {
                return UserAccount.AuthenticationModeLookup;
            }
        }
        public bool IsEditEnabled
        {
            get
            {
                // Editing is allowed only at the Edit unlock level; any other ResultantUnlockLevel
                // value gives false.
                return DataManager.DataStore.ResultantUnlockLevel == UnlockLevel.Edit;
            }
        }

        public Visibility PasswordIconOkayVisibility
        {
            get => isPasswordOkay ? Visibility.Visible : Visibility.Collapsed;
        }
        public Visibility PasswordIconBadVisibility
        {
            get => isPasswordOkay ? Visibility.Collapsed : Visibility.Visible;
        }

        public Visibility PasswordComplexityRequirementsVisibility
        {
            get => showPasswordComplexityRequirements ? Visibility.Visible : Visibility.Hidden;
        }

        public UserAccount User
        {
            get;
            set;
        }

        public string WindowTitle
        {
            get
            {
                switch (mode)
                {
                    case Mode.Add:
                        return "Add User";
                    case Mode.Edit:
                        return "Edit User";
                    default:
                        return "Unknown Mode!";
                }
            }
        }
        public bool SaveButtonEnabled
        {
            // The save button is tied only to the error state, so a weak password alone does not
            // disable it.
            get => !ShowErrorNotification;
        }

        public bool ShowErrorNotification
        {
            get => errorType != ErrorType.None;
        }

        public string ErrorText
        {
            get
            {
                switch (errorType)
                {
                    case ErrorType.AlreadyExists:
                        return "The specified username already exists";
                    case ErrorType.InputValidation:
                        return "One or more validation errors are present in the entry";
                    case ErrorType.UsernameReserved:
                        return "The specified username contains a reserved word";
                    case ErrorType.PasswordInvalid:
                        return "The password does not meet the complexity requirements. It must be at least 5 characters, containing lower and upper case letters and at least 1 digit and 1 symbol";
                    default: return String.Empty;
                }
            }
        }

        /// <summary>
        /// Raises change notifications for every property derived from errorType so that bindings
        /// refresh together, including the password icons.
        /// </summary>
        private void UpdateErrorState(ErrorType e)
        {
            errorType = e;
            OnPropertyChanged("ShowErrorNotification");
            OnPropertyChanged("ErrorText");
            OnPropertyChanged("SaveButtonEnabled");
            OnPropertyChanged("PasswordIconOkayVisibility");
            OnPropertyChanged("PasswordIconBadVisibility");
        }

        private void UpdatePasswordComplexityResult(bool acceptable)
        {
            isPasswordOkay = acceptable;
            OnPropertyChanged("PasswordIconOkayVisibility");
            OnPropertyChanged("PasswordIconBadVisibility");
        }

        /// <summary>
        /// Each Add raises the count by one and each Remove lowers it by one, then the full check
        /// runs again; for example, two failing fields give 2, and fixing one leaves 1, which still
        /// shows InputValidation.
        /// </summary>
        internal void UpdateErrorTracker(ErrorTrackerAction action)
        {
            switch (action)
            {
                case ErrorTrackerAction.Add:
                    errorCount++;
                    break;
                case ErrorTrackerAction.Remove:
                    errorCount--;
                    break;
                default:
                    break;
            }
            CheckForErrors();
        }

        /// <summary>
        /// Checks run in order: input validation, then reserved usernames, then duplicate
        /// usernames. An entry with one validation error and a reserved name therefore shows only
        /// InputValidation.
        /// </summary>
        private void CheckForErrors()
        {
            if (errorCount > 0)
            {
                UpdateErrorState(ErrorType.InputValidation);
            }
            else if (UserAccount.ReservedUsernames.Contains(User.Username))
            {
                UpdateErrorState(ErrorType.UsernameReserved);
            }
            else
            {
                // Password complexity only updates the icon flag here and never sets errorType, so
                // it does not affect SaveButtonEnabled.
                UpdatePasswordComplexityResult(UserAccountManager.TestPasswordComplexity(User.Password));

                switch (mode)
                {
                    case Mode.Add:
                        if (DataManager.DataStore.UserManager.ContainsUser(User.Username))
                        {
                            UpdateErrorState(ErrorType.AlreadyExists);
                            return;
                        }
                        break;

                    case Mode.Edit:
                        // When the copy still equals the original according to UserAccount.Equals,
                        // the username lookup is skipped, so that copy is not reported as
                        // AlreadyExists.
                        if ((!originalUser.Equals(User)) && DataManager.DataStore.UserManager.ContainsUser(User.Username))
                        {
                            UpdateErrorState(ErrorType.AlreadyExists);
                            return;
                        }
                        break;

                    default:
                        break;
                }

                // Reached only when no check failed, which clears any earlier error and re-enables
                // saving.
                UpdateErrorState(ErrorType.None);
            }         
        }

        public EditUserWindowViewModel(Mode mode, UserAccount user)
        {
            this.IsEdited = false;

            this.mode = mode;
            this.showPasswordComplexityRequirements = false;
            this.originalUser = user;
            
            // Bindings edit this new instance instead of the caller's account, so Cancel leaves
            // the original unchanged.
            User = new UserAccount();

            if (this.mode == Mode.Edit)
            {
                User.UpdateFrom(originalUser);
                // An existing account starts with the OK password icon; a new one starts with the
                // bad icon until a password is tested.
                isPasswordOkay = true;
            }
            else
            {
                isPasswordOkay = false;
            }
            
            // These handlers are attached to static events, so a change to any UserAccount raising
            // them re-runs this window's checks.
            UserAccount.CorePropertiesChanged += OnCorePropertiesChanged;
            UserAccount.PasswordChanged += OnUserPasswordPropertiesChanged;
            // Runs the checks once at startup so the initial error state and save button reflect
            // the starting values.
            CheckForErrors();
        }

        private void OnCorePropertiesChanged(UserAccount u)
        {
            CheckForErrors();
        }
        private void OnUserPasswordPropertiesChanged(UserAccount u)
        {
            UpdatePasswordComplexityResult(UserAccountManager.TestPasswordComplexity(User.Password));
            CheckForErrors();
        }

        /// <summary>
        /// Shows the requirements text while the password field has focus and hides it (Hidden,
        /// which keeps its layout space) when focus leaves.
        /// </summary>
        public void PasswordFocusChanged(bool hasFocus)
        {
            showPasswordComplexityRequirements = hasFocus;
            OnPropertyChanged("PasswordComplexityRequirementsVisibility");
        }

        public string PasswordComplexityRequirements
        {
            get
            {
                return "Passwords should contain a minimum of 5 characters comprising upper and lower case letters, at least 1 number and at least 1 symbol.";
            }
        }

        private void SaveDo(Object param)
        {
            switch (mode)
            {
                case Mode.Add:
                    DataManager.DataStore.UserManager.AddUser(User);
                    break;
                case Mode.Edit:
                    // Edit mode writes the copy back onto the original account here, which is the
                    // only point where the original changes.
                    originalUser.UpdateFrom(User);
                    break;
                default:
                    break;
            }

            IsEdited = true;

            // The command parameter is expected to be the owning Window; any other parameter
            // leaves the window open.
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
                    // Created on first access and then reused; the can-execute predicate always
                    // returns true, so the command itself never blocks the action.
                    save = new RelayCommand
                        (param => { SaveDo(param); },
                          param => { return true; });
                }
                return save;
            }
        }

        private void CancelDo(Object param)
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
                    cancel = new RelayCommand
                        (param => { CancelDo(param); },
                          param => { return true; });
                }
                return cancel;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigns and raises a notification only when the value differs under the default equality
        /// comparer, and returns whether it changed.
        /// </summary>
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
            // Copies the handler to a local first so that a handler removed between the null check
            // and the call cannot cause a null invocation.
            var handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(caller));
        }
    }
}
