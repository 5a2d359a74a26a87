/*
 * Tests for the configuration tool's data layer, which keeps its state in the static DataManager
 * store. The named xUnit collection keeps these tests from running alongside others in that
 * collection. Tests that touch the store call NewStore first. The round-trip tests edit the store,
 * save it through BuildTargetConfiguration or SaveProjectFile, reset it, then read it back and
 * check each value. The rest check rules on standalone types: routing options, password
 * complexity, permission merging, network limits and LIN translation entries.
 */
using System;
using System.IO;
using System.Linq;
using Seldelio.ZENDAVIK.Config;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Xunit;

namespace Seldelio.ZENDAVIK.Tests
{
    /// <summary>
    /// The Configuration Tool's data layer, which runs without WPF: the device configuration
    /// round trip, project files and the pure rules of its types.
    /// </summary>
    [Collection("ConfigurationToolDataStore")]
    public class ConfigurationToolTests
    {
        /// <summary>
        /// Model UID that NewStore selects. The round trip expects the written variant list to hold
        /// an entry with this UID, and expects FromTargetConfigObject to report the variant found.
        /// </summary>
        private static readonly Guid Variant1051001 = Guid.Parse("7f3e5c80-5040-4296-a071-4b7e815fc542");

        /// <summary>
        /// Rebuilds the shared store, sets the model UID, then runs PostLoad. Calling it again
        /// mid-test throws away every edit since, so later asserts can only pass on data that came
        /// back from the saved form.
        /// </summary>
        private static void NewStore()
        {
            DataManager.InitDataManager(false);
            DataManager.DataStore.ModelUid = Variant1051001;
            DataManager.PostLoad();
        }

        [Fact]
        public void TargetConfigurationRoundTripKeepsTheStore()
        {
            NewStore();
            // The entry is sized by the bus count maximum. Enabling Routes[2] is later read back
            // as the single enabled route with Id 2, so index and Id line up here.
            var entry = new CANRoutingTableEntry(DataManager.DataStorage.PhysicalCANBusCountMax) { MessageId = 0x123, SourceBus = 1, Comment = "to 3" };
            entry.Routes[2].IsEnabled = true;
            DataManager.DataStore.CANRoutingTable11Bit.RoutingTableEntries.Add(entry);
            DataManager.DataStore.NetConfig.WirelessSSID = "GATEWAY";
            DataManager.DataStore.VersionInfo.Label = "round trip";
            DataManager.DataStore.TimeDateConfig.Source = TimeDateConfiguration.TimeDateSource.J1939;
            DataManager.DataStore.TimeDateConfig.J1939SourceAddress = 0x21;
            var module = new ModuleIdentity() { Address = 0x17, BusId = 1 };
            module.CreatePrimaryIdentity();
            module.TitleCurrent = "ECU";
            // The mask sets only the IdentityNumber bit. After the round trip, IdentityNumber
            // reads 0x1234 and ManufacturerCode reads null, so fields outside the mask stay unset.
            module.J1939NameFieldCurrent.FromBasic(0x1234, 1u << (int)J1939.Types.J1939Name.Fields.IdentityNumber);
            DataManager.DataStore.ModuleManager.Add(module);
            DataManager.DataStore.ModuleManager.EnableSystemStatusMessage = true;
            DataManager.DataStore.ModuleManager.SystemStatusMessagePGN = 0xFF12;

            // Snapshot of the whole store. The NewStore call below clears the store before the
            // snapshot is loaded back.
            TargetConfiguration t = DataManager.BuildTargetConfiguration("none.pvsgc");

            NewStore();
            bool variantFound;
            Assert.True(DataManager.FromTargetConfigObject(t, out variantFound));
            Assert.True(variantFound);
            var back = DataManager.DataStore.CANRoutingTable11Bit.RoutingTableEntries.Single();
            Assert.Equal(0x123u, back.MessageId);
            Assert.Equal(1, back.SourceBus);
            Assert.Equal(new[] { 2 }, back.Routes.Where(r => r.IsEnabled).Select(r => r.Id));
            Assert.Equal("GATEWAY", DataManager.DataStore.NetConfig.WirelessSSID);
            Assert.Equal("round trip", DataManager.DataStore.VersionInfo.Label);
            Assert.Equal(TimeDateConfiguration.TimeDateSource.J1939, DataManager.DataStore.TimeDateConfig.Source);
            Assert.Equal(0x21, DataManager.DataStore.TimeDateConfig.J1939SourceAddress);
            var m = DataManager.DataStore.ModuleManager.Modules.Single();
            Assert.Equal("ECU", m.TitleCurrent);
            Assert.Equal(0x1234u, m.J1939NameFieldCurrent.IdentityNumber);
            Assert.Null(m.J1939NameFieldCurrent.ManufacturerCode);
            Assert.True(DataManager.DataStore.ModuleManager.EnableSystemStatusMessage);
            Assert.Equal(0xFF12u, DataManager.DataStore.ModuleManager.SystemStatusMessagePGN);
            // The written user limits have one entry for each occupancy record in the storage
            // configuration.
            Assert.Equal(DataManager.DataStore.StorageManager.StorageConfiguration.OccupancyData.Count, t.targetConfig.storageConfig.userLimits.Count);
            var written = t.targetConfig.variantManager.variants.Single(v => v.uid == Variant1051001.ToString());
            // Feature state is compared as an int on both sides, since the written feature list
            // holds plain ints.
            Assert.Equal((int)Variant.FeatureState.Enabled, written.features.Single(f => f.feature == (int)FeatureLicensing.Common.VariantFeature.FeatureType.AI1_1_Configuration).state);
        }

