/*
 * Hosts the storage administration editor, whose view model receives this control's Dispatcher at
 * construction. Pie-chart hover events are passed to the view model by piece name. Refresh goes to
 * the view model, validation always succeeds, and binding write-backs are reported to DataManager
 * as edits.
 */
using Microsoft.Win32;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using Seldelio.ZENDAVIK.WPF.Controls.PieChart;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors
{
    /// <summary>
    /// Interaction logic for StorageAdministrator.xaml
    /// </summary>
    public partial class StorageAdministrator : UserControl, IConfigurationEditor
    {
        StorageAdministratorViewModel vm;
        public StorageAdministrator()
        {
            // The view model is created with this control's Dispatcher before anything else, so
            // the dispatcher is available to it from the start.
            vm = new StorageAdministratorViewModel(this.Dispatcher);                                    
            this.InitializeComponent();
            // Unlike the other editors, the DataContext is set after InitializeComponent; bindings
            // created during loading are re-evaluated once the context arrives.
            this.DataContext = vm;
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
            
            // This editor adds no validation and always reports the configuration as valid.
            return true;
        }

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



        /// <summary>
        /// The pie piece's name is passed through unchanged, so the view model must recognise the
        /// names the chart uses.
        /// </summary>
        private void OnPiePieceMouseOver(string pieceName)
        {
            vm.OnPiePieceMouseOver(pieceName);
        }

        private void OnPiePieceMouseLeave(string pieceName)
        {
            vm.OnPiePieceMouseLeave(pieceName);
        }
    }
}
