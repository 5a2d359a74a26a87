using System.Windows;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.ViewModels;
using Seldelio.ZENDAVIK.Tools.Licensing;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.Windows
{
    /// <summary>
    /// Shows a tool's licence challenge and installs the response the user pastes in.
    /// </summary>
    public partial class EditLicenseWindow : SeldelioWindow
    {
        private EditLicenseWindowViewModel vm;

        public EditLicenseWindow(ILicenceProviderInterface licence)
        {
            InitializeComponent();
            vm = new EditLicenseWindowViewModel(licence);
            DataContext = vm;
        }

        /// <summary>
        /// Setting the response starts the install.
        /// </summary>
        private void OnInstall(object sender, RoutedEventArgs e)
        {
            vm.ResponseCode = ResponseBox.Text;
        }
    }
}
