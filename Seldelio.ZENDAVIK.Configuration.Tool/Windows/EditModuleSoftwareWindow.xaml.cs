/*
 * Shows one software archive item for editing through a view model made from it; after the dialog
 * closes, the caller reads IsEdited, which simply forwards the view model's flag.
 */
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.ViewModel;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.Windows
{
    /// <summary>
    /// Interaction logic for EditModuleSoftwareWindow.xaml
    /// </summary>
    public partial class EditModuleSoftwareWindow : SeldelioWindow
    {
        EditModuleSoftwareWindowViewModel vm;

        public EditModuleSoftwareWindow(SoftwareArchive.SoftwareItem item)
        {
            vm = new EditModuleSoftwareWindowViewModel(item);
            this.DataContext = vm;
            InitializeComponent();
        }

        public bool IsEdited
        {
            get { return vm.IsEdited; }
        }
    }
}
