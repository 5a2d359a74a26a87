using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors
{
	using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels;
    using Seldelio.ZENDAVIK.Configuration.Tool.Data;
    using Seldelio.ZENDAVIK.DriverClient.XAPI;
    using static Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types.CustomApplicationManager;

	/// <summary>
	/// Interaction logic for CustomApplicationAdministrator.xaml
	/// </summary>
	public partial class CustomApplicationAdministrator : UserControl, IConfigurationEditor
	{
        private CustomApplicationAdministratorViewModel vm;

            /// <summary>
            /// vsgClient is accepted but not used here; only the core type mode reaches the view
            /// model.
            /// </summary>
            public CustomApplicationAdministrator(XAPIClient vsgClient, CustomApplication.CoreType mode)
		{
			vm = new CustomApplicationAdministratorViewModel(mode);
			// DataContext is assigned before InitializeComponent so the XAML bindings attach to
			// the view model.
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
        /// Verify that a valid configuration exists within the system.
        /// </summary>
        /// <returns>True if configuration is valid; otherwise false.</returns>
        public bool CheckConfiguration()
        {
            // Validity rests entirely on the view model; no visual validation errors are checked
            // here.
            return vm.ValidateAll();
        }

        /// <summary>
        /// Any committed binding edit marks the configuration as changed.
        /// </summary>
        private void OnBindingSourceUpdated(object sender, DataTransferEventArgs e)
        {
            DataManager.OnDataItemEdited();

        }

        /// <summary>
        /// This editor has no copy, paste, delete or select-all behaviour, so these command
        /// handlers do nothing.
        /// </summary>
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
