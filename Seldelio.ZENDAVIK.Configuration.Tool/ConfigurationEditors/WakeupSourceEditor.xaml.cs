/*
 * Hosts the wakeup source editor over a view model that needs no driver client. Refresh is passed
 * to the view model, validation always succeeds and connection changes are ignored. Values written
 * back through bindings are reported to DataManager so the edit is recorded.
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
    /// Interaction logic for WakeupSourceEditor.xaml
    /// </summary>
    public partial class WakeupSourceEditor : UserControl, IConfigurationEditor
    {
        WakeupSourceEditorViewModel vm;
        public WakeupSourceEditor()
        {
            vm = new WakeupSourceEditorViewModel();
            // The view model becomes the DataContext before InitializeComponent, so bindings
            // created from the XAML resolve against it immediately.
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
            // The editor adds no validation of its own and always reports the configuration as
            // valid.
            return true;
        }

        /// <summary>
        /// WPF calls this only for bindings with NotifyOnSourceUpdated enabled, after the value has
        /// been written to the view model.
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
