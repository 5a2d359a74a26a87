/*
 * Collects what a combined target package needs: a chosen software package file and a path for the
 * combined output. SelectTargetSoftwarePackage fills TargetSoftwarePackage from an open dialog and
 * announces the change, while Build asks for a save path and, only when one is chosen, stores it
 * and calls the close delegate supplied to the constructor.
 */
using Seldelio.ZENDAVIK.Support.Delegates;
using Microsoft.Win32;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ViewModel
{
    public class BuildCombinedTargetPackageWindowViewModel : INotifyPropertyChanged
    {
        GenericProxyFunctionDelegate CloseWindowProxy;

        public bool ForceConfigOverwrite { get; set; }
        public string TargetSoftwarePackage { get; set; }

        /// <summary>
        /// A plain field, never announced to the view, that holds an empty string whenever no save
        /// path was chosen.
        /// </summary>
        public string CombinedPackagePath;

        public BuildCombinedTargetPackageWindowViewModel(GenericProxyFunctionDelegate closeWindow)
        {
            CloseWindowProxy = closeWindow;
            ForceConfigOverwrite = false;
            TargetSoftwarePackage = string.Empty;
            CombinedPackagePath = string.Empty;
        }

        public void SelectTargetSoftwarePackage()
        {
            OpenFileDialog fileOpenDialog = new OpenFileDialog();
            fileOpenDialog.Filter = "PVSG software files|*.pvsgs";

            // ShowDialog returns a nullable bool, so comparing with true treats both a cancel and
            // a null result as no selection.
            if (fileOpenDialog.ShowDialog() == true)
            {
                TargetSoftwarePackage = fileOpenDialog.FileName;
            }
            else
            {
                // Cancelling clears any earlier selection rather than keeping it.
                TargetSoftwarePackage = string.Empty;
            }

            OnPropertyChanged(nameof(TargetSoftwarePackage));
        }


        public void Build()
        {
            SaveFileDialog fileSaveDialog = new SaveFileDialog();
            fileSaveDialog.Filter = "PVSG combined files|*.pvsgx";

            if (fileSaveDialog.ShowDialog() == true)
            {
                CombinedPackagePath = fileSaveDialog.FileName;
                // The window is closed only once CombinedPackagePath holds the chosen path.
                CloseWindowProxy();
            }
            else
            {
                CombinedPackagePath = string.Empty;
            }
        } 

        public event PropertyChangedEventHandler PropertyChanged;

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

        protected void OnPropertyChanged([CallerMemberName]string caller = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(caller));
            }
        }
    }
}
