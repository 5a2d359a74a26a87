/*
 * Hosts the module list editor and hands refresh, connection-state and validation calls to a view
 * model built from the driver client. It also drives mouse capture for the unknown-modules popup,
 * which the view model controls through three events: one to show the popup, one to close it, and
 * one to take the mouse back. The control turns these into capture on grdUnknownModules, or into
 * release of the capture plus cancellation in the view model.
 */
using Microsoft.Win32;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors
{
    /// <summary>
    /// Interaction logic for ModuleManager.xaml
    /// </summary>
    public partial class ModuleManager : UserControl, IConfigurationEditor
    {

        ModuleManagerViewModel vm;


        public ModuleManager(XAPIClient vsgClient)
        {
            vm = new ModuleManagerViewModel(vsgClient);
            // The three popup events are subscribed before the view model becomes the DataContext,
            // so the handlers are already attached when the XAML bindings first read from it.
            vm.UnknownModulePopupActive += UnknownModulesPopupActive;
            vm.UnknownModulePopupDeactivatedFromContext += UnknownModulesPopupDeactivate;
            vm.UnknownModulePopupRecaptureMouse += UnknownModulesPopupRecaptureMouse;
            // The DataContext is assigned before InitializeComponent, so bindings created while
            // the XAML loads resolve against the view model straight away.
            DataContext = vm;
            InitializeComponent();
        }

        public void UpdateView()
        {
            vm.UpdateView();
        }

        public void TargetConnectionStateChanged(bool connected)
        {
            vm.TargetConnectionStateChanged(connected);
        }

        public bool CheckConfiguration()
        {
            return vm.ValidateAll();
        }

        /// <summary>
        /// WPF raises SourceUpdated only for bindings with NotifyOnSourceUpdated set, after a value
        /// has been written back to the view model; each such write is reported to DataManager as
        /// an edit.
        /// </summary>
        private void OnBindingSourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            DataManager.OnDataItemEdited();             
        }

        public void HandleCopyCommand()
        {
        }

        public void HandlePasteCommand()
        {
        }

        public void HandleDeleteCommand()
        {
        }

        public void HandleSelectAllCommand()
        {

        }

        public void AcceptVisualFocus()
        {
            
        }

        private void UnknownModulesPopupActive()
        {
            // SubTree capture keeps mouse input inside grdUnknownModules and its descendants and
            // routes clicks elsewhere to the grid too. This call is made directly, so the event
            // must be raised on the UI thread.
            Mouse.Capture(grdUnknownModules, CaptureMode.SubTree);
        }

        private void UnknownModulesPopupDeactivate()
        {
            // Dispatcher.Invoke runs the block synchronously on the UI thread, so the event may
            // come from another thread; when it is raised on the UI thread the block runs inline.
            this.Dispatcher.Invoke(() =>
            {
                this.ReleaseMouseCapture();
                // Capture(null) clears any capture still held elsewhere before the view model
                // cancels the popup with false.
                Mouse.Capture(null);
                vm.CancelUnknownModulesPopup(false);
            });
        }

        private void OnUnknownModulesPopupClickOutside(object sender, MouseButtonEventArgs e)
        {
            UnknownModulesPopupDeactivate();
        }

        private void UnknownModulesPopupRecaptureMouse()
        {
            // Unlike activation, the recapture request is marshalled onto the UI thread before the
            // capture is taken.
            this.Dispatcher.Invoke(() =>
            {
                UnknownModulesPopupActive();
            });
        }
    }
}
