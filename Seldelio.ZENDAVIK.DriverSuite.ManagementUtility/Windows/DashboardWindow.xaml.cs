using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.ViewModels;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.Windows
{
    /// <summary>
    /// The dashboard: the applet tabs, the bulletin bar, the dock and the tray icon that shows the
    /// dashboard's balloons.
    /// </summary>
    public partial class DashboardWindow : SeldelioWindow
    {
        private DashboardWindowViewModel vm;

        public DashboardWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds the view model and checks that this is the only instance and that the driver
        /// installation was found. On failure the user is told why and false is returned.
        /// </summary>
        public bool Initialise()
        {
            vm = new DashboardWindowViewModel(ShowTrayBalloon, ModifyWindowState, CloseTrayBalloon);

            if (vm.IsInstanceRunning())
            {
                PMsgBox.Show("Another instance of the Seldelio Vehicle System Gateway Dashboard is already running. You may only run a single instance of the Dashboard.", "Initialisation Failure", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                return false;
            }

            string failInfo;
            if (!vm.IsInitOkay(out failInfo))
            {
                PMsgBox.Show(failInfo, "Initialisation Failure", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                return false;
            }

            vm.PropertyChanged += OnViewModelPropertyChanged;
            DataContext = vm;

            // The command-line flags pick the first tab and the window state.
            if (CommandLineArgs.ShowSystemTab)
            {
                vm.Applets.First(a => a.TabHeader == "System").Command.Execute(null);
            }
            if (CommandLineArgs.ShowSettingsTab)
            {
                vm.Applets.First(a => a.TabHeader == "Settings").Command.Execute(null);
            }
            if (CommandLineArgs.OpenMaximized)
            {
                WindowState = WindowState.Maximized;
            }

            return true;
        }

        /// <summary>
        /// Runs after Show, so the window is drawn while the dashboard connects to the driver.
        /// </summary>
        public void FinishInit()
        {
            vm.FinishInit();
        }

        /// <summary>
        /// The dock has no hide animation here, so hiding completes as soon as it starts.
        /// </summary>
        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "DoDockAnimation" && !vm.DoDockAnimation)
            {
                vm.DockHideAnimationCompleted();
            }
        }

        private void ShowTrayBalloon(UIElement balloon, int? timeout)
        {
            TrayIcon.ShowCustomBalloon(balloon, PopupAnimation.Slide, timeout);
        }

        /// <summary>
        /// Called from the dashboard's timer thread too, so the balloon is closed on the window's
        /// thread.
        /// </summary>
        private void CloseTrayBalloon()
        {
            Dispatcher.Invoke(() => TrayIcon.CloseBalloon());
        }

        private void ModifyWindowState(bool show)
        {
            Dispatcher.Invoke(() =>
            {
                if (show)
                {
                    Show();
                    WindowState = WindowState.Normal;
                    Activate();
                }
                else
                {
                    Hide();
                }
            });
        }

        /// <summary>
        /// A minimised dashboard goes to the tray; the tray icon brings it back.
        /// </summary>
        private void OnStateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized && vm != null)
            {
                vm.setMainWindowState(false);
            }
        }

        private void OnClosed(object sender, EventArgs e)
        {
            TrayIcon.Dispose();
        }
    }
}
