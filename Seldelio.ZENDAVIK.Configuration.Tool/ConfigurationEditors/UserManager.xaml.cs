/*
 * Hosts the user management editor around a view model created from the driver client. Refresh and
 * validation are passed to the view model, and connection changes are not passed on. Values
 * written back through bindings are reported to DataManager as edits, and the clipboard and focus
 * hooks do nothing here.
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
    /// Interaction logic for UserManager.xaml
    /// </summary>
    public partial class UserManager : UserControl, IConfigurationEditor
    {
        UserManagerViewModel vm;


        public UserManager(XAPIClient vsgClient)
        {
            // The driver client is used only to construct the view model and is not kept by the
            // control.
            vm = new UserManagerViewModel(vsgClient);
            // The DataContext is in place before InitializeComponent, so bindings resolve against
            // the view model as soon as the XAML loads.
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
            // Validity is decided by the view model's ValidateAll.
            return vm.ValidateAll();
        }

        /// <summary>
        /// This is raised only for bindings with NotifyOnSourceUpdated set, once the value is in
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
