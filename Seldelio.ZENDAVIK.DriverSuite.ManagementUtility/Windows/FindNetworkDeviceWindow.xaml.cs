using System;
using System.Collections.Generic;
using System.Windows;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.ViewModels;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.Windows
{
    /// <summary>
    /// Connects the driver to a device on the network, found by discovery or by address, and
    /// joins the device's wireless network first where needed.
    /// </summary>
    public partial class FindNetworkDeviceWindow : SeldelioWindow
    {
        private FindNetworkDeviceWindowViewModel vm;

        public FindNetworkDeviceWindow(XAPIClient zendavikClient)
        {
            InitializeComponent();

            // The key is read on demand through a callback because PasswordBox.Password cannot be
            // bound.
            vm = new FindNetworkDeviceWindowViewModel(zendavikClient, GetWirelessNetworkKey, ShowUIMessage, CloseWindow);
            // Each selector offers only these values, in this order.
            ConnectionTypeSelector.ItemsSource = new List<FindNetworkDeviceWindowViewModel.ConnectionType> { FindNetworkDeviceWindowViewModel.ConnectionType.Ethernet, FindNetworkDeviceWindowViewModel.ConnectionType.Wireless };
            AlreadyConnectedSelector.ItemsSource = new List<FindNetworkDeviceWindowViewModel.ConvertibleBool> { FindNetworkDeviceWindowViewModel.ConvertibleBool.Yes, FindNetworkDeviceWindowViewModel.ConvertibleBool.No };
            FindModeSelector.ItemsSource = new List<FindNetworkDeviceWindowViewModel.DiscoveryMode> { FindNetworkDeviceWindowViewModel.DiscoveryMode.Auto, FindNetworkDeviceWindowViewModel.DiscoveryMode.Manual };
            DataContext = vm;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Runs on Loaded rather than in the constructor, so the view model's start-up work
            // begins once the window exists.
            vm.OnLoad();
        }

        private void OnRescan(object sender, RoutedEventArgs e)
        {
            vm.FindAvailableWirelessNetworks(true);
        }

        private void OnDiscover(object sender, RoutedEventArgs e)
        {
            vm.Discover();
        }

        private void OnConnect(object sender, RoutedEventArgs e)
        {
            vm.Connect();
        }

        private string GetWirelessNetworkKey()
        {
            return WirelessKeyBox.Password;
        }

        /// <summary>
        /// The view model reports from pool threads, so messages are shown on the window's thread.
        /// </summary>
        private void ShowUIMessage(string msg, string title, PMsgBox.Icon icon, PMsgBox.Buttons buttons)
        {
            Dispatcher.Invoke(() => PMsgBox.Show(msg, title, icon, buttons));
        }

        private void CloseWindow()
        {
            // Close has to run on the window's thread, and the view model may call this from a
            // pool thread.
            Dispatcher.Invoke(() => Close());
        }
    }
}
