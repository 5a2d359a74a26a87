/*
 * Hosts the version information editor over a view model that needs no driver client. Only refresh
 * reaches the view model. Validation always succeeds and connection changes are ignored. Binding
 * write-backs are still reported to DataManager as edits.
 */
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors
{
    /// <summary>
    /// Interaction logic for VersionInfoEditor.xaml
    /// </summary>
    public partial class VersionInfoEditor : UserControl, IConfigurationEditor
    {
        VersionInfoEditorViewModel vm;
        public VersionInfoEditor()
        {
            vm = new VersionInfoEditorViewModel();
            // Assigning the DataContext before InitializeComponent means the XAML bindings read
            // from the view model from the start.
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
            // This editor adds no validation, so it never blocks a configuration check.
            return true;
        }

        /// <summary>
        /// This fires only for bindings with NotifyOnSourceUpdated set.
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
