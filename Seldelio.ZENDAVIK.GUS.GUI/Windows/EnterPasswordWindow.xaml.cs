/*
 * Password dialog window that forwards the Enter click to EnterPasswordWindowViewModel and gives
 * the view model the window's actions: clearing the box, checking the password through the
 * caller's delegate, and closing. After ShowDialog returns, the caller reads the typed text
 * through GetPassword and the outcome through IsAuthenticated.
 */
using System.Windows;
using System.Windows.Controls;
using Seldelio.ZENDAVIK.WPF.Controls;
using Seldelio.ZENDAVIK.GUS.GUI.ViewModels;
using System.Security.Permissions;

namespace Seldelio.ZENDAVIK.GUS.GUI.Windows
{
    using Support.Delegates;
    using Backend;
    using Support.Types;

    /// <summary>
    /// The passkey entry window for when a package is password-protected.
    /// </summary>
    public partial class EnterPasswordWindow : SeldelioWindow
    {
        private EnterPasswordWindowViewModel vm;

        private VerifyPasswordDelegate ValidatePassword;

        public EnterPasswordWindow(string title, VerifyPasswordDelegate validatePassword)
        {
            ValidatePassword = validatePassword;
            // Created before InitializeComponent so the data context exists when the XAML bindings
            // are set up.
            vm = new EnterPasswordWindowViewModel(title, ClearPasswordBox, LocalValidatePassword, CloseWindow);
            DataContext = vm;
            InitializeComponent();
            pwdPassword.Focus();
        }

        private void CloseWindow()
        {
            // Dispatcher.Invoke is needed because the view model calls this from its timer thread.
            Dispatcher.Invoke(() =>
            {
                Close();
            });
        }

        private bool LocalValidatePassword(string password)
        {
            return ValidatePassword(password);
        }

        internal string GetPassword()
        {
            return pwdPassword.Password;
        }

        /// <summary>
        /// Clears and focuses the contents of the password box for improved usability.
        /// </summary>
        private void ClearPasswordBox(bool empty = false)
        {
            // Without empty set, the text is kept but selected, so typing replaces it.
            if(empty) pwdPassword.Clear(); // Clear visually.
            pwdPassword.Focus(); // Place cursor here for faster login re-entry.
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
