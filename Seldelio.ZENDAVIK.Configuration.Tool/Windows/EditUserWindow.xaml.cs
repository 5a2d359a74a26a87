/*
 * Edits a user account in a dialog whose view model is built from the mode and the account. The
 * caller reads IsEdited afterwards, and focus changes of the password field are passed to the view
 * model.
 */
using System.Windows;
using System.Windows.Controls;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.ViewModel;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.Windows
{
    /// <summary>
    /// Interaction logic for EditUserWindow.xaml
    /// </summary>
    public partial class EditUserWindow : SeldelioWindow
    {
        EditUserWindowViewModel vm;

        public EditUserWindow(EditUserWindowViewModel.Mode mode, UserAccount user)
        {
            vm = new EditUserWindowViewModel(mode, user);
            this.DataContext = vm;
            InitializeComponent();
        }

        public bool IsEdited
        {
            get { return vm.IsEdited; }
        }

        /// <summary>
        /// The password requirements are shown while the password field has focus.
        /// </summary>
        private void OnPasswordGotFocus(object sender, RoutedEventArgs e)
        {
            vm.PasswordFocusChanged(true);
        }

        /// <summary>
        /// Passing false here closes the pair opened by the got-focus handler; without it the view
        /// model would still treat the field as focused.
        /// </summary>
        private void OnPasswordLostFocus(object sender, RoutedEventArgs e)
        {
            vm.PasswordFocusChanged(false);
        }
    }
}
