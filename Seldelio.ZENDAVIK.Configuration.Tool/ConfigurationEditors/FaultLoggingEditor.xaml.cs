/*
 * Thin view over a FaultLoggingEditorViewModel built from the XAPI client. Refresh, connection
 * changes and validation are all handed to the view model. Every bound edit is reported to
 * DataManager. Copy, paste, delete and select-all do nothing, and gaining visual focus makes the
 * view model check the fault-log configuration.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors
{
	using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels;
    using Seldelio.ZENDAVIK.Configuration.Tool.Data;
    using Seldelio.ZENDAVIK.DriverClient.XAPI;

    /// <summary>
    /// Interaction logic for FaultLoggingEditor.xaml
    /// </summary>
    public partial class FaultLoggingEditor : UserControl, IConfigurationEditor
	{
		private FaultLoggingEditorViewModel vm;

		public FaultLoggingEditor(XAPIClient vsgClient)
		{
			// The view model is assigned as DataContext before InitializeComponent, so XAML
			// bindings resolve against it on load.
			vm = new FaultLoggingEditorViewModel(vsgClient);
			this.DataContext = vm;
			InitializeComponent();
		}

		public void UpdateView()
		{
			vm.UpdateView();
		}

        /// <summary>
        /// Allows editor to take action if connection state changes while it is active.
        /// </summary>
        /// <param name="connected"></param> True if the target has transitioned to connected.
        public void TargetConnectionStateChanged(bool connected)
        {
            // Unlike most sibling editors, this one forwards connection changes to its view model.
            vm.TargetConnectionStateChanged(connected);
        }


        public bool CheckConfiguration()
        {
            return vm.ValidateAll();
        }

        private void OnBindingSourceUpdated(object sender, DataTransferEventArgs e)
        {
            // Marks the configuration data as edited whenever a binding writes to its source.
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
            // Re-checks the fault-log configuration each time the editor receives visual focus.
            vm.CheckFaultLogsConfiguration();
        }
    }
}
