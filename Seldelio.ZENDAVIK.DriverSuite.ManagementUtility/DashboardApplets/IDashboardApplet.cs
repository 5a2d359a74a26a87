/*
 * Declares the callbacks a dashboard applet implements to receive target connection state,
 * connected client lists, event logs and feature summaries, plus an extended interface that adds
 * handling of log info data.
 */
using System.Collections.Generic;

using Seldelio.ZENDAVIK.Support.Types;
using static Seldelio.ZENDAVIK.FeatureLicensing.Common.VariantFeature;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using static Seldelio.ZENDAVIK.Logging.LogTypes;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.DashboardApplets
{
    public interface IDashboardApplet
    {
        void UpdateTargetInfo(bool connected, TargetInfo info, TargetConnectionMode mode);
        void UpdateConnectedApplications(List<XAPIConnectionInfo> clients);
        void HandleEventLogs(CoreLogType type, EventLog ev);
        void UpdateFeatureStates(SummaryData summary);
    }

    /// <summary>
    /// Implementers must also provide all four members of the base interface.
    /// </summary>
    public interface IDashboardAppletV2 : IDashboardApplet
    {
        void HandleLogInfoData(CoreLogType type, LogInfoType info, LogInfoData data);
    }

}
