/*
 * Dialog that collects a target software package, a force-overwrite option and an output path for
 * a combined package. The view model does the work and closes the window through the CloseWindow
 * callback it is given. The opener then reads the choices with GetData.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Seldelio.ZENDAVIK.Configuration.Tool.ViewModel;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.Windows
{
    /// <summary>
    /// Interaction logic for BuildCombinedTargetPackageWindow.xaml
    /// </summary>
    public partial class BuildCombinedTargetPackageWindow : SeldelioWindow
    {
        BuildCombinedTargetPackageWindowViewModel vm;
        /// <summary>
        /// Becomes true only when Build is clicked. GetData returns it so the caller can tell a
        /// Build from a plain close.
        /// </summary>
        bool doAction;

        public BuildCombinedTargetPackageWindow()
        {
            vm = new BuildCombinedTargetPackageWindowViewModel( CloseWindow );
            this.DataContext = vm;
            this.doAction = false;
            InitializeComponent();
        }
        void CloseWindow()
        {
            this.Close();
        }

        public bool GetData( out string targetSoftwarePackage, out bool forceConfigOverwrite, out string combinedPackagePath )
        {
            targetSoftwarePackage = vm.TargetSoftwarePackage;
            forceConfigOverwrite = vm.ForceConfigOverwrite;
            combinedPackagePath = vm.CombinedPackagePath;
            return doAction; // Return true if this was came from the "Done" button, false if cancel
        }
        private void OnLoaded( object sender, RoutedEventArgs e )
        {

        }
        private void OnClosing( object sender, System.ComponentModel.CancelEventArgs e )
        {
        }

        private void clkBuild( object sender, RoutedEventArgs e )
        {
            // Set before Build runs, so the flag is already true if Build closes the window.
            // Nothing here resets it afterwards.
            this.doAction = true;
            this.vm.Build();
        }
        private void clkSelectSourceDir( object sender, RoutedEventArgs e )
        {
            vm.SelectTargetSoftwarePackage();
        }
    }
}
