using System.Collections.Generic;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.DashboardApplets.ViewModels;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Xunit;

namespace Seldelio.ZENDAVIK.Tests
{
    /// <summary>
    /// The Management Utility's logic that runs without WPF. The XAPI client here has no driver to
    /// reach, so its queries give their empty answers.
    /// </summary>
    public class ManagementUtilityTests
    {
        /// <summary>
        /// The overview groups the driver's client connections by calling process; the first
        /// connection of a process names the application.
        /// </summary>
        [Fact]
        public void OverviewGroupsClientConnectionsByProcess()
        {
            var overview = new OverviewAppletViewModel(new XAPIClient());

            overview.UpdateConnectedApplications(new List<XAPIConnectionInfo>
            {
                new XAPIConnectionInfo { CallingAssemblyName = "tool.exe", CallingAssemblyProcessId = 100 },
                new XAPIConnectionInfo { CallingAssemblyName = "other.exe", CallingAssemblyProcessId = 200 },
                new XAPIConnectionInfo { CallingAssemblyName = "tool-bridge.dll", CallingAssemblyProcessId = 100 },
            });

            Assert.Equal(2, overview.ConnectedApplications.Count);
            Assert.Equal("tool.exe", overview.ConnectedApplications[0].CallingAssemblyName);
            Assert.Equal(2, overview.ConnectedApplications[0].Clients.Count);
            Assert.Equal("Connected Applications: 2 (3)", overview.ConnectedApplicationsHeader);
        }

        /// <summary>
        /// An edit raises the unsaved-changes bar; reading the settings from the driver again
        /// discards the edit and clears the bar.
        /// </summary>
        [Fact]
        public void ReadingSettingsClearsTheUnsavedChangesBar()
        {
            var settings = new SystemSettingsManager(new XAPIClient());

            settings.AnnounceSettingsUpdate();
            Assert.True(settings.ShowUpdateBar);

            settings.ReadSettings();
            Assert.False(settings.ShowUpdateBar);
            Assert.NotNull(settings.Settings);
        }
    }
}
