/*
 * Lists the store's user accounts and checks that at least one interactive-login user has both the
 * ReadConfiguration and ModifyConfiguration permissions allowed. An empty user list counts as
 * valid. The static UserEdited and UserDeleted events open a modal edit window or a confirmation
 * box. After each, the Users list is re-notified and the check re-runs. DataManager is told of an
 * edit only when the dialog reports a change or a removal is confirmed. The AddUser command
 * follows the same path as an edit, using the window in Add mode.
 */
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.Configuration.Tool.ViewModel;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.Support.SystemSecurity;
using Seldelio.ZENDAVIK.WPF.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
    public class UserManagerViewModel : INotifyPropertyChanged
    {
        ErrorType errorType = ErrorType.None;
        /// <summary>
        /// One error at a time. Only UpdateErrorState should set it, so that the banner properties
        /// are notified.
        /// </summary>
        enum ErrorType { None, NoReadWriteConfigPerms };
        public bool ShowErrorNotification
        {
            // True for every value other than None.
            get { return errorType == ErrorType.None ? false : true; }
        }

        public string ErrorText
        {
            get
            {
                switch (errorType)
                {
                    case ErrorType.NoReadWriteConfigPerms:
                        return "At least one user must have permission to read and write the configuration.";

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

        public Visibility ShowConfigurationProperties
        {
            get
            {
                return Visibility.Visible;
            }
            set
            {

            }
        }
        
        /// <summary>
        /// Editing is allowed only at the Edit unlock level.
        /// </summary>
        public bool IsEditEnabled
        {
            get
            {
                return DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit;
            }
        }

        public List<UserAccount> Users
        {
            get
            {
                // The List constructor copies the store's users, so changes to the returned list
                // do not reach the store.
                return new List<UserAccount>(DataManager.DataStore.UserManager.Users);
            }
        }

        XAPIClient vsgClient;

        public UserManagerViewModel(XAPIClient vsgClient)
        {
            this.vsgClient = vsgClient;

            UserAccount.UserEdited += OnUserEdited;
            UserAccount.UserDeleted += OnUserDeleted;

            // Running the check here means the error banner matches the store as soon as the view
            // model exists.
            CheckUserConfig();
        }

        public void UpdateView()
        {
            OnPropertyChanged(string.Empty);
        }

        bool CheckUserConfig()
        {
            // With no users configured, no permission rule applies, so the check passes and clears
            // any error.
            if (!DataManager.DataStore.UserManager.Users.Any())
            {
                UpdateErrorState(ErrorType.None);
                return true;
            }

            bool rd = false, wr = false;

            // Accounts that cannot log in interactively are skipped, whatever permissions they
            // hold.
            foreach (var a in DataManager.DataStore.UserManager.Users.Where(x => x.CanLoginInteractively))
            {
                foreach (var p in a.Permissions.Permissions)
                {
                    if (p.Permission == Permission.ReadConfiguration && p.Allowed)
                        rd = true;

                    if (p.Permission == Permission.ModifyConfiguration && p.Allowed)
                        wr = true;

                    // The loops stop as soon as both permissions have been found.
                    if (rd && wr)
                        break;
                }

                if (rd && wr)
                    break;
            }

            if (rd && wr)
            {
                UpdateErrorState(ErrorType.None);
                return true;
            }
            else
            {
                UpdateErrorState(ErrorType.NoReadWriteConfigPerms);
                return false;
            }
        }

        public bool ValidateAll()
        {
            return CheckUserConfig();
        }

        void OnUserEdited(UserAccount u)
        {
            // ShowDialog blocks until the window closes. IsEdited then says whether the account
            // changed.
            var uW = new Windows.EditUserWindow(EditUserWindowViewModel.Mode.Edit, u);
            uW.ShowDialog();

            if (uW.IsEdited)
            {
                DataManager.OnDataItemEdited();
            }

            // Users is notified and the check re-run even when nothing was edited.
            OnPropertyChanged("Users");
            CheckUserConfig();
        }

        void OnUserDeleted(UserAccount u)
        {
            var res = PMsgBox.Show("Are you sure you wish to remove this user?", "Remove User", PMsgBox.Icon.Warning, PMsgBox.Buttons.YesNo);

            // Any answer other than Yes leaves the user, the list and the error state untouched.
            if (res == PMsgBox.DialogResult.Yes)
            {
                DataManager.DataStore.UserManager.RemoveUser(u);
                DataManager.OnDataItemEdited();
                OnPropertyChanged("Users");
                CheckUserConfig();
            }
        }

        void AddUserDo()
        {
            // Add mode is given a null account. Whether a user was created is read only from
            // IsEdited.
            var uW = new Windows.EditUserWindow(EditUserWindowViewModel.Mode.Add, null);
            uW.ShowDialog();

            if (uW.IsEdited)
            {
                DataManager.OnDataItemEdited();
            }

            OnPropertyChanged("Users");
            CheckUserConfig();
        }

        ICommand addUser;
        public ICommand AddUser
        {
            get
            {
                if (addUser == null)
                {
                    // The second lambda always returns true, so adding a user is always enabled.
                    addUser = new RelayCommand(param => AddUserDo(),
                                                   param => true);
                }

                return addUser;
            }
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies and returns true only when the new value differs under the default equality
        /// comparer.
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
