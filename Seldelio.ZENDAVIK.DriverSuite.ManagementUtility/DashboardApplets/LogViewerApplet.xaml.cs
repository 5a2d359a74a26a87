using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.Support.Types;
using static Seldelio.ZENDAVIK.FeatureLicensing.Common.VariantFeature;
using static Seldelio.ZENDAVIK.Logging.LogTypes;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.DashboardApplets
{
    /// <summary>
    /// Logs tab: requests the device's system or fault log from the driver and lists the log that
    /// comes back, with the log's entry count.
    /// </summary>
    public partial class LogViewerApplet : UserControl, IDashboardAppletV2
    {
        private XAPIClient zendavikClient;

        /// <summary>
        /// The log last asked for; logs of other types are not shown.
        /// </summary>
        private CoreLogType shownLogType;

        public LogViewerApplet(XAPIClient zendavikClient)
        {
            InitializeComponent();

            this.zendavikClient = zendavikClient;
            shownLogType = CoreLogType.System;

            // The driver sends event logs only to clients that registered this interest.
            this.zendavikClient.RegisterInterest(XAPIInterestedIn.Logs);
        }

        private void OnShowSystemLog(object sender, RoutedEventArgs e)
        {
            RequestLog(CoreLogType.System);
        }

        private void OnShowFaultLog(object sender, RoutedEventArgs e)
        {
            RequestLog(CoreLogType.Fault);
        }

        private void RequestLog(CoreLogType type)
        {
            shownLogType = type;
            LogList.ItemsSource = null;
            LogCountText.Text = string.Empty;

            zendavikClient.RequestLogInfo(type, LogInfoType.LogCount);
            zendavikClient.RequestEventLog(type);
        }

        /// <summary>
        /// Logs arrive on the client's thread, so the list is filled on the window's thread. The
        /// entries' fields are copied to rows with properties, which bindings can read.
        /// </summary>
        public void HandleEventLogs(CoreLogType type, EventLog ev)
        {
            if (type == shownLogType)
            {
                var rows = ev.Log.Select(x => new { x.SystemTimestamp, x.Severity, x.Category, x.Username, x.Content }).ToList();
                Dispatcher.Invoke(() => LogList.ItemsSource = rows);
            }
        }

        public void HandleLogInfoData(CoreLogType type, LogInfoType info, LogInfoData data)
        {
            if (type == shownLogType && info == LogInfoType.LogCount)
            {
                Dispatcher.Invoke(() => LogCountText.Text = data.LogCount + " entries");
            }
        }

        public void UpdateTargetInfo(bool connected, TargetInfo info, TargetConnectionMode mode)
        {
        }

        public void UpdateConnectedApplications(List<XAPIConnectionInfo> clients)
        {
        }

        public void UpdateFeatureStates(SummaryData summary)
        {
        }
    }
}
