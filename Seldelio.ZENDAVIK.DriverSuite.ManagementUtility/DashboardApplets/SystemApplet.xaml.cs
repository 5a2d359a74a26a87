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
    /// System tab: the system map, bus load and module reprogramming.
    /// </summary>
    public partial class SystemApplet : UserControl, IDashboardApplet
    {
        private SystemAppletViewModel vm;

        public SystemApplet(XAPIClient vsgClient)
        {
            InitializeComponent();

            vm = new SystemAppletViewModel(vsgClient);
            DataContext = vm;
        }

        public void UpdateTargetInfo(bool connected, TargetInfo info, TargetConnectionMode mode)
        {
            vm.UpdateTargetInfo(connected, info, mode);
        }

        /// <summary>
        /// The system tab does not list client applications.
        /// </summary>
        public void UpdateConnectedApplications(List<XAPIConnectionInfo> clients)
        {
        }

        /// <summary>
        /// The system tab shows no logs.
        /// </summary>
        public void HandleEventLogs(CoreLogType type, EventLog ev)
        {
        }

        /// <summary>
        /// The system map and module updates follow the device's licensed features.
        /// </summary>
        public void UpdateFeatureStates(SummaryData summary)
        {
            vm.UpdateFeatureStates(summary);
        }
    }
}
