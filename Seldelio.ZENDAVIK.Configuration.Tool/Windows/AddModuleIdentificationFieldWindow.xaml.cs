/*
 * Dialog for adding a module identification field. The constructor builds the view model from the
 * given extended fields and software identification format, and sets it as DataContext before
 * InitializeComponent so the XAML bindings find it when they are created.
 */
using System.Windows;
using System.Windows.Controls;
using static Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types.ModuleIdentity;
using Seldelio.ZENDAVIK.Configuration.Tool.ViewModel;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.Windows
{
    /// <summary>
    /// Interaction logic for AddModuleIdentificationFieldWindow.xaml
    /// </summary>
    public partial class AddModuleIdentificationFieldWindow : SeldelioWindow
    {
        AddModuleIdentificationFieldWindowViewModel vm;

        public AddModuleIdentificationFieldWindow( ExtendedFields e, SoftwareIdentificationFormat softFormat )
        {
            vm = new AddModuleIdentificationFieldWindowViewModel( e, softFormat );
            this.DataContext = vm;
            InitializeComponent();
        }
    }
}
