/*
 * Hosts the module manager settings editor. Each IConfigurationEditor call that carries work
 * (refresh, connection state, validation) is handed to a view model created from the driver
 * client, which is also the binding source. Edits written back through bindings are reported to
 * DataManager.
 */
using Microsoft.Win32;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors
{
    /// <summary>
    /// Interaction logic for ModuleManagerSettings.xaml
    /// </summary>
    public partial class ModuleManagerSettings : UserControl, IConfigurationEditor
    {
        ModuleManagerSettingsViewModel vm;


        public ModuleManagerSettings(XAPIClient vsgClient)
        {     
            vm = new ModuleManagerSettingsViewModel(vsgClient);           
            // The DataContext is set before InitializeComponent, so bindings resolve against the
            // view model as soon as the XAML is loaded.
            DataContext = vm;
            InitializeComponent();
        }

        public void UpdateView()
        {
            vm.UpdateView();
        }

        public void TargetConnectionStateChanged(bool connected)
        {
            // Connection changes are passed on so the view model can react to the target appearing
            // or disappearing.
            vm.TargetConnectionStateChanged(connected);
        }

        public bool CheckConfiguration()
        {
            // The result of validation comes entirely from the view model's ValidateAll.
            return vm.ValidateAll();
        }

        /// <summary>
        /// This runs only for bindings that have NotifyOnSourceUpdated set, after a value reaches
        /// the view model.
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
