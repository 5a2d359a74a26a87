/*
 * View model for a dialog that edits a custom application or a programming plugin. It works on a
 * copy of the caller's item. ChangeContent loads a chosen binary into that copy on a background
 * task and turns the load result into an error state, which drives the error banner, its text and
 * the Save button. Save writes the copy back into the original and stamps the editor and time.
 * Cancel closes without touching the original, and IsEdited tells the caller which happened.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ViewModel
{
    public class EditCustomApplicationWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Set to true only by SaveDo, so the caller can tell a save from a cancel.
        /// </summary>
        public bool IsEdited { get; set; }
        /// <summary>
        /// Working copy bound by the view; the caller's object is not changed until Save.
        /// </summary>
        public CustomApplicationManager.CustomApplication Item { get; set; }

        /// <summary>
        /// Each value has a message in ErrorText, and any value other than None disables Save.
        /// </summary>
        private enum ErrorType
        {
            None,
            NoData,
            InvalidApp,
            BadCertificateChain,
            AppCorrupt,
            IncorrectAppType,
            AppSigningError
        }

        private ErrorType errorType;
        /// <summary>
        /// The caller's item. It is written only in SaveDo and read to decide whether the replace
        /// prompt is shown.
        /// </summary>
        private CustomApplicationManager.CustomApplication originalItem;
        private bool showLoadingOverlay;
        /// <summary>
        /// Picks the window title and is passed to LoadFile for the type check.
        /// </summary>
        private CustomApplicationManager.CustomApplication.CoreType mode;

        public string WindowTitle
        {
            get
            {
                switch(mode)
                {
                    case CustomApplicationManager.CustomApplication.CoreType.CustomApplication:
                        return "Edit Custom Application";

                    case CustomApplicationManager.CustomApplication.CoreType.ProgrammingPlugin:
                        return "Edit Programming Plugin";

                    default:
                        return "An error has occurred...";
                }
            }
        }

        /// <summary>
        /// Also called from the background load task to hide the overlay when loading ends.
        /// </summary>
        public void SetLoadingOverlay(bool visible)
        {
            showLoadingOverlay = visible;
            OnPropertyChanged("LoadingOverlayVisibility");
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
                switch(errorType)
                {
                    default:
                    case ErrorType.None:
                        return string.Empty;

                    case ErrorType.NoData:
                        return "There is no application binary associated with this custom application"; 

                    case ErrorType.InvalidApp:
                        return "The selected application binary is invalid";

                    case ErrorType.BadCertificateChain:
                        return "The application has been signed by an authority which is not trusted";

                    case ErrorType.AppCorrupt:
                        return "The application binary is corrupt and cannot be used";

                    case ErrorType.IncorrectAppType:
                        return "The selected application binary is of the wrong type for the intended use";

                    case ErrorType.AppSigningError:
                        return "Application binary failed signing validation";

                }
            }
        }

        /// <summary>
        /// Raises change notices for the three properties computed from errorType.
        /// </summary>
        private void UpdateErrorState(ErrorType e)
        {
            errorType = e;
            OnPropertyChanged("ShowErrorNotification");
            OnPropertyChanged("ErrorText");
            OnPropertyChanged("SaveButtonEnabled");
        }

        public Visibility LoadingOverlayVisibility { get { return (showLoadingOverlay == false) ? Visibility.Collapsed : Visibility.Visible; } }

        /// <summary>
        /// Copies c into a new item so edits stay separate until Save. If the original has no
        /// binary the error starts as NoData, which keeps Save disabled until a file loads
        /// successfully.
        /// </summary>
        public EditCustomApplicationWindowViewModel(CustomApplicationManager.CustomApplication c, CustomApplicationManager.CustomApplication.CoreType mode)
        {
            IsEdited            = false;
            originalItem        = c;
            Item                = new CustomApplicationManager.CustomApplication();
            Item.UpdateFrom(c, false);
            UpdateErrorState(ErrorType.None);
            this.mode = mode;

            if(!originalItem.HasData)
            {
                UpdateErrorState(ErrorType.NoData);
            }
        }

        /// <summary>
        /// The replace prompt depends on whether the original item has a binary, not the working
        /// copy. Cancelling the prompt or the file dialog changes nothing.
        /// </summary>
        private void ChangeContentDo()
        {
            /* First confirm we want to do this, if they have an application already selected */
            if(originalItem.HasData)
            {
                if (PMsgBox.Show("An application binary is already associated with this item. If you continue, the previous application will be removed. Continue?",
                    "Application Already Associated", PMsgBox.Icon.Information, PMsgBox.Buttons.OKCancel) != PMsgBox.DialogResult.OK)
                {
                    return;
                }
            }

            var ofd = new OpenFileDialog { Filter = "PVSG custom applications" + "|*.pvsgapp" };
            if (ofd.ShowDialog() == true)
            {
                // The overlay is shown before the task starts and hidden at the end of the task,
                // whatever the result.
                SetLoadingOverlay(true);
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    // Success keeps the chosen file name and clears the error. Every other result
                    // clears the file name. IncorrectType and BadFileExtension share one message,
                    // and any result not listed falls to InvalidApp.
                    switch (Item.LoadFile(ofd.FileName, mode))
                    {
                        case CustomApplicationManager.CustomApplication.FileLoadResult.Success:
                            Item.OriginalFileName = Path.GetFileName(ofd.FileName);
                            UpdateErrorState(ErrorType.None);
                            break;

                        case CustomApplicationManager.CustomApplication.FileLoadResult.IncorrectType:
                        case CustomApplicationManager.CustomApplication.FileLoadResult.BadFileExtension:
                            Item.OriginalFileName = string.Empty;
                            UpdateErrorState(ErrorType.IncorrectAppType);
                            break;

                        case CustomApplicationManager.CustomApplication.FileLoadResult.BadCertificateChain:
                            Item.OriginalFileName = string.Empty;
                            UpdateErrorState(ErrorType.BadCertificateChain);
                            break;

                        case CustomApplicationManager.CustomApplication.FileLoadResult.StructureError:
                            Item.OriginalFileName = string.Empty;
                            UpdateErrorState(ErrorType.AppCorrupt);
                            break;

                        case CustomApplicationManager.CustomApplication.FileLoadResult.SigningError:
                            Item.OriginalFileName = string.Empty;
                            UpdateErrorState(ErrorType.AppSigningError);
                            break;

                        default:
                            Item.OriginalFileName = string.Empty;
                            UpdateErrorState(ErrorType.InvalidApp);
                            break;
                    }

                    // Lets bindings reread the fields that LoadFile changed on the working copy.
                    OnPropertyChanged("Item");
                    SetLoadingOverlay(false);
                });
            }
        }

        /// <summary>
        /// Closes the window passed as the command parameter; the original item stays as it was.
        /// </summary>
        private void CancelDo(object param)
        {
            if (param is Window)
            {
                (param as Window).Close();
            }
        }   

        /// <summary>
        /// The second UpdateFrom argument is true only when the working copy holds a binary.
        /// </summary>
        private void SaveDo(object param)
        {
            if(Item.HasData == true)
            {
                originalItem.UpdateFrom(Item, true);
            }
            else
            {
                originalItem.UpdateFrom(Item, false);
            }

            originalItem.EditedBy = Environment.UserName;
            // Stored as DateTime ticks in local time, in 100-nanosecond units.
            originalItem.EditedOn = System.DateTime.Now.Ticks;
            IsEdited = true;
            if (param is Window)
            {
                (param as Window).Close();
            }
        }

        private ICommand save;
        /// <summary>
        /// Built on first read and reused. It can always execute, so enablement comes only from the
        /// SaveButtonEnabled binding.
        /// </summary>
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

        private ICommand changeContent;
        /// <summary>
        /// The command parameter is ignored here, unlike Save and Cancel.
        /// </summary>
        public ICommand ChangeContent
        {
            get
            {
                if (changeContent == null)
                {
                    changeContent = new RelayCommand(param => ChangeContentDo(),
                        param => true);
                }

                return changeContent;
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
