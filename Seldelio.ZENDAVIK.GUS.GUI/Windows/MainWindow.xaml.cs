using System.Windows;
using System.Windows.Controls;
using Seldelio.ZENDAVIK.WPF.Controls;
using Seldelio.ZENDAVIK.GUS.GUI.ViewModels;
using System.ComponentModel;
using System.Threading;
using Seldelio.ZENDAVIK.GUS.Backend;
using System.Threading.Tasks;

namespace Seldelio.ZENDAVIK.GUS.GUI.Windows
{
    using Support.Types;
    using Support.Delegates;

    /// <summary>
    /// The main window of the GUS.
    /// </summary>
    public partial class MainWindow : SeldelioWindow
    {
        public delegate void LoadingCompleteDelegate();
        public event LoadingCompleteDelegate LoadingComplete;

        private MainWindowViewModel vm;
        // Set once the view model has asked the application to shut down, so the closing that
        // follows does not ask the user again.
        private bool shutdownRequested;

        public MainWindow()
        {
            // The view model calls back through these delegates, possibly from worker threads, so
            // the UI callbacks go through the Dispatcher.
            vm = new MainWindowViewModel(DoPostLoad, ObtainPackagePassword, ShowPackageOpenFailure, AnnounceOperationState, RequestManualReset, ShutdownApplication);
            DataContext = vm;
            this.Closing += WindowClosing;
            InitializeComponent();
        }

        public void AutoRunOperation()
        {
            // Runs on a thread-pool thread after a 2000 ms delay, and this method returns at once.
            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(2000);
                vm.AutoRunOperation();
            });
        }

        public void PostSplashProcessing()
        {
            vm.PostInitLoad();
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // In automatic mode, closing is not confirmed and vm.AppShutdown is not called here.
            if(!AutoRun.RunAutomatically && !shutdownRequested)
            {
                switch(PMsgBox.Show("Are you sure you want to close the Seldelio Vehicle System Gateway Update Suite?", "Application Close", PMsgBox.Icon.Question, PMsgBox.Buttons.YesNo))
                {
                    case PMsgBox.DialogResult.Yes:
                        vm.AppShutdown();
                        break;

                    default:
                        // Any answer other than Yes keeps the window open.
                        e.Cancel = true;
                        break;
                }
            }
        }

        // Used to push new load progress values to listeners.
        internal event MainWindowViewModel.ProgramLoadStateChangedDelegate ProgramLoadStateChanged;
        private void HandleProgramLoadStateChangedEvent(int percentageComplete)
        {
            if (ProgramLoadStateChanged != null)
                ProgramLoadStateChanged(percentageComplete);
        }

        private void RequestManualReset()
        {            
            Dispatcher.Invoke(() => 
            {                
                PMsgBox.Show("Please ensure any hardware update mechanisms are deactivated and reset the device.", "Reset Target", PMsgBox.Icon.Question, PMsgBox.Buttons.OK);             
            });            
        }

        /// <summary>
        /// Announces the result of an operation success or failure, or package re-install success or failure. Thread-safe.
        /// </summary>
        private void AnnounceOperationState(string msg, bool success)
        {
            Dispatcher.Invoke(() =>
            {
                PMsgBox.Show(msg, "Operation " + (success ? "success" : "failure"), success ? PMsgBox.Icon.Information : PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
            });
        }

        /// <summary>
        /// Request the password for an input package.
        /// </summary>
        private string ObtainPackagePassword(VerifyPasswordDelegate verify, out bool present)
        {
            // present is false when the dialog closed without a verified password, so a
            // cancelled dialog is not reported as a bad password.
            string password = string.Empty;
            bool verified = false;

            // Invoke blocks the calling thread until the modal dialog closes.
            Dispatcher.Invoke(() =>
            {
                EnterPasswordWindow dialog = new EnterPasswordWindow("The package requires a password...", verify);
                dialog.ShowDialog();
                password = dialog.GetPassword();
                verified = dialog.IsAuthenticated();
            });
            present = verified;

            return password;
        }

        /// <summary>
        /// Main pre-show initialisation.
        /// </summary>
        public void Initialise()
        {
            vm.Initialise();
        }

        /// <summary>
        /// Called by the ViewModel when the PostInitLoad delegate is called.
        /// </summary>
        private void DoPostLoad()
        {
            // Pass on the event.
            if (LoadingComplete != null)
                LoadingComplete();
        }

        private void ShutdownApplication(int exitCode)
        {
            // Any exception while shutting down is ignored, so callers on worker threads are not
            // interrupted.
            try
            {
                Dispatcher.Invoke(() => {
                    shutdownRequested = true;
                    Application.Current.Shutdown(exitCode);
                });
            }
            catch { }
        }

        /// <summary>
        /// Reports a package open failure, or sets the exit code and shuts down when running automatically.
        /// </summary>
        private void ShowPackageOpenFailure(string msg, GUSManager.PackageOpenFailureReason reason)
        {
            // In interactive mode only the message is shown, and AutoRun.Result is left unchanged.
            if(!AutoRun.RunAutomatically) // Interactive
            {
                Dispatcher.Invoke(() =>
                {
                    PMsgBox.Show(msg, "Package Open Failure", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                });
            }
            else // Automatic background
            {
                switch(reason)
                {
                    case GUSManager.PackageOpenFailureReason.BadPassword:
                        AutoRun.Result = AutoRun.OperationResult.FailedWrongPassword;
                        break;
                    case GUSManager.PackageOpenFailureReason.NoPassword:
                        AutoRun.Result = AutoRun.OperationResult.PasswordRequired;
                        break;
                    default:
                        AutoRun.Result = AutoRun.OperationResult.PackageOpenFailure;
                        break;
                }

                // Result is set first because Main returns AutoRun.Result as the exit code.
                ShutdownApplication((int)AutoRun.Result);
            }
        }
        

        /// <summary>
        /// Once the window has loaded.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {   
            (App.Current as App).InitThemeManager();
            // The theme table is built here, after load, and ChangeTheme can only apply a theme
            // from this point on.
            vm.ReadSystemSettings();
        }
    }
}
