/*
 * License dialog that copies the view model's challenge code to the clipboard and pastes a
 * response code from it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.Configuration.Tool.ViewModel;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.Windows
{
    /// <summary>
    /// Interaction logic for EditLicenseWindow.xaml
    /// </summary>
    public partial class EditLicenseWindow : SeldelioWindow
    {
        EditLicenseWindowViewModel vm;
        
        public EditLicenseWindow()
        {
            vm = new EditLicenseWindowViewModel();
            this.DataContext = vm;
            InitializeComponent();
        }

        void OnLoaded( object sender, RoutedEventArgs e )
        {

        }
        void OnClosing( object sender, System.ComponentModel.CancelEventArgs e )
        {
        }

        void CopyChallenge( object sender, RoutedEventArgs e )
        {
            // Any clipboard exception is swallowed, and the copy is simply skipped.
            try
            {
                Clipboard.SetText( vm.ChallengeCode );
            }
            catch
            {

            }
        }
        void PasteResponse( object sender, RoutedEventArgs e )
        {
            // Only trailing spaces are trimmed, so a trailing newline or tab stays. With no text
            // on the clipboard, the response code becomes an empty string.
            vm.ResponseCode = Clipboard.GetText().TrimEnd( ' ' );
        }
    }
}
