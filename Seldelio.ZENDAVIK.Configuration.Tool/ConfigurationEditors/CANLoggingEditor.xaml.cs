/*
 * Hosts the CAN logging settings page. The view model is created and set as the data context
 * before InitializeComponent so bindings resolve against it. View refresh and validation are
 * passed to the view model, and every binding update marks the configuration as edited. Copy,
 * paste, delete and select-all do nothing on this page, and neither do connection changes.
 */
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using System.Windows.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors
{
    /// <summary>
    /// Interaction logic for CANLoggingEditor.xaml
    /// </summary>
    public partial class CANLoggingEditor : UserControl, IConfigurationEditor
    {
        CANLoggingEditorViewModel vm;

        public CANLoggingEditor()
        {
            // Set before InitializeComponent so the XAML bindings find their source as soon as
            // they are built.
            vm = new CANLoggingEditorViewModel();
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
            return vm.ValidateAll();
        }

        /// <summary>
        /// Every edit in the page marks the configuration as changed.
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

        /// <summary>
        /// Gaining focus re-runs validation; the result is not used here, and the view model keeps
        /// whatever state ValidateAll sets.
        /// </summary>
        public void AcceptVisualFocus()
        {
            CheckConfiguration();
        }
    }
}
