/*
 * Window that runs a configuration transfer. The view model starts the transfer once the window
 * has loaded and is told when the window closes. Through the two callbacks passed to it, the view
 * model can show message boxes and close the window from any thread.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Seldelio.ZENDAVIK.Config;
using Seldelio.ZENDAVIK.Configuration.Tool.ViewModel;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.WPF.Controls;
namespace Seldelio.ZENDAVIK.Configuration.Tool.Windows
{
    /// <summary>
    /// Interaction logic for ConfigTransferWindow.xaml
    /// </summary>
    public partial class ConfigTransferWindow : SeldelioWindow
    {
        ConfigTransferWindowViewModel vm;

        public ConfigTransferWindow( XAPIClient vsgClient, TargetConfiguration targetConfig )
        {
            vm = new ConfigTransferWindowViewModel( vsgClient, targetConfig, CloseWindow, ShowUIMessage );
            this.DataContext = vm;
            InitializeComponent();
        }
        /// <summary>
        /// Shows the message box on the UI thread, blocks the calling thread until the user
        /// answers, then returns the chosen button.
        /// </summary>
        private Seldelio.ZENDAVIK.WPF.Controls.PMsgBox.DialogResult ShowUIMessage( string msg, string title, PMsgBox.Icon icon, PMsgBox.Buttons buttons )
        {
            ManualResetEvent semaphore = new ManualResetEvent( false );
            Seldelio.ZENDAVIK.WPF.Controls.PMsgBox.DialogResult result = PMsgBox.DialogResult.Cancel;
            Dispatcher.Invoke( () =>
            {
                result = Seldelio.ZENDAVIK.WPF.Controls.PMsgBox.Show( msg, title, icon, buttons );
                semaphore.Set();
            } );
            semaphore.WaitOne();
            return result;
        }
        void OnLoaded( object sender, RoutedEventArgs e )
        {
            vm.StartTransfer();
        }
        void OnClosing( object sender, System.ComponentModel.CancelEventArgs e )
        {
            vm.WindowClosing();
        }
        void CloseWindow()
        {
            // Marshalled to the UI thread because the view model may call it from another thread.
            Dispatcher.Invoke( () => this.Close() );
        }
    }
}
