/*
 * Shows the module software archive held in DataManager.DataStore, checks the total stored
 * software size against the storage manager's limit, and builds a status line of total size and
 * unused items. Static events from software items, module identities and storage management all
 * call UpdateCore, which raises change notifications for the item list and status text and then
 * re-runs the size check. The size check sets a single error state, which in turn raises
 * ShowErrorNotification and ErrorText. The AddSoftware command adds an item, refreshes every
 * binding, and then reports the data as edited to DataManager.
 */
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.WPF.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
    public class SoftwareArchiveManagerViewModel : INotifyPropertyChanged
    {
        public ObservableCollection<Types.SoftwareArchive.SoftwareItem> SoftwareItems
        {
            get
            {
                // A new collection, sorted by Name, is built on every read, so adding to or
                // removing from it never reaches the store. The view only sees a changed list
                // after a PropertyChanged for SoftwareItems.
                return new ObservableCollection<Types.SoftwareArchive.SoftwareItem>(DataManager.DataStore.ModuleManager.ModuleSoftware.Software.OrderBy(x => x.Name));
            }        
        }

        public bool IsEditEnabled
        {
            get
            {
                // Editing is allowed only when the resultant unlock level is exactly Edit. Every
                // other level gives false.
                return DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit;
            }
        }

        /// <summary>
        /// Holds one error at a time. Only UpdateErrorState should assign it, so that both
        /// dependent properties are notified.
        /// </summary>
        ErrorType errorType = ErrorType.None;
        enum ErrorType { None, SoftwareTooLarge };
        public bool ShowErrorNotification
        {
            // True for any error value other than None.
            get { return errorType == ErrorType.None ? false : true; }
        }

        public string ErrorText
        {
            get
            {
                switch (errorType)
                {
                    case ErrorType.SoftwareTooLarge:
                        return "Module software does not fit within the specified storage constraints. Either increase the limits, or remove some software.";

                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Raises both properties so bound controls read the banner flag and its text again.
        /// </summary>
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

        public bool ShowStatusBar { get { return true; } }

        public string StatusBarText
        {
            get
            {
                // Items with null Data count toward the total but add no bytes. Example: items of
                // 1000 and 500 bytes, one of them used by no module, give 1500 bytes and "1 out of
                // 2 are unused".
                double size = 0;
                int total = 0, unusedQty = 0;

                foreach (var item in DataManager.DataStore.ModuleManager.ModuleSoftware.Software)
                {
                    if (item.Data != null)
                    {
                        size += (item.Data.Length);
                    }
                    ++total;

                    // An item counts as unused when the module manager reports a usage count of
                    // zero for its Uid.
                    if (DataManager.DataStore.ModuleManager.SoftwareUsedCount(item.Uid) == 0)
                    {
                        ++unusedQty;
                    }
                }


                return "This configuration contains " + Types.SoftwareArchive.SoftwareItem.FileSizeToString(size) + " of software. " + unusedQty + " out of " + total + " are unused.";
            }
        }

        /// <summary>
        /// The same byte sum as StatusBarText, with null Data skipped, returned as a double so it
        /// can be compared with the storage limit.
        /// </summary>
        private double ModuleSoftwareSize
        {
            get
            {
                var size = 0.0;

                foreach (var e in DataManager.DataStore.ModuleManager.ModuleSoftware.Software)
                {
                    if (e.Data != null)
                    {
                        size += e.Data.Length;
                    }
                }

                return size;
            }
        }

        private bool CheckModuleSoftwareSize()
        {
            // A size equal to the limit passes. The error state is written on both branches, so an
            // earlier SoftwareTooLarge clears as soon as the software fits.
            var res = ModuleSoftwareSize <= DataManager.DataStore.StorageManager.MaxModuleSoftwareSize;

            if (!res)
            {
                UpdateErrorState(ErrorType.SoftwareTooLarge);
            }
            else
            {
                UpdateErrorState(ErrorType.None);
            }

            return res;
        }

        public bool ValidateAll()
        {
            // The && short-circuits: if CheckAll fails, the size check does not run and the error
            // state is left as it was.
            return DataManager.DataStore.ModuleManager.ModuleSoftware.CheckAll() && CheckModuleSoftwareSize();
        }

        public void UpdateView()
        {
            // The result of CheckAll is discarded here. The empty property name then asks bindings
            // to re-read every property.
            DataManager.DataStore.ModuleManager.ModuleSoftware.CheckAll();

            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Used after any archive, module or storage change. The size check runs last so that the
        /// error banner matches the current data.
        /// </summary>
        public void UpdateCore()
        {
            OnPropertyChanged("SoftwareItems");
            OnPropertyChanged("StatusBarText");
            CheckModuleSoftwareSize();
        }

        public SoftwareArchiveManagerViewModel()
        {
            // These events are static, so every instance created subscribes its own handlers to
            // them.
            Types.SoftwareArchive.SoftwareItem.ItemDeleting += SoftwareItemDeleting;
            Types.SoftwareArchive.SoftwareItem.ItemEdited += SoftwareItemEdited;
            Types.ModuleIdentity.ModuleEdited += ModuleDataChanged;
            Types.StorageManagement.StorageConfigChanged += UpdateCore;
        }

        void ModuleDataChanged(Types.ModuleIdentity m)
        {
            UpdateCore();
        }

        void SoftwareItemDeleting(Types.SoftwareArchive.SoftwareItem s)
        {
            // The item is removed from the store by Uid before the refresh, so the list, the
            // counts and the size no longer include it.
            DataManager.DataStore.ModuleManager.ModuleSoftware.RemoveSoftware(s.Uid);
            UpdateCore();
        }

        void SoftwareItemEdited(Types.SoftwareArchive.SoftwareItem s)
        {
            DataManager.DataStore.ModuleManager.ModuleSoftware.CheckAll();
            UpdateCore();
        }

        void AddSoftwareDo()
        {
            // The full view refresh runs before DataManager is told of the edit, so the new item
            // is already visible.
            DataManager.DataStore.ModuleManager.ModuleSoftware.AddSoftware("New software item");
            UpdateView();
            DataManager.OnDataItemEdited();
        }

        ICommand addSoftware;
        public ICommand AddSoftware
        {
            get
            {
                if (addSoftware == null)
                {
                    // The second lambda always returns true, so the command is always executable.
                    addSoftware = new RelayCommand(param => AddSoftwareDo(),
                                                   param => true);
                }

                return addSoftware;
            }
        }




        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigns the field and raises the change notification only when the default equality
        /// comparer sees a different value. Returns whether anything changed.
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

        /// <summary>
        /// With no argument, the calling member's name is sent. Nothing is raised when no handler
        /// is attached.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName]string caller = null) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(caller)); }
        #endregion
    }
}
