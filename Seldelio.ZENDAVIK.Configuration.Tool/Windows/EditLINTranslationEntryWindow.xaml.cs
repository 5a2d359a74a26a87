/*
 * Edits one LIN translation table entry in a dialog. The constructor wraps the entry in a view
 * model that becomes the data context. Validation errors bubbling up from any bound control are
 * counted into that view model as they appear and clear.
 */
using System.Windows;
using System.Windows.Controls;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.ViewModel;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.Windows
{
    /// <summary>
    /// Interaction logic for EditLINTranslationEntryWindow.xaml
    /// </summary>
    public partial class EditLINTranslationEntryWindow : SeldelioWindow
    {
        EditLINTranslationEntryWindowViewModel vm;

        public EditLINTranslationEntryWindow(LINTranslationTableEntry entry)
        {
            vm = new EditLINTranslationEntryWindowViewModel(entry);
            this.DataContext = vm;
            // Registered before InitializeComponent, so the handler is in place before any bound
            // control exists and an early binding error cannot go uncounted.
            this.AddHandler(Validation.ErrorEvent, new RoutedEventHandler(OnErrorEvent));
            InitializeComponent();
        }

        /// <summary>
        /// Each binding error that is added or removed adjusts the view model's error count.
        /// </summary>
        void OnErrorEvent(object sender, RoutedEventArgs e)
        {
            if (e is ValidationErrorEventArgs)
            {
                // Added raises the count and Removed lowers it, so each error is counted once.
                switch ((e as ValidationErrorEventArgs).Action)
                {
                    case ValidationErrorEventAction.Added:
                        vm.UpdateErrorTracker(EditLINTranslationEntryWindowViewModel.ErrorTrackerAction.Add);
                        break;
                    case ValidationErrorEventAction.Removed:
                        vm.UpdateErrorTracker(EditLINTranslationEntryWindowViewModel.ErrorTrackerAction.Remove);
                        break;
                }
            }
        }
    }
}
