/*
 * Dialog for adding or editing a loggable fault. A handler on the window turns each WPF validation
 * error added or removed beneath it into a matching update of the view model's error tracker.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Seldelio.ZENDAVIK.Config;
using static Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types.FaultLoggingConfiguration;
using Seldelio.ZENDAVIK.Configuration.Tool.ViewModel;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.Windows
{
    /// <summary>
    /// Interaction logic for EditFaultLogConfigWindow.xaml
    /// </summary>
    public partial class EditFaultLogConfigWindow : SeldelioWindow
    {
        EditFaultLogConfigWindowViewModel vm;

        public EditFaultLogConfigWindow( EditFaultLogConfigWindowViewModel.Mode mode, LoggableFault fault )
        {
            vm = new EditFaultLogConfigWindowViewModel( mode, fault );
            this.DataContext = vm;
            // Registered before InitializeComponent. Only bindings with NotifyOnValidationError
            // set raise this bubbling event, so errors from other bindings never reach the
            // tracker.
            this.AddHandler( Validation.ErrorEvent, new RoutedEventHandler( OnErrorEvent ) );

            InitializeComponent();
        }

        void OnErrorEvent( object sender, RoutedEventArgs e )
        {
            if( e is ValidationErrorEventArgs )
            {
                // One Add for each error added and one Remove for each error removed keep the view
                // model's tracking in step with the errors currently shown.
                switch( ( e as ValidationErrorEventArgs ).Action )
                {
                    case ValidationErrorEventAction.Added:
                        vm.UpdateErrorTracker( EditFaultLogConfigWindowViewModel.ErrorTrackerAction.Add );
                        break;
                    case ValidationErrorEventAction.Removed:
                        vm.UpdateErrorTracker( EditFaultLogConfigWindowViewModel.ErrorTrackerAction.Remove );
                        break;
                }
            }
        }

        public bool IsEdited
        {
            get { return vm.IsEdited; }
        }
    }
}
