/*
 * Dialog for editing a custom application in the given core-type mode. The view model created in
 * the constructor holds the state, and IsEdited lets the opener read its edited flag.
 */
using System.Windows;
using System.Windows.Controls;
using Seldelio.ZENDAVIK.Config;
using static Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types.CustomApplicationManager;
using Seldelio.ZENDAVIK.Configuration.Tool.ViewModel;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.Windows
{
    /// <summary>
    /// Interaction logic for EditCustomApplicationWindow.xaml
    /// </summary>
    public partial class EditCustomApplicationWindow : SeldelioWindow
    {
        EditCustomApplicationWindowViewModel vm;

        public EditCustomApplicationWindow( CustomApplication c, CustomApplication.CoreType mode )
        {
            vm = new EditCustomApplicationWindowViewModel( c, mode );
            this.DataContext = vm;
            InitializeComponent();
        }
        /// <summary>
        /// Read by the code that opened the dialog.
        /// </summary>
        public bool IsEdited
        {
            get { return vm.IsEdited; }
        }
    }
}
