/*
 * Code-behind for the tool's main WPF window, which turns menu and button clicks into calls on a
 * MainWindowViewModel that it creates and sets as the DataContext. The constructor passes the view
 * model two callbacks, one to show an error box and one to close the window. Both run through the
 * application dispatcher. On load, system settings are read, the window is hidden in automatic
 * mode, and the view model's load step runs. Commands that write or send data first push the
 * focused TextBox's pending text into its binding. Closing either asks the user to confirm or goes
 * straight to cleanup, then ends the process with AutoRun.Result as the exit code.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.WPF.Controls;
using Seldelio.ZENDAVIK.Configuration.Tool.ViewModel;
using Seldelio.ZENDAVIK.Configuration;
using System.ComponentModel;

namespace Seldelio.ZENDAVIK.Configuration.Tool.Windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : SeldelioWindow
    {
        /// <summary>
        /// Assigned once in the constructor; every handler below delegates its work to it.
        /// </summary>
        MainWindowViewModel vm;
        /// <summary>
        /// True only while SendConfigurationToTarget is running, so a second click during that call
        /// skips both the prompt and the send.
        /// </summary>
        private bool sendingConfiguration = false;

        public MainWindow()
        {
            // Both callbacks marshal through the dispatcher, so the view model may call them from
            // a thread other than the UI thread.
            vm = new MainWindowViewModel(ShowFatalError, this.AppShutdown);
            this.DataContext = vm;
            this.CanMaximise = true;
            RecalculateTrayWidth();

            /* Note that the init for the driver and drive API calls are combined into this single XAPISystemInfo class */
            XAPISystemInfo.Init();

            InitializeComponent();
        }

        /// <summary>
        /// Recieves error and title, and displays a custom MessageBox.
        /// </summary>
        /// <param name="error">Error to be Recieved</param>
        /// <param name="title">Title to be Recieved</param>
        private void ShowFatalError(string error, string title)
        {
            // Invoke is synchronous, so the caller waits until the user dismisses the message box.
            App.Current.Dispatcher.Invoke((Action)(() =>
            {
                PMsgBox.Show(error,
                     title,
                     PMsgBox.Icon.Warning,
                     PMsgBox.Buttons.OK);
            }));
        }

        private void AppShutdown()
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                this.Close();
            }
            ));
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Reloads Theme Data on loading MainWindow
            (Application.Current as App).InitThemeManager();
            vm.ReadSystemSettings();
            // Settings are read before this check, and OnLoad runs after the window is hidden.
            if (AutoRun.RunAutomatically)
            {
                Hide(); //Hide the dialog in automatic mode
            }
            vm.OnLoad();
        }

        private void clkSaveConfig(object sender, RoutedEventArgs e)
        {
            // A TextBox Text binding normally updates its source only when focus is lost. A menu
            // click can leave focus in the box, so without this push a just-typed value would be
            // missing from the save.
            this.ForceBindingUpdate();
            vm.SaveConfig();
        }

        private void clkLoadConfig(object sender, RoutedEventArgs e)
        {
            vm.LoadConfig();
            vm.UpdateVariantManagerUIOnLoadConfig();
        }

        private void clkSaveConfigAs(object sender, RoutedEventArgs e)
        {
            this.ForceBindingUpdate();
            vm.SaveConfigAs(false);
        }

        private void clkNewConfig(object sender, RoutedEventArgs e)
        {
            vm.NewConfig(false);
        }

        private void clkExit(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void clkTargetConnect(object sender, RoutedEventArgs e)
        {
            vm.ConnectToDriver(true);
        }

        private void ForceBindingUpdate()
        {
            var focusedControl = FocusManager.GetFocusedElement(this);
            // Only a focused TextBox is updated; any other focused control is left as it is.
            if(focusedControl != null && focusedControl is TextBox)
                (focusedControl as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        private void clkSendConfig(object sender, RoutedEventArgs e)
        {
            // The && short-circuits, so while a send is in progress no confirmation prompt
            // appears.
            if (!this.sendingConfiguration && PMsgBox.Show("Are you sure you want to send the configuration to the target?",
                "Send Configuration", PMsgBox.Icon.Information, PMsgBox.Buttons.YesNo) == PMsgBox.DialogResult.Yes)
            {
                this.ForceBindingUpdate();
                this.sendingConfiguration = true;
                this.vm.SendConfigurationToTarget();
                this.sendingConfiguration = false;
            }
        }

        private void clkAbout(object sender, RoutedEventArgs e)
        {
            vm.ShowAboutWindow();
        }

        private void clkCANExample(object sender, RoutedEventArgs e)
        {
            // Process.Start is given the path string from XAPISystemInfo and opens it as a
            // separate process.
            Process.Start(XAPISystemInfo.CANFilterExample);
        }

        private void clkFaultExample(object sender, RoutedEventArgs e)
        {
            Process.Start(XAPISystemInfo.FaultLogExample);
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // The prompt appears only when the view model reports that closing is unsafe and the
            // tool is not in automatic mode. Automatic runs always skip to the cleanup branch.
            if (!vm.CanCloseSafely() && !AutoRun.RunAutomatically)
            {
                if (PMsgBox.Show("Are you sure you wish to close the application? Any unsaved changes to the current configuration will be lost.",
                  "Closing", PMsgBox.Icon.Question, PMsgBox.Buttons.YesNo) ==
                      PMsgBox.DialogResult.Yes)
                {
                    // handle clean up of XAPI or vm stuff or whatever here before shutdown
                    vm.WindowClosing();
                    // Environment.Exit ends the whole process at once, with AutoRun.Result
                    // converted to the exit code, so nothing after this line runs.
                    System.Environment.Exit((int)AutoRun.Result);
                }
                else
                {
                    // Cancelling the Closing event keeps the window open along with the current
                    // configuration.
                    e.Cancel = true;
                }
            }
            else
            {
                vm.WindowClosing();
                System.Environment.Exit((int)AutoRun.Result);
            }
        }

        private void clkBuildCombinedTargetPackage(object sender, RoutedEventArgs e)
        {
            vm.BuildCombinedTargetPackage();
        }

        private void clkExportReport(object sender, RoutedEventArgs e)
        {
            vm.ExportConfigReport();
        }

        private void clkEditPasswords(object sender, RoutedEventArgs e)
        {
            vm.EditPasswords();
        }

        private void clkEditLicense(object sender, RoutedEventArgs e)
        {
            vm.EditLicense();
        }

        private void clkReadConfig(object sender, RoutedEventArgs e)
        {
            vm.ReadTargetConfig();
        }

        private void OnGotFocus(object sender, RoutedEventArgs e)
        {
            
        }

        private void OnGotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // Marks the routed event as handled, so later handlers that do not request handled
            // events skip it.
            e.Handled = true;
        }
    }
}
