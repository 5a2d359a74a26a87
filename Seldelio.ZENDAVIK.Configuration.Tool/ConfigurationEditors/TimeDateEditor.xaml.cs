/*
 * Hosts the time and date editor over a view model that needs no driver client. Refresh and
 * validation go to the view model's UpdateView and CheckConfig, and connection changes are
 * ignored. Binding write-backs are reported to DataManager. Receiving visual focus runs the
 * configuration check as well.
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
    /// Interaction logic for TimeDateEditor.xaml
    /// </summary>
    public partial class TimeDateEditor : UserControl, IConfigurationEditor
    {
        TimeDateEditorViewModel vm;
        public TimeDateEditor()
        {
            vm = new TimeDateEditorViewModel();
            // Setting the DataContext before InitializeComponent lets the XAML bindings resolve
            // against the view model immediately.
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
            return vm.CheckConfig();
           
        }

        /// <summary>
        /// This fires only for bindings marked with NotifyOnSourceUpdated.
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
            // The bool result is discarded; the call only re-runs the check when the editor gains
            // focus.
            CheckConfiguration();
        }
    }
}
