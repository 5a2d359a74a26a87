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
    /// Manage tab: the log-erase shortcuts the logged-in user may use.
    /// </summary>
    public partial class ManagementApplet : UserControl, IDashboardApplet
    {
        private ManagementAppletViewModel vm;

        public ManagementApplet(XAPIClient zendavikClient)
        {
            InitializeComponent();

            vm = new ManagementAppletViewModel(zendavikClient);
            DataContext = vm;
        }

        public void UpdateTargetInfo(bool connected, TargetInfo info, TargetConnectionMode mode)
        {
            vm.UpdateTargetInfo(connected, info, mode);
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
