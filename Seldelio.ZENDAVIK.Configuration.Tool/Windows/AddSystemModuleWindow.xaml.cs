/*
 * Dialog for adding a system module. All its state lives in a view model that the constructor
 * creates and sets as DataContext before InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using Seldelio.ZENDAVIK.Config;
using static Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types.ModuleIdentity;
using Seldelio.ZENDAVIK.Configuration.Tool.ViewModel;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.Windows
{
    /// <summary>
    /// Interaction logic for AddSystemModuleWindow.xaml
    /// </summary>
    public partial class AddSystemModuleWindow : SeldelioWindow
    {
        AddSystemModuleWindowViewModel vm;

        public AddSystemModuleWindow()
        {
            vm = new AddSystemModuleWindowViewModel();
            this.DataContext = vm;
            InitializeComponent();
        }

        /// <summary>
        /// Exposes the view model's edited flag to the code that opened the dialog.
        /// </summary>
        public bool IsEdited
        {
            get { return vm.IsEdited; }
        }
    }
}
