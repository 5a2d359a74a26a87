/*
 * Hosts the network configuration editor around a view model that needs no driver client. Refresh
 * and validation go to the view model, and connection changes are ignored. Each binding write-back
 * is reported to DataManager and then re-runs the configuration check, so the check follows every
 * edit.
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
    /// Interaction logic for NetworkConfigurationEditor.xaml
    /// </summary>
    public partial class NetworkConfigurationEditor : UserControl, IConfigurationEditor
    {
        NetworkConfigurationEditorViewModel vm;
        public NetworkConfigurationEditor()
        {
            vm = new NetworkConfigurationEditorViewModel();
            // The view model becomes the DataContext before InitializeComponent, so the XAML
            // bindings find it immediately.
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
            // Validity is the result of the view model's CheckConfig.
            return vm.CheckConfig();
        }

        /// <summary>
        /// This fires only for bindings with NotifyOnSourceUpdated set.
        /// </summary>
        private void OnBindingSourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        { 
            DataManager.OnDataItemEdited();
            // The value returned by CheckConfig is not used here; the call only re-runs the check
            // after each edit.
            vm.CheckConfig();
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
