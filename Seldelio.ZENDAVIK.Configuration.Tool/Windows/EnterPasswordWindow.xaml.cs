using System.Windows;
using Seldelio.ZENDAVIK.Configuration.Tool.ViewModel;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.Windows
{
    /// <summary>
    /// Asks for a password and checks it through the delegate it is given.
    /// </summary>
    public partial class EnterPasswordWindow : SeldelioWindow
    {
        private EnterPasswordWindowViewModel vm;

        private VerifyPasswordDelegate ValidatePassword;

        public EnterPasswordWindow(string title, VerifyPasswordDelegate validatePassword)
        {
            ValidatePassword = validatePassword;
            vm = new EnterPasswordWindowViewModel(title, ClearPasswordBox, LocalValidatePassword, CloseWindow);
            DataContext = vm;
            InitializeComponent();
            pwdPassword.Focus();
        }

        private void CloseWindow()
        {
            // The view model's timer calls this from a worker thread.
            Dispatcher.Invoke(() =>
            {
                Close();
            });
        }

        private bool LocalValidatePassword(string password)
        {
            return ValidatePassword(password);
        }

        /// <summary>
        /// Clears and focuses the password box.
        /// </summary>
        private void ClearPasswordBox(bool empty = false)
        {
            if (empty) pwdPassword.Clear();
            pwdPassword.Focus();
            pwdPassword.SelectAll();
        }

        public bool IsAuthenticated()
        {
            return vm.IsAuthenticated();
        }

        private void clkEnter(object sender, RoutedEventArgs e)
        {
            vm.UnlockMenu(pwdPassword.Password);
        }
    }
}
