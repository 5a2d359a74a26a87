using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ViewModel
{
    /// <summary>
    /// Holds all of the view model data for the Edit Module Software View/Window
    /// </summary>
    public class EditModuleSoftwareWindowViewModel : INotifyPropertyChanged
    {
        #region Variables
        // Maintains a variable to indicate what type of error exists
        private ErrorType errorType;

        // Maintains an original reference to the item
        private SoftwareArchive.SoftwareItem originalItem;

        // Maintains the bindable command for the save button
        private ICommand save;

        // Maintains the bindable command for the cancel button
        private ICommand cancel;

        // Maintains the bindable command for the change content button
        private ICommand changeContent;
        #endregion

        #region Enumerations
        /// <summary>
        /// Only one error kind exists, so any shown error means the module has no software.
        /// </summary>
        private enum ErrorType
        {
            None = 0,
            NoSoftware
        }
        #endregion


        #region Get/Set
        /// <summary>
        /// Gets/Sets a variable that indicates whether or not the data has beeen edited
        /// </summary>
        public bool IsEdited { get; set; }

        /// <summary>
        /// Gets/Sets the software item being worked on
        /// </summary>
        public SoftwareArchive.SoftwareItem Item
        { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Returns a boolean value that indicates whether or not the save button should
        /// be enabled
        /// </summary>
        public bool SaveButtonEnabled
        {
            // Follows errorType alone; no other check gates Save.
            get { return !ShowErrorNotification; }
        }

        /// <summary>
        /// Returns a boolean value that indicates whether or not the error notification should
        /// be shown
        /// </summary>
        public bool ShowErrorNotification
        {
            get { return errorType != ErrorType.None; }
        }

        /// <summary>
        /// Returns a string indicating the error text
        /// </summary>
        public string ErrorText
        {
            get
            {
                switch (errorType)
                {
                    case ErrorType.NoSoftware:
                        return "There is no software associated with this module";
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Updates the error state
        /// </summary>
        /// <param name="e"></param>
        private void UpdateErrorState(ErrorType e)
        {
            errorType = e;
            OnPropertyChanged("ShowErrorNotification");
            OnPropertyChanged("ErrorText");
            OnPropertyChanged("SaveButtonEnabled");
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Maintains the only constructor for this class
        /// </summary>
        public EditModuleSoftwareWindowViewModel(SoftwareArchive.SoftwareItem s)
        {
            // Clear the edited flag
            IsEdited = false;

            // Maintain a reference to the original item
            this.originalItem = s;

            // Handle the working copy of the software
            Item = new SoftwareArchive.SoftwareItem();
            // The dialog edits this copy, and originalItem changes only in SaveDo. The initial
            // NoSoftware error below is judged from the original item.
            Item.UpdateFrom(s, false);

            // Clear any error messages
            UpdateErrorState(ErrorType.None);

            // Check to see if we have software associated against this module
            if (!originalItem.HasSoftware)
            {
                // Indicate that we have no software
                UpdateErrorState(ErrorType.NoSoftware);
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Allows the user to change the content associated with this item
        /// </summary>
        private void ChangeContentDo()
        {
            // Check to see if the item already has software
            if (originalItem.HasSoftware)
            {
                // Notify the user of what is about to happen
                if (PMsgBox.Show("Software is already associated with this item. If you continue, the " +
                    "previous software will be removed. Continue?", "Software Already Associated",
                    PMsgBox.Icon.Question, PMsgBox.Buttons.OKCancel) != PMsgBox.DialogResult.OK)
                {
                    // Declining leaves both items and the error state unchanged.
                    return;
                }
            }

            // The prompt above depends on the original item, not the working copy. Choosing a
            // second file before saving therefore does not prompt again.
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            // ShowDialog returns a nullable bool. A cancelled or null result picks no file and
            // changes nothing.
            if (dialog.ShowDialog() == true)
            {
                // The file goes into the working copy only. Only the name part of the path is kept
                // as OriginalFileName, and the error clears only after a file is chosen.
                Item.LoadFile(dialog.FileName);
                Item.OriginalFileName = Path.GetFileName(dialog.FileName);
                // Item's contents changed rather than the reference, so the whole property is
                // re-raised to refresh bindings.
                OnPropertyChanged("Item");
                UpdateErrorState(ErrorType.None);
            }
        }

        /// <summary>
        /// Cancels the operation and closes the window
        /// </summary>
        /// <param name="param"></param>
        private void CancelDo(object param)
        {
            // Close the window
            if (param is Window)
                (param as Window).Close();
        }

        /// <summary>
        /// Saves the software and closes the window
        /// </summary>
        /// <param name="param"></param>
        private void SaveDo(object param)
        {
            // Check to see if we have original software
            if (Item.HasSoftware)
            {
                // Update the original reference
                originalItem.UpdateFrom(Item, true);
            }
            else
            {
                // Both branches copy from the working item. Only the second argument differs, and
                // it follows Item.HasSoftware.
                originalItem.UpdateFrom(Item, false);
            }

            // Update last edited timestamps
            originalItem.EditedBy = Environment.UserName;
            // Stored as DateTime ticks of local time, not UTC.
            originalItem.EditedOn = DateTime.Now.Ticks;

            // Indicate that the parent module should be updated
            IsEdited = true;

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
        /// Gets the bindable command for the change content button
        /// </summary>
        public ICommand ChangeContent
        {
            get
            {
                if (changeContent == null)
                {
                    changeContent = new RelayCommand(
                        param => this.ChangeContentDo(),
                        param => true);
                }

                return changeContent;
            }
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
