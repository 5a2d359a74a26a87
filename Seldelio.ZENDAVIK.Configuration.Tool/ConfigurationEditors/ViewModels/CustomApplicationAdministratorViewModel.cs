/*
 * Backs an editor for one kind of custom application, fixed by the CoreType passed to the
 * constructor, and reads everything live from the shared DataStore rather than keeping its own
 * list. CustomApps filters and sorts the manager's items on each read, and TotalAppSize sums their
 * data for the status bar and the storage-limit check. ValidateAll records a private error state
 * that ShowErrorNotification and ErrorText are derived from. Static item-deleting, item-edited and
 * storage-config events all lead to UpdateCore, which raises change notifications and revalidates.
 * New items come from the AddApp command, capped by the manager's per-type maximum.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using static Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types.CustomApplicationManager;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using static Seldelio.ZENDAVIK.Configuration.Tool.Data.DataManager;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
    public class CustomApplicationAdministratorViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Only one error is held at a time; None hides the notification, and every other value
        /// selects a message in ErrorText.
        /// </summary>
        private enum ErrorType
        {
            None,
            AppsTooLarge,
            AppsMissingBinary,
            AppsBadData,
            GeneralError
        }

        private ErrorType errorType;
        /// <summary>
        /// Assigned only in the constructor; filtering, size totals, limits, counts and wording all
        /// depend on it.
        /// </summary>
        private CustomApplication.CoreType mode;        //set on creation
        private ICommand addApp;

        public ObservableCollection<CustomApplication> CustomApps
        {
            get
            {
                // A new sorted collection is built on every read, so the view only sees changes
                // after a CustomApps notification, and adding or removing items in the returned
                // collection does not change the manager's list.
                return new ObservableCollection<CustomApplication>(DataStore.CustomAppManager.CustomApps.Where(x => x.Type == mode).OrderBy(x => x.Name));
            }
        }

        public bool IsEditEnabled
        {
            // Editing is enabled only when the resultant unlock level is exactly Edit.
            get { return DataStore.ResultantUnlockLevel == UnlockLevel.Edit; }
        }

        public bool ShowErrorNotification
        {
            get
            {
                return (errorType != ErrorType.None);
            }
        }

        private string TypeName
        {
            get
            {
                // Fallback text for a mode that has no case below.
                var typeName = "* UNKNOWN *";
                switch (mode)
                {
                    case CustomApplication.CoreType.CustomApplication:
                        typeName = "custom application";
                        break;
                    case CustomApplication.CoreType.ProgrammingPlugin:
                        typeName = "programming plugin";
                        break;
                    default:
                        break;
                }
                return typeName;
            }
        }

        public string ErrorText
        {
            get
            {
                var typeName = TypeName;
                switch (errorType)
                {
                    case ErrorType.AppsTooLarge:
                        // Upper-cases the first character of the type name, so "custom
                        // application" gives "Custom applications do not fit...".
                        return string.Format("{0}s do not fit within the specified storage constraints. Either increase the limits, or remove some items.", typeName.First().ToString().ToUpper() + typeName.Substring(1));
                    case ErrorType.AppsMissingBinary:
                        return string.Format("One or more {0} objects do not have binary data associated with them.", typeName);
                    case ErrorType.AppsBadData:
                        return string.Format("One or more {0} objects have binary data associated with them which failed validation.", typeName);
                    case ErrorType.GeneralError:
                        return "A general error has occurred.";
                    default:
                        // None gives an empty string, which matches ShowErrorNotification being
                        // false.
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Both properties are derived from errorType, so both must be re-read by the view after
        /// every change.
        /// </summary>
        private void UpdateErrorState(ErrorType e)
        {
            errorType = e;
            OnPropertyChanged("ShowErrorNotification");
            OnPropertyChanged("ErrorText");
        }

        public Visibility ShowConfigurationProperties
        {
            get
            {
                // Always Visible; values assigned by a binding are discarded.
                return Visibility.Visible;
            }
            set {}
        }

        public bool ShowStatusBar
        {
            get
            {
                return true;
            }
        }

        public string StatusBarText
        {
            get
            {
                // Uses TotalAppSize, so for custom applications the shown figure includes the
                // per-item addition as well as the raw bytes.
                return string.Format("This configuration contains {0} of {1}s.", CustomApplication.FileSizeToString(TotalAppSize), TypeName);
            }
        }

        private double TotalAppSize
        {
            get
            {
                double val = 0;
                // Walks the manager's list directly, without building a sorted copy; an item
                // counts only when Data is non-null and HasData is true.
                foreach (var app in DataStore.CustomAppManager.CustomApps.Where(x => x.Type == mode))
                {
                    if (app.Data != null && app.HasData)
                    {
                        val += app.Data.Length;
                        // 5242880 is added once per custom application that has data, on top of
                        // its byte length; two custom applications of 1000 bytes each total 2000 +
                        // 2 × 5242880 = 10485760. Programming plugins count only their bytes.
                        if (mode == CustomApplication.CoreType.CustomApplication) val += 5242880;
                    }
                }
                return val;
            }
        }

        /// <summary>
        /// The comparison is inclusive, so a total exactly equal to the limit passes; a mode with
        /// no case always fails.
        /// </summary>
        private bool CheckTotalAppSize()
        {
            switch (mode)
            {
                case CustomApplication.CoreType.CustomApplication:
                    return (TotalAppSize <= DataStore.StorageManager.MaxCustomAppSize);
                case CustomApplication.CoreType.ProgrammingPlugin:
                    return (TotalAppSize <= DataStore.StorageManager.MaxCustomProgrammingPluginSize);
                default:
                    return false;
            }
        }

        private bool CheckAllAppsHaveData()
        {
            // Counts items of the current mode that have no data; an empty list passes.
            return (CustomApps.Where(x => !x.HasData).Count() == 0);
        }

        private bool CheckAllAppsDataValid()
        {
            return (CustomApps.Where(x => !x.DataValidated).Count() == 0);
        }

        /// <summary>
        /// Returns true only when the manager's CheckAll passes for this mode and the total fits
        /// its limit. When CheckAll fails, missing data is reported before invalid data, and if
        /// neither explains the failure the result is GeneralError; all of those paths return
        /// false.
        /// </summary>
        public bool ValidateAll()
        {
            //check for custom apps
            if (DataStore.CustomAppManager.CheckAll(mode))
            {
                if (CheckTotalAppSize())
                {
                    UpdateErrorState(ErrorType.None);
                }
                else
                {
                    UpdateErrorState(ErrorType.AppsTooLarge);
                }
                // Recomputes the size rather than reusing the first result, so it agrees with the
                // error state unless the store changes in between.
                return CheckTotalAppSize();
            }
            else
            {
                if (CheckAllAppsHaveData())
                {
                    if (CheckAllAppsDataValid())
                    {
                        UpdateErrorState(ErrorType.GeneralError);
                    }
                    else
                    {
                        UpdateErrorState(ErrorType.AppsBadData);
                    }
                }
                else
                {

                    UpdateErrorState(ErrorType.AppsMissingBinary);
                }
            }
            return false;
        }

        public void UpdateView()
        {
            ValidateAll();
            // An empty property name tells WPF that every property changed, so all bindings
            // re-read, including CustomApps and StatusBarText.
            OnPropertyChanged(string.Empty);
        }

        public void UpdateCore()
        {
            // Notifications come first; ValidateAll then raises the two error properties itself.
            OnPropertyChanged("CustomApps");
            OnPropertyChanged("StatusBarText");
            //Validate
            ValidateAll();
        }

        public CustomApplicationAdministratorViewModel(CustomApplication.CoreType mode)
        {
            this.mode = mode;
            // These are static events, so the handlers run for items of any type, not only those
            // matching this mode.
            CustomApplication.ItemDeleting += CustomAppDeleting;
            CustomApplication.ItemEdited += CustomAppEdited;
            StorageManagement.StorageConfigChanged += UpdateCore;
        }

        private void CustomAppDeleting(CustomApplication c)
        {
            // The item is removed before UpdateCore so that the refreshed list and size no longer
            // include it.
            DataStore.CustomAppManager.RemoveApplication(c.Uid);
            UpdateCore();
        }

        private void CustomAppEdited(CustomApplication c)
        {
            // The returned result is discarded here; UpdateCore's ValidateAll calls CheckAll again
            // and acts on it.
            DataStore.CustomAppManager.CheckAll(mode);
            UpdateCore();
        }

        private void AddAppDo()
        {
            // Fallback wording differs from TypeName's, and is used only for a mode with no case.
            string appType = "application";
            switch (mode)
            {
                case CustomApplication.CoreType.CustomApplication:
                    appType = "custom application";
                    break;
                case CustomApplication.CoreType.ProgrammingPlugin:
                    appType = "programming plugin";
                    break;
                default:
                    break;
            }

            // Strict less-than: with a maximum of 10, a count of 9 allows a tenth item and a count
            // of 10 shows the warning.
            if (DataStore.CustomAppManager.GetApplicationCount(mode) < CustomApplicationManager.MaxApplicationCount(mode))
            {
                // Produces names such as "New programming plugin"; UpdateView then revalidates and
                // refreshes every binding before the global edited notification is raised.
                DataStore.CustomAppManager.AddApplication(string.Format("New {0}", appType), mode);
                UpdateView();
                DataManager.OnDataItemEdited();
            }
            else
            {
                PMsgBox.Show(
                    string.Format("It is not possible to add a new {0} because the maximum count has been reached. Delete an existing {0} first, and try again.", appType),
                    "Maximum Count Reached",
                    PMsgBox.Icon.Warning,
                    PMsgBox.Buttons.OK);
            }
        }

        /// <summary>
        /// The command associated when the user clicks on the associated button.
        /// </summary>
        public ICommand AddApp
        {
            get
            {
                if (addApp == null)
                {
                    // Created lazily on first read and cached; CanExecute is always true, so the
                    // count limit is enforced inside AddAppDo with a message box instead of
                    // disabling the button.
                    addApp = new RelayCommand(
                     param => AddAppDo(),
                     param => true);
                }
                return addApp;
            }
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigns and notifies only when the default equality comparer sees a difference,
        /// returning whether it changed; the name defaults to the calling property.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName]string propertyName = null)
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
            // Copying the delegate first means a subscriber removed between the null check and the
            // call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(caller));
            }
        }
        #endregion
    }
}
