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
    /// Overview tab: target and host details, active errors, the logged-in user, connected client
    /// applications and the choice of local or network connection.
    /// </summary>
    public partial class OverviewApplet : UserControl, IDashboardApplet
    {
        private OverviewAppletViewModel vm;

        public OverviewApplet(XAPIClient zendavikClient)
        {
            InitializeComponent();

            vm = new OverviewAppletViewModel(zendavikClient);
            ConnectionModeSelector.ItemsSource = new List<TargetConnectionMode> { TargetConnectionMode.Usb, TargetConnectionMode.Network };
            DataContext = vm;
        }

        public void UpdateTargetInfo(bool connected, TargetInfo info, TargetConnectionMode mode)
        {
            vm.UpdateTargetInfo(connected, info, mode);
        }

        public void UpdateConnectedApplications(List<XAPIConnectionInfo> clients)
        {
            vm.UpdateConnectedApplications(clients);
        }

        /// <summary>
        /// The overview shows no logs.
        /// </summary>
        public void HandleEventLogs(CoreLogType type, EventLog ev)
        {
        }

        /// <summary>
        /// The overview has no licensed functions.
        /// </summary>
        public void UpdateFeatureStates(SummaryData summary)
        {
        }
    }
}
