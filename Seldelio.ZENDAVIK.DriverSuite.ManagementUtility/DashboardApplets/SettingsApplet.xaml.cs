using System.Collections.Generic;
using System.Windows.Controls;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.DashboardApplets.ViewModels;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.Support.Types;
using static Seldelio.ZENDAVIK.FeatureLicensing.Common.VariantFeature;
using static Seldelio.ZENDAVIK.Logging.LogTypes;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.DashboardApplets
{
    /// <summary>
    /// Settings tab: the driver's system settings, saved or discarded as a whole.
    /// </summary>
    public partial class SettingsApplet : UserControl, IDashboardApplet
    {
        private SettingsAppletViewModel vm;

        public SettingsApplet(XAPIClient zendavikClient, SystemSettingsManager settings)
        {
            InitializeComponent();

            vm = new SettingsAppletViewModel(zendavikClient, settings);
            DataContext = vm;
        }

        /// <summary>
        /// An edit shows the unsaved-changes bar until the settings are saved or reread.
        /// </summary>
        private void OnSettingChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((sender as ComboBox).IsDropDownOpen || (sender as ComboBox).IsKeyboardFocusWithin)
            {
                vm.AnnounceSettingsUpdate();
            }
        }

        /// <summary>
        /// The settings do not depend on the target.
        /// </summary>
        public void UpdateTargetInfo(bool connected, TargetInfo info, TargetConnectionMode mode)
        {
        }

        public void UpdateConnectedApplications(List<XAPIConnectionInfo> clients)
        {
        }

        public void HandleEventLogs(CoreLogType type, EventLog ev)
        {
        }

        public void UpdateFeatureStates(SummaryData summary)
        {
        }
    }
}
