/*
 * Hosts the software archive editor over a view model created without a driver client. Refresh and
 * validation go to the view model, and connection changes have no effect. Binding write-backs are
 * reported to DataManager as edits, and the clipboard and focus hooks do nothing in this editor.
 */
using Microsoft.Win32;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors
{
    /// <summary>
    /// Interaction logic for SoftwareArchiveManager.xaml
    /// </summary>
    public partial class SoftwareArchiveManager : UserControl, IConfigurationEditor
    {
        SoftwareArchiveManagerViewModel vm;
        public SoftwareArchiveManager()
        {
            vm = new SoftwareArchiveManagerViewModel();
            // The DataContext is assigned ahead of InitializeComponent, so bindings resolve
            // against the view model while the XAML loads.
            DataContext = vm;
            InitializeComponent();
        }

        public void UpdateView()
        {
            vm.UpdateView();
        }

        public void TargetConnectionStateChanged(bool connected)
        {
            
        }

        public bool CheckConfiguration()
        {
            // Validity comes entirely from ValidateAll in the view model.
            return vm.ValidateAll();
        }

        /// <summary>
        /// This is reached only from bindings with NotifyOnSourceUpdated set, after the new value
        /// is in the view model.
        /// </summary>
        private void OnBindingSourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            DataManager.OnDataItemEdited();     
        }

        public void HandleCopyCommand()
        {
        }

        public void HandlePasteCommand()
        {
        }

        public void HandleDeleteCommand()
        {
        }

        public void HandleSelectAllCommand()
        {

        }

        public void AcceptVisualFocus()
        {
            
        }
    }
}
