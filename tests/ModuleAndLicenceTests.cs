using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.FeatureLicensing.Common;
using Seldelio.ZENDAVIK.ModuleIdentification;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.Support.SystemSecurity;
using Seldelio.ZENDAVIK.Support.Types;
using Xunit;

namespace Seldelio.ZENDAVIK.Tests
{
    /// <summary>
    /// System modules, module reprogramming, product licence, feature summary and users, run from
    /// the fixture's client through the service against the device stand-in's sample settings.
    /// </summary>
    [Collection("Service")]
    public class ModuleAndLicenceTests
    {
        /// <summary>
        /// Upper bound in milliseconds for each wait; a wait that runs out fails its assertion
        /// instead of blocking the test.
        /// </summary>
        private const int WAIT_ms = 15000;

        private readonly ServiceFixture fixture;

        public ModuleAndLicenceTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// 0x33 records (3627 bytes each) then 0x38 reach the client as one list, decodable by 008.
        /// </summary>
        [Fact]
        public void ModuleIdentificationListReachesClient()
        {
            List<ModuleIdentificationData> modules = null;
            var received = new ManualResetEventSlim(false);
            // The handler does not filter, so any module identification list raised while it is
            // attached satisfies the wait.
            XAPIDelegates.ModuleIdentificationDataReceivedDelegate handler = l => { modules = l; received.Set(); };
            fixture.Client.ModuleIdentificationDataReceived += handler;
            try
            {
                fixture.Client.RequestCachedModuleIdentificationData();
                Assert.True(received.Wait(WAIT_ms));
            }
            finally
            {
                // The client belongs to the shared fixture, so a handler left attached would keep
                // capturing data in later tests.
                fixture.Client.ModuleIdentificationDataReceived -= handler;
            }

            Assert.Equal(2, modules.Count);
            // Single fails on zero or several matches, so this also checks that only one module
            // sits at address 0 on bus A.
            ModuleIdentificationData engine = modules.Single(m => m.J1939Fields.BusId == TargetCANBus.BusA && m.J1939Fields.Address == 0);
            Assert.Equal("Engine controller", engine.Title);
            Assert.Equal(ModuleIdentificationData.ModuleIdBoolType.Yes, engine.CanReprogram);
            // ComponentIdentification is read by key only after this call has been made on the
            // module.
            engine.J1939Fields.ProcessComponentIdentification();
            Assert.Equal("EC-200", engine.J1939Fields.ComponentIdentification["Model"]);
            Assert.Equal("SN4471", engine.J1939Fields.ComponentIdentification["Serial Number"]);
            // The transmission is found as the only module on bus B; its address and match index
            // are then checked.
            ModuleIdentificationData transmission = modules.Single(m => m.J1939Fields.BusId == TargetCANBus.BusB);
            Assert.Equal(3, transmission.J1939Fields.Address);
            Assert.Equal(1, transmission.MatchIndex);
        }

        /// <summary>
        /// Missing modules (0x4A, asked for) and pending programming operations (0x47, reported by
        /// the device) reach an interested client.
        /// </summary>
        [Fact]
        public void MissingModulesAndPendingOperationsReachClient()
        {
            List<MissingSystemModule> missing = null;
            List<PendingModuleProgrammingOperation> pending = null;
            var gotMissing = new ManualResetEventSlim(false);
            var gotPending = new ManualResetEventSlim(false);
            MissingSystemModuleDataReceivedDelegate onMissing = l => { missing = l; gotMissing.Set(); };
            PendingModuleProgrammingOperationsReceivedDelegate onPending = l => { pending = l; gotPending.Set(); };
            // Interest is registered before the request, so the pending operations the device
            // reports can be delivered while the test waits.
            fixture.Client.RegisterInterest(XAPIInterestedIn.PendingModuleProgrammingOperations);
            fixture.Client.MissingModuleSummaryReceived += onMissing;
            fixture.Client.PendingModuleProgrammingOperationsReceived += onPending;
            try
            {
                // One request is answered by both events. Each event is set on its own, so the
                // order in which they arrive does not matter.
                fixture.Client.GetMissingModuleSummaryData();
                Assert.True(gotMissing.Wait(WAIT_ms));
                Assert.True(gotPending.Wait(WAIT_ms));
            }
            finally
            {
                fixture.Client.MissingModuleSummaryReceived -= onMissing;
                fixture.Client.PendingModuleProgrammingOperationsReceived -= onPending;
            }

            // Assert.Single returns the one element and fails on an empty or longer list.
            MissingSystemModule m = Assert.Single(missing);
            Assert.Equal(TargetCANBus.BusA, m.Bus);
            Assert.Equal(33, m.Address);
            PendingModuleProgrammingOperation p = Assert.Single(pending);
            Assert.Equal(TargetCANBus.BusA, p.Bus);
            Assert.Equal(0, p.Address);
        }

