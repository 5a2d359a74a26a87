using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors
{
    using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels;
    using Seldelio.ZENDAVIK.Configuration.Tool.Data;

	/// <summary>
	/// Interaction logic for IOManagementEditor.xaml
	/// </summary>
	public partial class IOManagementEditor : UserControl, IConfigurationEditor
	{
		private IOManagementConfigurationViewModel vm;

		public IOManagementEditor()
		{
			vm = new IOManagementConfigurationViewModel();
			this.DataContext = vm;
			InitializeComponent();
		}

        /// <summary>
        /// Allows editor to refresh if data needs to be updated.
        /// </summary>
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
        }
        /// <summary>
        /// Any committed binding edit marks the configuration as changed.
        /// </summary>
        private void OnBindingSourceUpdated(object sender, DataTransferEventArgs e)
        {
            DataManager.OnDataItemEdited();
        }

        /// <summary>
        /// This editor always reports a valid configuration.
        /// </summary>
        public bool CheckConfiguration()
        {
            return true;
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
        /// Each time the editor takes focus, the view model re-runs its CAN logging enabled
        /// handling so dependent state stays current.
        /// </summary>
        public void AcceptVisualFocus()
        {
            vm.CANLoggingEnabledChanged();
        }
    }
}