        [Fact]
        public void ProjectFileSavesAndLoadsWithItsVersion()
        {
            NewStore();
            DataManager.DataStore.VersionInfo.Label = "saved";
            // The user is added with only a name. After reload it carries a permission table of 4
            // entries, the size a new account gets.
            DataManager.DataStore.UserManager.AddUser(new UserAccount() { Username = "op" });
            DataManager.DataStore.ModuleManager.ModuleSoftware.AddSoftware("image");
            // The temporary file is removed in the finally block, even when an assert fails.
            string file = Path.GetTempFileName();
            try
            {
                DataManager.SaveProjectFile(file);
                NewStore();
                DataManager.PostLoadReturnData post;
                Assert.Equal(DataManager.ProjectFileLoadResult.Success, DataManager.LoadProjectFile(file, out post));
                Assert.True(post.ModelFound);
                // A load that succeeds leaves ConfigurationEdited false, even though the load
                // replaced the store's contents.
                Assert.False(DataManager.ConfigurationEdited);
                Assert.Equal("saved", DataManager.DataStore.VersionInfo.Label);
                Assert.Equal("op", DataManager.DataStore.UserManager.Users.Single().Username);
                Assert.Equal(4, DataManager.DataStore.UserManager.Users.Single().Permissions.Permissions.Count);
                Assert.Equal("image", DataManager.DataStore.ModuleManager.ModuleSoftware.Software.Single().Name);
                // After load there is one port-properties entry for each of the maximum number of
                // CAN buses.
                Assert.Equal(DataManager.DataStorage.PhysicalCANBusCountMax, DataManager.DataStore.CANConfig.PortProperties.Count);

                // A file from a newer format is refused and leaves the store as it was.
                File.WriteAllText(file, File.ReadAllText(file).Replace("<ConfigurationVersion>24<", "<ConfigurationVersion>25<"));
                // The text swap above changes the file only if the saved file contains that exact
                // version element. If it did not, the load would return Success and this check
                // would fail. Setting the label just before the refused load shows whether the
                // load touched the store.
                DataManager.DataStore.VersionInfo.Label = "kept";
                Assert.Equal(DataManager.ProjectFileLoadResult.UnsupportedVersion, DataManager.LoadProjectFile(file, out post));
                Assert.Equal("kept", DataManager.DataStore.VersionInfo.Label);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ProjectFileOfAnUnknownVariantReportsItNotFound()
        {
            NewStore();
            // A fresh GUID matches no known variant. Saving and loading still succeed, and only
            // ModelFound reports the miss.
            DataManager.DataStore.ModelUid = Guid.NewGuid();
            string file = Path.GetTempFileName();
            try
            {
                DataManager.SaveProjectFile(file);
                DataManager.PostLoadReturnData post;
                Assert.Equal(DataManager.ProjectFileLoadResult.Success, DataManager.LoadProjectFile(file, out post));
                Assert.False(post.ModelFound);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void CANRoutingOptionsPassAndBlockRoutes()
        {
            NewStore();
            var options = DataManager.DataStore.CANRouterOptions;
            // Only the relationship from bus 0 to bus 3 is set to Block. Bus 2 keeps its default
            // and passes, and bus 0 to itself gives null rather than true or false.
            options.BusRoutingConfigurations[0].BusRelationships.First(x => x.Bus == 3).Mode = CANRoutingOptions.BusRoutingConfiguration.FilterMode.Block;
            Assert.False(options.CheckRoute(0, 3));
            Assert.True(options.CheckRoute(0, 2));
            Assert.Null(options.CheckRoute(0, 0));
            Assert.Equal(CANRoutingOptions.RoutingMode.MessageId, CANRoutingOptions.IndexToRoutingMode(0));
            // Index 0 maps to MessageId. Converting index 3 to a mode and back returns 3.
            Assert.Equal(3, CANRoutingOptions.RoutingModeToIndex(CANRoutingOptions.IndexToRoutingMode(3)));
        }

        [Fact]
        public void PasswordsNeedDigitCasesAndSymbol()
        {
            // "Abcd1!" has an upper, a lower, a digit and a symbol in 6 characters and passes.
            // Each failing case lacks one of these: no symbol, no capital, or only 4 characters.
            // Null returns false rather than throwing.
            Assert.True(UserAccountManager.TestPasswordComplexity("Abcd1!"));
            Assert.False(UserAccountManager.TestPasswordComplexity("Abcd12"));
            Assert.False(UserAccountManager.TestPasswordComplexity("abcd1!"));
            Assert.False(UserAccountManager.TestPasswordComplexity("Ab1!"));
            Assert.False(UserAccountManager.TestPasswordComplexity(null));
        }

        [Fact]
        public void PermissionTableUpdateKeepsEveryConfigurablePermission()
        {
            // The cached table lacks EraseCanLogs and allows ModifyConfiguration. This shows how
            // UpdateFrom treats a value the cache has and a permission the cache lacks.
            var cached = new PermissionTable();
            cached.Permissions.RemoveAll(x => x.Permission == Support.SystemSecurity.Permission.EraseCanLogs);
            cached.Add(Support.SystemSecurity.Permission.ModifyConfiguration, Support.SystemSecurity.AccessLevel.Allow);

            var table = new PermissionTable();
            table.UpdateFrom(cached);

            // After the update the table lists exactly the user-configurable permissions, in their
            // order. ModifyConfiguration is allowed from the cache, and EraseCanLogs, missing from
            // the cache, is still present but not allowed.
            Assert.Equal(PermissionTable.UserConfigurablePermissions, table.Permissions.Select(x => x.Permission));
            Assert.True(table.Permissions.Single(x => x.Permission == Support.SystemSecurity.Permission.ModifyConfiguration).Allowed);
            Assert.False(table.Permissions.Single(x => x.Permission == Support.SystemSecurity.Permission.EraseCanLogs).Allowed);
        }

        [Fact]
        public void NetworkCheckRefusesDHCPRangeOutsideTheSubnet()
        {
            NewStore();
            var vm = new Configuration.Tool.ConfigurationEditors.ViewModels.NetworkConfigurationEditorViewModel();
            // The configuration NewStore builds passes the check as it stands.
            Assert.True(vm.CheckConfig());

            // A DHCP end address in 10.62.8.x is refused.
            DataManager.DataStore.NetConfig.EthernetDHCPEndAddress = new NetworkConfiguration.SerialisableIPAddress("10.62.8.14");
            Assert.False(vm.CheckConfig());

            DataManager.DataStore.NetConfig.EthernetDHCPEndAddress = new NetworkConfiguration.SerialisableIPAddress("10.62.7.14");
            DataManager.DataStore.NetConfig.EthernetStaticNetmask = new NetworkConfiguration.SerialisableIPAddress("255.0.255.0");
            Assert.False(vm.CheckConfig());
        }

        [Fact]
        public void LINTranslationEntryRefusesTheCountValues()
        {
            // The Count members mark the size of each enum. Used as a filter mode or response
            // option, they make CheckTranslationEntry fail.
            var entry = new LINTranslationTableEntry(4) { SelectedFilterMode = LINConfiguration.FilterMode.J1939PgnAndSa };
            Assert.True(entry.CheckTranslationEntry());
            entry.SelectedFilterMode = LINConfiguration.FilterMode.FilterModeCount;
            Assert.False(entry.CheckTranslationEntry());
            entry.SelectedFilterMode = LINConfiguration.FilterMode.J1939Pgn;
            entry.SelectedResponseOption = LINConfiguration.ResponseOption.ResponseOptionCount;
            Assert.False(entry.CheckTranslationEntry());
        }

        [Fact]
        public void LINTranslationDuplicatesDependOnFilterMode()
        {
            NewStore();
            var table = DataManager.DataStore.LINTranslationTable;
            // In PGN-and-SA mode a duplicate needs both PGN and source address to match, so sameSa
            // matches and otherSa does not. An entry in PGN-only mode matches on 0xFEF1 whatever
            // its address is.
            var a = new LINTranslationTableEntry(4) { J1939Pgn = 0xFEF1, SelectedFilterMode = LINConfiguration.FilterMode.J1939PgnAndSa, J1939SourceAddress = 1 };
            table.TranslationTableEntries.Add(a);
            var sameSa = new LINTranslationTableEntry(4) { J1939Pgn = 0xFEF1, SelectedFilterMode = LINConfiguration.FilterMode.J1939PgnAndSa, J1939SourceAddress = 1 };
            var otherSa = new LINTranslationTableEntry(4) { J1939Pgn = 0xFEF1, SelectedFilterMode = LINConfiguration.FilterMode.J1939PgnAndSa, J1939SourceAddress = 2 };
            var pgnOnly = new LINTranslationTableEntry(4) { J1939Pgn = 0xFEF1, SelectedFilterMode = LINConfiguration.FilterMode.J1939Pgn, J1939SourceAddress = 2 };

            Assert.True(table.CheckForDuplicate(sameSa));
            Assert.False(table.CheckForDuplicate(otherSa));
            Assert.True(table.CheckForDuplicate(pgnOnly));

            // A broadcast PGN reads back as set, so another broadcast PGN is no duplicate; a
            // destination-specific PGN keeps its destination byte.
            Assert.Equal(0xFEF1, a.J1939Pgn);
            Assert.False(table.CheckForDuplicate(new LINTranslationTableEntry(4) { J1939Pgn = 0xFEF2, SelectedFilterMode = LINConfiguration.FilterMode.J1939Pgn }));
            // In 0xEA21 the PF byte 0xEA is below 0xF0, so by J1939 this is a destination-specific
            // PGN and the low byte 0x21 is its destination. In 0xFEF1 the PF byte is 0xFE, which
            // makes it a broadcast PGN.
            Assert.Equal(0xEA21, new LINTranslationTableEntry(4) { J1939Pgn = 0xEA21 }.J1939Pgn);
        }
    }
}