        /// <summary>
        /// Reprogramming a module (0x3C) reports progress (0x3D) to the client; cancelling it (0x50)
        /// ends it in ProgrammingError.
        /// </summary>
        [Fact]
        public void ModuleReprogramProgressAndCancelReachClient()
        {
            var states = new List<ModuleOperationState>();
            var programming = new ManualResetEventSlim(false);
            var ended = new ManualResetEventSlim(false);
            XAPIDelegates.ModuleOperationStateChangedDelegate handler = (address, bus, state, pct) =>
            {
                // State changes for any other module are ignored, so only address 0 on bus A is
                // recorded.
                if (address != 0 || bus != TargetCANBus.BusA)
                {
                    return;
                }
                // The handler runs on the thread that raises the event, while the test thread
                // reads states later, so both sides lock the list.
                lock (states)
                {
                    states.Add(state);
                }
                // Programming gates the cancel, so the cancel is sent only once reprogramming is
                // under way.
                if (state == ModuleOperationState.Programming)
                {
                    programming.Set();
                }
                else if (state == ModuleOperationState.ProgrammingError || state == ModuleOperationState.ProgrammingCompleted)
                {
                    ended.Set();
                }
            };
            fixture.Client.ModuleOperationStateChanged += handler;
            try
            {
                fixture.Client.RequestModuleReprogram(0, TargetCANBus.BusA);
                Assert.True(programming.Wait(WAIT_ms));
                fixture.Client.CancelModuleReprogram(0, TargetCANBus.BusA);
                Assert.True(ended.Wait(WAIT_ms));
            }
            finally
            {
                fixture.Client.ModuleOperationStateChanged -= handler;
            }

            lock (states)
            {
                // Earlier states such as Programming stay in the list; only the last one must be
                // the error.
                Assert.Equal(ModuleOperationState.ProgrammingError, states.Last());
            }
        }

        /// <summary>
        /// The licence state (0x4C) reaches the client's target info; a licence the device cannot
        /// verify (0x4B) is refused (0x4D).
        /// </summary>
        [Fact]
        public void ProductLicenceStateAndRefusedInstallReachClient()
        {
            // Polls until LicenceUid has 36 characters, which the test takes as the licence state
            // having reached the client's target info.
            Assert.True(ServiceFixture.WaitFor(() => fixture.Client.GetConnectedTargetInfo().LicenceUid.Length == 36, WAIT_ms));
            Assert.Equal("Absent or invalid", fixture.Client.GetConnectedTargetInfo().LicenceStateTextFull);

            // Stays null until the handler runs; after a successful wait it holds the device's
            // answer.
            bool? accepted = null;
            var result = new ManualResetEventSlim(false);
            ProductLicenceInstallationResultDelegate handler = ok => { accepted = ok; result.Set(); };
            fixture.Client.ProductLicenceInstallationResultReceived += handler;
            try
            {
                // The licence is just the Base64 of a plain ASCII string, so it carries nothing
                // the device could verify.
                fixture.Client.InstallProductLicence(Convert.ToBase64String(Encoding.ASCII.GetBytes("unsigned licence")));
                Assert.True(result.Wait(WAIT_ms));
            }
            finally
            {
                fixture.Client.ProductLicenceInstallationResultReceived -= handler;
            }
            Assert.False(accepted.Value);
        }

        /// <summary>
        /// The feature records (0x4F) become the service's summary, which the client reads.
        /// </summary>
        [Fact]
        public void FeatureSummaryReachesClient()
        {
            VariantFeature.SummaryData summary = null;
            // The assignment inside the poll keeps the last summary read, so the checks below use
            // the one that first had items.
            Assert.True(ServiceFixture.WaitFor(() => (summary = fixture.Client.GetCachedFeatureSummaryData()).Items.Count > 0, WAIT_ms));

            // The sample settings give three features: two enabled and one disabled.
            Assert.Equal(3, summary.Items.Count);
            Assert.True(summary.Items.Single(i => i.Feature == VariantFeature.FeatureType.FaultLogging).Enabled);
            Assert.True(summary.Items.Single(i => i.Feature == VariantFeature.FeatureType.ModuleManagement).Enabled);
            Assert.False(summary.Items.Single(i => i.Feature == VariantFeature.FeatureType.DataLinkAdapter).Enabled);
        }

        /// <summary>
        /// The logged-in user and the permission table the device sends (0x40) reach the client.
        /// </summary>
        [Fact]
        public void LoggedInUserAndPermissionsReachClient()
        {
            // Polls because the login arrives from the device without a request from the test.
            Assert.True(ServiceFixture.WaitFor(() => fixture.Client.UserIsLoggedIn(), WAIT_ms));

            XAPIUserLoginInfo user = fixture.Client.UserGetCurrentInfo();
            Assert.Equal(7, user.UserId);
            Assert.Equal("technician", user.Username);
            Assert.Equal("Bench Technician", user.DisplayName);
            // Both granted and denied permissions are checked, so a table that grants everything
            // would fail.
            Assert.True(fixture.Client.UserQueryPermission(Permission.ReadConfiguration));
            Assert.False(fixture.Client.UserQueryPermission(Permission.ModifyConfiguration));
            Assert.True(fixture.Client.UserQueryPermission(Permission.EraseFaultLogs));
        }
    }
}
