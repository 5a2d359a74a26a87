using System;
using System.Windows;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.Windows
{
    /// <summary>
    /// Logs a user in to the device, or another user in place of the current one. The device
    /// answers through the client's UserLoginStateChanged event: the window closes once a user is
    /// logged in and reports a refused login.
    /// </summary>
    public partial class UserLoginWindow : SeldelioWindow
    {
        private XAPIClient zendavikClient;
        private bool loginSent;

        public UserLoginWindow(XAPIClient zendavikClient, bool switchUser)
        {
            InitializeComponent();

            this.zendavikClient = zendavikClient;
            Title = switchUser ? "Switch User" : "User Login";
            loginSent = false;

            this.zendavikClient.UserLoginStateChanged += OnUserLoginStateChanged;
        }

        private void OnLogin(object sender, RoutedEventArgs e)
        {
            loginSent = true;
            zendavikClient.UserLogin(UsernameBox.Text, PasswordBox.Password);
        }

        private void OnUserLoginStateChanged(XAPIUserLoginInfo userInfo)
        {
            if (!loginSent)
            {
                return;
            }

            Dispatcher.Invoke(() =>
            {
                if (userInfo != null && userInfo.IsUserLoggedIn)
                {
                    Close();
                }
                else
                {
                    loginSent = false;
                    PMsgBox.Show("The user name or password was not accepted.", "Login Failed", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                }
            });
        }

        private void OnClosed(object sender, EventArgs e)
        {
            zendavikClient.UserLoginStateChanged -= OnUserLoginStateChanged;
        }
    }
}
