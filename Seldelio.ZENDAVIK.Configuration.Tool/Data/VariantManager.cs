/*
 * Keeps a fixed, in-memory catalogue of device variants and tracks which one is currently
 * selected. A static table of Variant objects is built once, when the type is first used. It gives
 * each variant a name, a Guid, a per-feature state map and core, storage and network settings. A
 * second static list names the feature types counted as implemented, and a third holds a copy of
 * the feature entries from VariantFeature.VariantFeatureLookup. Each manager instance stores only
 * the Guid of its selection, resolves it against the table on every read and raises
 * SelectedVariantChanged on every write. Lookups by name or Guid scan the table in order and
 * return a newly built Variant rather than null on a miss, so callers that must detect a miss use
 * ContainsVariant first.
 */
namespace Seldelio.ZENDAVIK.Configuration.Tool.Data
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
    using Seldelio.ZENDAVIK.FeatureLicensing.Common;

    /// <summary>
    /// Apart from the selected Guid and the event's handler list, everything this class holds is
    /// static. Two managers therefore hand out the very same Variant objects, and a property edited
    /// through one manager's result is seen through every other manager and every later lookup. The
    /// class is internal, so even its public members are reachable only from this assembly and from
    /// any assembly it grants friend access. No method here adds, removes or replaces table
    /// entries, so the catalogue's membership is fixed for the life of the process.
    /// </summary>
    internal class VariantManager
    {
        #region Fields
        /// <summary>
        /// The selection is kept as a Guid, not as a Variant reference, so the SelectedVariant
        /// getter re-resolves it against the table on every read. A Variant assigned from outside
        /// the table is therefore never returned as-is; only a table entry with the same Uid, or a
        /// fresh fallback object, comes back. The field is Guid.Empty after the setter receives
        /// null or when the constructor's name lookup misses. The setter checks no membership, so
        /// any Guid can end up here; SelectFromUid is the only path that refuses unknown Guids.
        /// </summary>
        private Guid selectedVariant;
        /// <summary>
        /// Lists eight feature types. Only IsFeatureImplemented and GetImplementedFeatureList read
        /// it, and neither looks at the selected variant. A feature counts as implemented whatever
        /// state any variant's Features map gives it. A variant can also mark Enabled a feature
        /// missing from this list, such as Core_MMI_LED in 1051002. readonly stops the field from
        /// being reassigned, not Add or Remove on the list. Nothing here modifies it, and
        /// GetImplementedFeatureList hands out a copy so callers can't change it either. A
        /// duplicate entry would not change Contains but would appear twice in the copied list.
        /// </summary>
        private static readonly List<VariantFeature.FeatureType> ImplementedFeatures = new List<VariantFeature.FeatureType>
        {
            VariantFeature.FeatureType.AI1_1_Configuration,
            VariantFeature.FeatureType.AI1_10_Configuration,
            VariantFeature.FeatureType.CANLogging,
            VariantFeature.FeatureType.CAN_SAEJ1939,
            VariantFeature.FeatureType.Core_Configuration,
            VariantFeature.FeatureType.Core_MMI,
            VariantFeature.FeatureType.Accelerometer,
            VariantFeature.FeatureType.OBD2
        };
        /// <summary>
        /// Filled once at type initialization by copying the elements of
        /// VariantFeature.VariantFeatureLookup into a new list. Entries later added to or removed
        /// from that source don't show up here, while the VariantFeature objects themselves are
        /// shared references. FeatureNameFromType is the only reader, and it takes the first entry
        /// whose Type matches. If the source holds two entries for one type, the earlier entry's
        /// name is the one returned and the later one is never reached.
        /// </summary>
        private static readonly List<VariantFeature> variantFeatures = new List<VariantFeature>(VariantFeature.VariantFeatureLookup);

        /// <summary>
        /// Ten variants, built once when the type is first used. A malformed Guid string makes
        /// Guid.Parse throw FormatException, and a repeated key in a Features initializer makes the
        /// dictionary throw ArgumentException. Either one turns the first use of VariantManager
        /// into a TypeInitializationException. Every lookup walks this list front to back with
        /// FirstOrDefault, so a later entry reusing an earlier entry's Name or Uid could never be
        /// found by that key. All ten share the same StorageConfig values, five CAN interfaces, the
        /// same eight wakeup sources, the same three input-source lists and WirelessAvailable set
        /// to true.
        /// </summary>
        private static readonly List<Variant> variants = new List<Variant>
        {
            // Add default Features for each Variant
            new Variant()
            {
                // First entry, and the one the constructor picks by this exact Name string;
                // renaming it changes what a new manager starts on. Each Features map lists the
                // same 35 keys with a state of Enabled, Disabled or EnabledWithLicence. Cell
                // through Scripting_Engine are Disabled in all ten variants. SubModels holds R00
                // and R01 for 1051001, 1051002 and 1051005, and R00 alone for the rest. Only
                // 1051001 to 1051003 offer Mode1 as their sole sleep mode. AntennaSelection.All
                // appears in 1051003, 1051006 and 1051007. The interface counts and feature states
                // are separate fields that nothing in this class ties together.
                Name = "1051001",
                Description = string.Empty,
                SubModels = new List<string> { "R00", "R01" },
                Uid = Guid.Parse("7f3e5c80-5040-4296-a071-4b7e815fc542"),
                Features = new Dictionary<VariantFeature.FeatureType, Variant.FeatureState> { { VariantFeature.FeatureType.AI1_1_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.AI1_10_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.AI2_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.CANLogging, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.CAN_SAEJ1939, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Core_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Core_MMI, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.DO1_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.DO2_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.DO1_8_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPIO1, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPIO2, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Core_MMI_LED, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPS, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Accelerometer, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP1_8_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP2_5A_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP2_8_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP3_5A_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP5_100ma_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.J1708, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.WirelessCore, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.OBD2, Variant.FeatureState.EnabledWithLicence },
                                                                                              { VariantFeature.FeatureType.Ethernet_H, Variant.FeatureState.EnabledWithLicence },
                                                                                              { VariantFeature.FeatureType.Ethernet_Q, Variant.FeatureState.EnabledWithLicence },
                                                                                              { VariantFeature.FeatureType.Cell, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.BATTEMU, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.LIN, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.AUXPWR, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.LinSatelite, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Core_LinSlave, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_HTTP, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_Proprietary, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_SAEJ1939, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Scripting_Engine, Variant.FeatureState.Disabled }
                                                                                            },
                CoreConfig = new Variant.CoreConfiguration
                {
                    PhysicalCANInterfaces = 5,
                    PhysicalLINInterfaces = 0,
                    PhysicalJ1708Interfaces = 0,
                    AvailableSleepModes = new List<WakeupSourceConfiguration.SleepPowerMode> { WakeupSourceConfiguration.SleepPowerMode.Mode1 },
                    AvailableWakeupSources = new List<WakeupSourceConfiguration.WakeupSource> { WakeupSourceConfiguration.WakeupSource.GPIO1,
                                                                                                WakeupSourceConfiguration.WakeupSource.GPIO2,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN1,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN2,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN3,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN4,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN5,
                                                                                                WakeupSourceConfiguration.WakeupSource.USB },

                    AvailableOutputInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.Awake, IOManagementConfiguration.InputSource.Programming },
                    AvailableWifiInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.GPIO1, IOManagementConfiguration.InputSource.GPIO2 },
                    AvailableCANLogTriggerInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.GPIO1, IOManagementConfiguration.InputSource.GPIO2 }
                },
                StorageConfig = new Variant.StorageConfiguration
                {
                    StorageSize = 3721589162,
                    BytesPerFaultLog = 100,                 // Max 65k
                    FaultLogPageSize = 8192,                // 8k         Max 0xffffffff
                    BytesPerCANLog = 21,                    // Max 65k
                    CANLogPageSize = 8192                   // 8k         Max 0xffffffff
                },
                NetworkConfig = new Variant.NetworkConfiguration
                {
                    AvailableAntennaSelection = Variant.NetworkConfiguration.AntennaSelection.InternalOnly,
                    WirelessAvailable = true
                }
            },
            new Variant()
            {
                Name = "1051002",
                Description = string.Empty,
                SubModels = new List<string> { "R00", "R01" },
                Uid = Guid.Parse("fe181688-51fb-47b8-a2d3-4a77f06384b5"),
                Features = new Dictionary<VariantFeature.FeatureType, Variant.FeatureState> { { VariantFeature.FeatureType.AI1_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.AI1_10_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.AI2_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.CANLogging, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.CAN_SAEJ1939, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Core_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Core_MMI, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.DO1_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.DO2_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.DO1_8_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPIO1, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPIO2, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Core_MMI_LED, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.GPS, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Accelerometer, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP1_8_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP2_5A_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP2_8_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP3_5A_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP5_100ma_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.J1708, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.WirelessCore, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.OBD2, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Ethernet_H, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Ethernet_Q, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Cell, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.BATTEMU, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.LIN, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.AUXPWR, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.LinSatelite, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Core_LinSlave, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_HTTP, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_Proprietary, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_SAEJ1939, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Scripting_Engine, Variant.FeatureState.Disabled },
                                                                                            },
                CoreConfig = new Variant.CoreConfiguration
                {
                    PhysicalCANInterfaces = 5,
                    PhysicalLINInterfaces = 0,
                    PhysicalJ1708Interfaces = 0,
                    AvailableSleepModes = new List<WakeupSourceConfiguration.SleepPowerMode> { WakeupSourceConfiguration.SleepPowerMode.Mode1 },
                    AvailableWakeupSources = new List<WakeupSourceConfiguration.WakeupSource> { WakeupSourceConfiguration.WakeupSource.GPIO1,
                                                                                                WakeupSourceConfiguration.WakeupSource.GPIO2,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN1,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN2,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN3,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN4,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN5,
                                                                                                WakeupSourceConfiguration.WakeupSource.USB },
                    AvailableOutputInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.Awake, IOManagementConfiguration.InputSource.Programming },
                    AvailableWifiInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.GPIO1, IOManagementConfiguration.InputSource.GPIO2 },
                    AvailableCANLogTriggerInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.GPIO1, IOManagementConfiguration.InputSource.GPIO2 }
                },
                StorageConfig = new Variant.StorageConfiguration
                {
                    StorageSize = 3721589162,
                    BytesPerFaultLog = 100,                 // Max 65k
                    FaultLogPageSize = 8192,                // 8k         Max 0xffffffff
                    BytesPerCANLog = 21,                    // Max 65k
                    CANLogPageSize = 8192                   // 8k         Max 0xffffffff
                },
                NetworkConfig = new Variant.NetworkConfiguration
                {
                    AvailableAntennaSelection = Variant.NetworkConfiguration.AntennaSelection.InternalOnly,
                    WirelessAvailable = true
                }
            },
            new Variant()
            {
                Name = "1051003",
                Description = string.Empty,
                SubModels = new List<string> { "R00" },
                Uid = Guid.Parse("a1ea631e-dd22-47f9-a20c-77e40507ca81"),
                Features = new Dictionary<VariantFeature.FeatureType, Variant.FeatureState> { { VariantFeature.FeatureType.AI1_1_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.AI1_10_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.AI2_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.CANLogging, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.CAN_SAEJ1939, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Core_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Core_MMI, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.DO1_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.DO2_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.DO1_8_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPIO1, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPIO2, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Core_MMI_LED, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPS, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Accelerometer, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP1_8_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP2_5A_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP2_8_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP3_5A_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP5_100ma_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.J1708, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.WirelessCore, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.OBD2, Variant.FeatureState.EnabledWithLicence },
                                                                                              { VariantFeature.FeatureType.Ethernet_H, Variant.FeatureState.EnabledWithLicence },
                                                                                              { VariantFeature.FeatureType.Ethernet_Q, Variant.FeatureState.EnabledWithLicence },
                                                                                              { VariantFeature.FeatureType.Cell, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.BATTEMU, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.LIN, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.AUXPWR, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.LinSatelite, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Core_LinSlave, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_HTTP, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_Proprietary, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_SAEJ1939, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Scripting_Engine, Variant.FeatureState.Disabled },
                                                                                             },
                CoreConfig = new Variant.CoreConfiguration
                {
                    PhysicalCANInterfaces = 5,
                    PhysicalLINInterfaces = 0,
                    PhysicalJ1708Interfaces = 0,
                    AvailableSleepModes = new List<WakeupSourceConfiguration.SleepPowerMode> { WakeupSourceConfiguration.SleepPowerMode.Mode1 },
                    AvailableWakeupSources = new List<WakeupSourceConfiguration.WakeupSource> { WakeupSourceConfiguration.WakeupSource.GPIO1,
                                                                                                WakeupSourceConfiguration.WakeupSource.GPIO2,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN1,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN2,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN3,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN4,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN5,
                                                                                                WakeupSourceConfiguration.WakeupSource.USB },

                    AvailableOutputInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.Awake, IOManagementConfiguration.InputSource.Programming },
                    AvailableWifiInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.GPIO1, IOManagementConfiguration.InputSource.GPIO2 },
                    AvailableCANLogTriggerInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.GPIO1, IOManagementConfiguration.InputSource.GPIO2 }
                },
                StorageConfig = new Variant.StorageConfiguration
                {
                    StorageSize = 3721589162,
                    BytesPerFaultLog = 100,                 // Max 65k
                    FaultLogPageSize = 8192,                // 8k         Max 0xffffffff
                    BytesPerCANLog = 21,                    // Max 65k
                    CANLogPageSize = 8192                   // 8k         Max 0xffffffff
                },
                NetworkConfig = new Variant.NetworkConfiguration
                {
                    AvailableAntennaSelection = Variant.NetworkConfiguration.AntennaSelection.All,
                    WirelessAvailable = true
                }
            },
            new Variant()
            {
                Name = "1051004",
                Description = string.Empty,
                SubModels = new List<string> { "R00" },
                Uid = Guid.Parse("57198ded-cc54-426b-9ab7-bfff22b95230"),
                Features = new Dictionary<VariantFeature.FeatureType, Variant.FeatureState> { { VariantFeature.FeatureType.AI1_1_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.AI1_10_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.AI2_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.CANLogging, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.CAN_SAEJ1939, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Core_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Core_MMI, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.DO1_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.DO2_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.DO1_8_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPIO1, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPIO2, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Core_MMI_LED, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPS, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Accelerometer, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP1_8_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP2_5A_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP2_8_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP3_5A_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP5_100ma_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.J1708, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.WirelessCore, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.OBD2, Variant.FeatureState.EnabledWithLicence },
                                                                                              { VariantFeature.FeatureType.Ethernet_H, Variant.FeatureState.EnabledWithLicence },
                                                                                              { VariantFeature.FeatureType.Ethernet_Q, Variant.FeatureState.EnabledWithLicence },
                                                                                              { VariantFeature.FeatureType.Cell, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.BATTEMU, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.LIN, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.AUXPWR, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.LinSatelite, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Core_LinSlave, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_HTTP, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_Proprietary, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_SAEJ1939, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Scripting_Engine, Variant.FeatureState.Disabled },
                                                                                          },
                CoreConfig = new Variant.CoreConfiguration
                {
                    PhysicalCANInterfaces = 5,
                    PhysicalLINInterfaces = 0,
                    PhysicalJ1708Interfaces = 1,
                    AvailableSleepModes = new List<WakeupSourceConfiguration.SleepPowerMode> { WakeupSourceConfiguration.SleepPowerMode.Mode1,
                                                                                               WakeupSourceConfiguration.SleepPowerMode.Mode2 },

                    AvailableWakeupSources = new List<WakeupSourceConfiguration.WakeupSource> { WakeupSourceConfiguration.WakeupSource.GPIO1,
                                                                                                WakeupSourceConfiguration.WakeupSource.GPIO2,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN1,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN2,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN3,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN4,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN5,
                                                                                                WakeupSourceConfiguration.WakeupSource.USB },

                    AvailableOutputInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.Awake, IOManagementConfiguration.InputSource.Programming },
                    AvailableWifiInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.GPIO1, IOManagementConfiguration.InputSource.GPIO2 },
                    AvailableCANLogTriggerInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.GPIO1, IOManagementConfiguration.InputSource.GPIO2 }
                },
                StorageConfig = new Variant.StorageConfiguration
                {
                    StorageSize = 3721589162,
                    BytesPerFaultLog = 100,                 // Max 65k
                    FaultLogPageSize = 8192,                // 8k         Max 0xffffffff
                    BytesPerCANLog = 21,                    // Max 65k
                    CANLogPageSize = 8192                   // 8k         Max 0xffffffff
                },
                NetworkConfig = new Variant.NetworkConfiguration
                {
                    AvailableAntennaSelection = Variant.NetworkConfiguration.AntennaSelection.InternalOnly,
                    WirelessAvailable = true
                }
            },
            new Variant()
            {
                Name = "1051005",
                Description = string.Empty,
                SubModels = new List<string> { "R00", "R01" },
                Uid = Guid.Parse("42130517-501b-4d59-bbf4-5ac98de0e581"),
                Features = new Dictionary<VariantFeature.FeatureType, Variant.FeatureState> { { VariantFeature.FeatureType.AI1_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.AI1_10_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.AI2_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.CANLogging, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.CAN_SAEJ1939, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Core_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Core_MMI, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.DO1_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.DO2_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.DO1_8_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPIO1, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPIO2, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Core_MMI_LED, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.GPS, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Accelerometer, Variant.FeatureState.EnabledWithLicence },
                                                                                              { VariantFeature.FeatureType.MP1_8_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP2_5A_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP2_8_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP3_5A_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP5_100ma_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.J1708, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.WirelessCore, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.OBD2, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Ethernet_H, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Ethernet_Q, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Cell, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.BATTEMU, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.LIN, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.AUXPWR, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.LinSatelite, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Core_LinSlave, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_HTTP, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_Proprietary, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_SAEJ1939, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Scripting_Engine, Variant.FeatureState.Disabled },
                                                                                            },
                CoreConfig = new Variant.CoreConfiguration
                {
                    PhysicalCANInterfaces = 5,
                    PhysicalLINInterfaces = 0,
                    PhysicalJ1708Interfaces = 0,
                    AvailableSleepModes = new List<WakeupSourceConfiguration.SleepPowerMode> { WakeupSourceConfiguration.SleepPowerMode.Mode1,
                                                                                               WakeupSourceConfiguration.SleepPowerMode.Mode2 },

                    AvailableWakeupSources = new List<WakeupSourceConfiguration.WakeupSource> { WakeupSourceConfiguration.WakeupSource.GPIO1,
                                                                                                WakeupSourceConfiguration.WakeupSource.GPIO2,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN1,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN2,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN3,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN4,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN5,
                                                                                                WakeupSourceConfiguration.WakeupSource.USB },

                    AvailableOutputInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.Awake, IOManagementConfiguration.InputSource.Programming },
                    AvailableWifiInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.GPIO1, IOManagementConfiguration.InputSource.GPIO2 },
                    AvailableCANLogTriggerInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.GPIO1, IOManagementConfiguration.InputSource.GPIO2 }
                },
                StorageConfig = new Variant.StorageConfiguration
                {
                    StorageSize = 3721589162,
                    BytesPerFaultLog = 100,                 // Max 65k
                    FaultLogPageSize = 8192,                // 8k         Max 0xffffffff
                    BytesPerCANLog = 21,                    // Max 65k
                    CANLogPageSize = 8192                   // 8k         Max 0xffffffff
                },
                NetworkConfig = new Variant.NetworkConfiguration
                {
                    AvailableAntennaSelection = Variant.NetworkConfiguration.AntennaSelection.InternalOnly,
                    WirelessAvailable = true
                }
            },
            new Variant()
            {
                Name = "1051006",
                Description = string.Empty,
                SubModels = new List<string> { "R00" },
                Uid = Guid.Parse("18e09d3a-b24e-4e7f-8c71-ba6d88f31d2a"),
                Features = new Dictionary<VariantFeature.FeatureType, Variant.FeatureState> { { VariantFeature.FeatureType.AI1_1_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.AI1_10_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.AI2_1_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.CANLogging, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.CAN_SAEJ1939, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Core_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Core_MMI, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.DO1_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.DO2_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.DO1_8_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.GPIO1, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.GPIO2, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Core_MMI_LED, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.GPS, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Accelerometer, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.MP1_8_Readings, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.MP2_5A_Readings, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.MP2_8_Readings, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.MP3_5A_Readings, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.MP5_100ma_Readings, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.J1708, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.WirelessCore, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.OBD2, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Ethernet_H, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Ethernet_Q, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Cell, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.BATTEMU, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.LIN, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.AUXPWR, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.LinSatelite, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Core_LinSlave, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_HTTP, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_Proprietary, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_SAEJ1939, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Scripting_Engine, Variant.FeatureState.Disabled },
                                                                                            },
                CoreConfig = new Variant.CoreConfiguration
                {
                    PhysicalCANInterfaces = 5,
                    PhysicalLINInterfaces = 0,
                    PhysicalJ1708Interfaces = 1,
                    AvailableSleepModes = new List<WakeupSourceConfiguration.SleepPowerMode> { WakeupSourceConfiguration.SleepPowerMode.Mode1,
                                                                                               WakeupSourceConfiguration.SleepPowerMode.Mode2 },

                    AvailableWakeupSources = new List<WakeupSourceConfiguration.WakeupSource> { WakeupSourceConfiguration.WakeupSource.GPIO1,
                                                                                                WakeupSourceConfiguration.WakeupSource.GPIO2,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN1,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN2,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN3,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN4,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN5,
                                                                                                WakeupSourceConfiguration.WakeupSource.USB },

                    AvailableOutputInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.Awake, IOManagementConfiguration.InputSource.Programming },
                    AvailableWifiInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.GPIO1, IOManagementConfiguration.InputSource.GPIO2 },
                    AvailableCANLogTriggerInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.GPIO1, IOManagementConfiguration.InputSource.GPIO2 }
                },
                StorageConfig = new Variant.StorageConfiguration
                {
                    StorageSize = 3721589162,
                    BytesPerFaultLog = 100,                 // Max 65k
                    FaultLogPageSize = 8192,                // 8k         Max 0xffffffff
                    BytesPerCANLog = 21,                    // Max 65k
                    CANLogPageSize = 8192                   // 8k         Max 0xffffffff
                },
                NetworkConfig = new Variant.NetworkConfiguration
                {
                    AvailableAntennaSelection = Variant.NetworkConfiguration.AntennaSelection.All,
                    WirelessAvailable = true
                }
            },
            new Variant()
            {
                Name = "1051007",
                Description = string.Empty,
                SubModels = new List<string> { "R00" },
                Uid = Guid.Parse("c7f7e537-dfe9-440f-9a2f-143b4bf0a9ac"),
            Features = new Dictionary<VariantFeature.FeatureType, Variant.FeatureState> { { VariantFeature.FeatureType.AI1_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.AI1_10_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.AI2_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.CANLogging, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.CAN_SAEJ1939, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Core_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Core_MMI, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.DO1_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.DO2_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.DO1_8_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPIO1, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPIO2, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Core_MMI_LED, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPS, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Accelerometer, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP1_8_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP2_5A_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP2_8_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP3_5A_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP5_100ma_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.J1708, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.WirelessCore, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.OBD2, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Ethernet_H, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet_Q, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Cell, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.BATTEMU, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.LIN, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.AUXPWR, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.LinSatelite, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Core_LinSlave, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_HTTP, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_Proprietary, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_SAEJ1939, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Scripting_Engine, Variant.FeatureState.Disabled },
                                                                                            },
                CoreConfig = new Variant.CoreConfiguration
                {
                    PhysicalCANInterfaces = 5,
                    PhysicalLINInterfaces = 0,
                    PhysicalJ1708Interfaces = 1,
                    AvailableSleepModes = new List<WakeupSourceConfiguration.SleepPowerMode> { WakeupSourceConfiguration.SleepPowerMode.Mode1,
                                                                                               WakeupSourceConfiguration.SleepPowerMode.Mode2 },

                    AvailableWakeupSources = new List<WakeupSourceConfiguration.WakeupSource> { WakeupSourceConfiguration.WakeupSource.GPIO1,
                                                                                                WakeupSourceConfiguration.WakeupSource.GPIO2,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN1,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN2,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN3,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN4,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN5,
                                                                                                WakeupSourceConfiguration.WakeupSource.USB },

                    AvailableOutputInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.Awake, IOManagementConfiguration.InputSource.Programming },
                    AvailableWifiInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.GPIO1, IOManagementConfiguration.InputSource.GPIO2 },
                    AvailableCANLogTriggerInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.GPIO1, IOManagementConfiguration.InputSource.GPIO2 }
                },
                StorageConfig = new Variant.StorageConfiguration
                {
                    StorageSize = 3721589162,
                    BytesPerFaultLog = 100,                 // Max 65k
                    FaultLogPageSize = 8192,                // 8k         Max 0xffffffff
                    BytesPerCANLog = 21,                    // Max 65k
                    CANLogPageSize = 8192                   // 8k         Max 0xffffffff
                },
                NetworkConfig = new Variant.NetworkConfiguration
                {
                    AvailableAntennaSelection = Variant.NetworkConfiguration.AntennaSelection.All,
                    WirelessAvailable = true
                }
            },
            new Variant()
            {
                Name = "1051011",
                Description = string.Empty,
                SubModels = new List<string> { "R00" },
                Uid = Guid.Parse("728F5CB0-CCD5-4409-B1AE-2FFCC11BDAB9"),
                Features = new Dictionary<VariantFeature.FeatureType, Variant.FeatureState> { { VariantFeature.FeatureType.AI1_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.AI1_10_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.AI2_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.CANLogging, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.CAN_SAEJ1939, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Core_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Core_MMI, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.DO1_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.DO2_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.DO1_8_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPIO1, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPIO2, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Core_MMI_LED, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.GPS, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Accelerometer, Variant.FeatureState.EnabledWithLicence },
                                                                                              { VariantFeature.FeatureType.MP1_8_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP2_5A_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP2_8_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP3_5A_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP5_100ma_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.J1708, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.WirelessCore, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.OBD2, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Ethernet_H, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Ethernet_Q, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Cell, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.BATTEMU, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.LIN, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.AUXPWR, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.LinSatelite, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Core_LinSlave, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_HTTP, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_Proprietary, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_SAEJ1939, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Scripting_Engine, Variant.FeatureState.Disabled },
                                                                                            },
                CoreConfig = new Variant.CoreConfiguration
                {
                    PhysicalCANInterfaces = 5,
                    PhysicalLINInterfaces = 0,
                    PhysicalJ1708Interfaces = 0,
                    AvailableSleepModes = new List<WakeupSourceConfiguration.SleepPowerMode> { WakeupSourceConfiguration.SleepPowerMode.Mode1,
                                                                                               WakeupSourceConfiguration.SleepPowerMode.Mode2 },

                    AvailableWakeupSources = new List<WakeupSourceConfiguration.WakeupSource> { WakeupSourceConfiguration.WakeupSource.GPIO1,
                                                                                                WakeupSourceConfiguration.WakeupSource.GPIO2,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN1,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN2,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN3,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN4,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN5,
                                                                                                WakeupSourceConfiguration.WakeupSource.USB },

                    AvailableOutputInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.Awake, IOManagementConfiguration.InputSource.Programming },
                    AvailableWifiInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.GPIO1, IOManagementConfiguration.InputSource.GPIO2 },
                    AvailableCANLogTriggerInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.GPIO1, IOManagementConfiguration.InputSource.GPIO2 }
                },
                StorageConfig = new Variant.StorageConfiguration
                {
                    StorageSize = 3721589162,
                    BytesPerFaultLog = 100,                 // Max 65k
                    FaultLogPageSize = 8192,                // 8k         Max 0xffffffff
                    BytesPerCANLog = 21,                    // Max 65k
                    CANLogPageSize = 8192                   // 8k         Max 0xffffffff
                },
                NetworkConfig = new Variant.NetworkConfiguration
                {
                    AvailableAntennaSelection = Variant.NetworkConfiguration.AntennaSelection.InternalOnly,
                    WirelessAvailable = true
                }
            },
            new Variant()
            {
                Name = "1051012",
                Description = string.Empty,
                SubModels = new List<string> { "R00" },
                Uid = Guid.Parse("0137D2BD-1626-4401-977D-ECB73A5EE983"),
            Features = new Dictionary<VariantFeature.FeatureType, Variant.FeatureState> { { VariantFeature.FeatureType.AI1_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.AI1_10_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.AI2_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.CANLogging, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.CAN_SAEJ1939, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Core_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Core_MMI, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.DO1_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.DO2_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.DO1_8_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPIO1, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPIO2, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Core_MMI_LED, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.GPS, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Accelerometer, Variant.FeatureState.EnabledWithLicence },
                                                                                              { VariantFeature.FeatureType.MP1_8_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP2_5A_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP2_8_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP3_5A_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP5_100ma_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.J1708, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.WirelessCore, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.OBD2, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Ethernet_H, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Ethernet_Q, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Cell, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.BATTEMU, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.LIN, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.AUXPWR, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.LinSatelite, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Core_LinSlave, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_HTTP, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_Proprietary, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_SAEJ1939, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Scripting_Engine, Variant.FeatureState.Disabled },
                                                                                            },
                CoreConfig = new Variant.CoreConfiguration
                {
                    PhysicalCANInterfaces = 5,
                    PhysicalLINInterfaces = 0,
                    PhysicalJ1708Interfaces = 0,
                    AvailableSleepModes = new List<WakeupSourceConfiguration.SleepPowerMode> { WakeupSourceConfiguration.SleepPowerMode.Mode1,
                                                                                               WakeupSourceConfiguration.SleepPowerMode.Mode2 },

                    AvailableWakeupSources = new List<WakeupSourceConfiguration.WakeupSource> { WakeupSourceConfiguration.WakeupSource.GPIO1,
                                                                                                WakeupSourceConfiguration.WakeupSource.GPIO2,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN1,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN2,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN3,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN4,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN5,
                                                                                                WakeupSourceConfiguration.WakeupSource.USB },

                    AvailableOutputInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.Awake, IOManagementConfiguration.InputSource.Programming },
                    AvailableWifiInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.GPIO1, IOManagementConfiguration.InputSource.GPIO2 },
                    AvailableCANLogTriggerInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.GPIO1, IOManagementConfiguration.InputSource.GPIO2 }
                },
                StorageConfig = new Variant.StorageConfiguration
                {
                    StorageSize = 3721589162,
                    BytesPerFaultLog = 100,                 // Max 65k
                    FaultLogPageSize = 8192,                // 8k         Max 0xffffffff
                    BytesPerCANLog = 21,                    // Max 65k
                    CANLogPageSize = 8192                   // 8k         Max 0xffffffff
                },
                NetworkConfig = new Variant.NetworkConfiguration
                {
                    AvailableAntennaSelection = Variant.NetworkConfiguration.AntennaSelection.InternalOnly,
                    WirelessAvailable = true
                }
            },
            new Variant()
            {
                Name = "1051014",
                Description = string.Empty,
                SubModels = new List<string> { "R00" },
                Uid = Guid.Parse("582dc466-6f20-4e2c-ac1e-82b7792e3601"),
            Features = new Dictionary<VariantFeature.FeatureType, Variant.FeatureState> { { VariantFeature.FeatureType.AI1_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.AI1_10_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.AI2_1_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.CANLogging, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.CAN_SAEJ1939, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Core_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Core_MMI, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.DO1_1_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.DO2_1_Configuration, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.DO1_8_Configuration, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPIO1, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.GPIO2, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Core_MMI_LED, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.GPS, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Accelerometer, Variant.FeatureState.EnabledWithLicence },
                                                                                              { VariantFeature.FeatureType.MP1_8_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP2_5A_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP2_8_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP3_5A_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.MP5_100ma_Readings, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.J1708, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.WirelessCore, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.OBD2, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Ethernet_H, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Ethernet_Q, Variant.FeatureState.Enabled },
                                                                                              { VariantFeature.FeatureType.Cell, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.BATTEMU, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.LIN, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.AUXPWR, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.LinSatelite, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Core_LinSlave, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_HTTP, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_Proprietary, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Ethernet1_SAEJ1939, Variant.FeatureState.Disabled },
                                                                                              { VariantFeature.FeatureType.Scripting_Engine, Variant.FeatureState.Disabled },
                                                                                            },
                CoreConfig = new Variant.CoreConfiguration
                {
                    PhysicalCANInterfaces = 5,
                    PhysicalLINInterfaces = 1,
                    PhysicalJ1708Interfaces = 0,
                    AvailableSleepModes = new List<WakeupSourceConfiguration.SleepPowerMode> { WakeupSourceConfiguration.SleepPowerMode.Mode1,
                                                                                               WakeupSourceConfiguration.SleepPowerMode.Mode2 },

                    AvailableWakeupSources = new List<WakeupSourceConfiguration.WakeupSource> { WakeupSourceConfiguration.WakeupSource.GPIO1,
                                                                                                WakeupSourceConfiguration.WakeupSource.GPIO2,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN1,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN2,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN3,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN4,
                                                                                                WakeupSourceConfiguration.WakeupSource.CAN5,
                                                                                                WakeupSourceConfiguration.WakeupSource.USB },

                    AvailableOutputInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.Awake, IOManagementConfiguration.InputSource.Programming },
                    AvailableWifiInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.GPIO1, IOManagementConfiguration.InputSource.GPIO2 },
                    AvailableCANLogTriggerInputSources = new List<IOManagementConfiguration.InputSource> { IOManagementConfiguration.InputSource.GPIO1, IOManagementConfiguration.InputSource.GPIO2 }
                },
                StorageConfig = new Variant.StorageConfiguration
                {
                    StorageSize = 3721589162,
                    BytesPerFaultLog = 100,                 // Max 65k
                    FaultLogPageSize = 8192,                // 8k         Max 0xffffffff
                    BytesPerCANLog = 21,                    // Max 65k
                    CANLogPageSize = 8192                   // 8k         Max 0xffffffff
                },
                NetworkConfig = new Variant.NetworkConfiguration
                {
                    AvailableAntennaSelection = Variant.NetworkConfiguration.AntennaSelection.InternalOnly,
                    WirelessAvailable = true
                }
            },
        };
        #endregion

        #region Delegates
        /// <summary>
        /// Takes no arguments, so a handler learns the new selection only by reading
        /// SelectedVariant on the manager it subscribed to. The previous selection is not passed
        /// along, and because the setter overwrites the stored Guid before raising the event, a
        /// handler can no longer recover it. A handler that needs the old value must have cached it
        /// itself beforehand.
        /// </summary>
        public delegate void SelectedVariantChangedDelegate();
        #endregion

        #region Events
        /// <summary>
        /// Raised synchronously from the SelectedVariant setter after the new Guid is stored. It
        /// fires on every assignment: re-assigning the current variant, assigning null, and
        /// assignments routed through SelectFromUid. The constructor's initial selection writes the
        /// field directly and raises nothing. Handlers run on the assigning thread before the
        /// setter returns. If one throws, the exception reaches the assigning code, the new Guid
        /// stays in place, and handlers later in the invocation list don't run for that assignment.
        /// </summary>
        public event SelectedVariantChangedDelegate SelectedVariantChanged;
        #endregion

        #region Constructors
        /// <summary>
        /// Internal, so only code in this assembly creates managers. Each new manager starts on the
        /// entry named 1051001 and raises no SelectedVariantChanged for that first choice; no
        /// handler could be attached before the constructor returns anyway. Code that reacts to the
        /// event should therefore also read SelectedVariant once right after subscribing, or it
        /// misses the initial selection.
        /// </summary>
        internal VariantManager()
        {
            // The default is resolved by name rather than by a Guid literal, so changing that
            // entry's Uid string leaves the default intact while renaming the entry does not. If
            // no entry carries this name, LookupVariantByName returns Guid.Empty and the manager
            // starts with that in place of a listed Uid. The field is written directly instead of
            // through the SelectedVariant setter, which is why no event fires here.
            this.selectedVariant = this.LookupVariantByName("1051001");
        }
        #endregion

        #region Methods
        /// <summary>
        /// Name-to-Guid lookup used only by the constructor; the public counterpart
        /// GetVariantByName returns the Variant instead. Names are compared with string ==, which
        /// is ordinal and case-sensitive. No trimming is done, so a name with a trailing space
        /// finds nothing. Every listed Name is set, so a null argument simply finds no match rather
        /// than throwing. When entries shared a name, the first one in table order would supply the
        /// Guid.
        /// </summary>
        private Guid LookupVariantByName(string name)
        {
            // Guid.Empty is the miss result. It is set up front and only replaced when a match
            // turns up, so every path out of the method returns a Guid and none returns a null
            // Variant.
            Guid uid = Guid.Empty;
            // Linear scan in table order. The lambda captures name, and FirstOrDefault stops at
            // the first entry whose Name matches. For a name like 1051014, every earlier entry in
            // the ten-entry table is checked first.
            Variant variant = variants.FirstOrDefault(x => x.Name == name);
            // FirstOrDefault gives null for a reference type when nothing matches; Variant is
            // compared with null here, so it is a class. A null result leaves uid at Guid.Empty.
            if (variant != null)
            {
                // Only the Guid of the found entry leaves this method. The caller stores that Guid
                // and looks the Variant up again on every read of SelectedVariant.
                uid = variant.Uid;
            }
            return uid;
        }

        /// <summary>
        /// Guid-to-Variant resolver behind the SelectedVariant getter, SelectFromUid and
        /// GetVariantByUid. It never returns null. A hit returns the shared table object itself,
        /// not a copy, so property changes made to it are visible to every manager and every later
        /// lookup. Guid comparison is by value, so a Guid obtained elsewhere with the same digits
        /// matches the entry.
        /// </summary>
        private Variant VariantFromUid(Guid uid)
        {
            // Linear scan over the ten entries, first match in table order. Guid equality ignores
            // how the Guid text was written, so the upper-case Uid strings of 1051011 and 1051012
            // match the same as the lower-case ones; Guid.Parse also accepts either case.
            Variant variant = variants.FirstOrDefault(x => x.Uid == uid);
            if (variant != null)
            {
                // Returned by reference: the caller holds the table entry itself, and any edit to
                // its Features map or config objects changes the catalogue for all managers.
                return variant;
            }
            // A miss builds a brand-new Variant on each call instead of reusing a cached one. Two
            // misses give two distinct objects, edits made to one are gone on the next call, and
            // the object is outside the table, so GetVariants and ContainsVariant never see it.
            // What its properties hold depends on Variant's own construction. Callers that need to
            // tell a miss from a hit call ContainsVariant with the same Guid.
            return new Variant();
        }
        #endregion

        #region Properties
        /// <summary>
        /// The getter resolves the stored Guid on each read. The setter keeps only the assigned
        /// variant's Uid and then raises SelectedVariantChanged. Reading twice in a row costs two
        /// table scans, so callers that use the selection repeatedly can hold on to the returned
        /// Variant; it is the shared table entry whenever the Guid matches one.
        /// </summary>
        internal Variant SelectedVariant
        {
            // Worked case: after SelectFromUid with the Uid of 1051002, each read passes 1051001
            // and returns the 1051002 table entry, the same reference every time. If the stored
            // Guid matches no entry, each read returns a different fresh Variant, so comparing two
            // reads by reference gives false and changes made to one read are lost by the next.
            get { return this.VariantFromUid(this.selectedVariant); }
            // The setter accepts any Variant, listed or not, and performs no check that the Uid
            // belongs to the table; only SelectFromUid filters out unknown Guids before assigning.
            set
            {
                // Only the value's Uid is kept. Assigning a different object that carries a table
                // entry's Uid makes the getter return the table entry, not the object that was
                // assigned. Assigning a Variant whose Uid isn't listed is accepted silently, and
                // the getter then builds fresh Variant objects on each read.
                if (value != null)
                {
                    // The reference to value is not retained, so later edits to a Variant that
                    // isn't in the table have no effect on what SelectedVariant returns.
                    this.selectedVariant = value.Uid;
                }
                else
                {
                    // null clears the selection to Guid.Empty instead of throwing. The event below
                    // still fires, so handlers must expect a read of SelectedVariant to return a
                    // fallback object after a null assignment.
                    this.selectedVariant = Guid.Empty;
                }
                // The ?. operator skips the call when no handler is attached, so assigning with no
                // subscribers is allowed. The event fires unconditionally, after both branches,
                // without comparing old and new Guids. Handlers can't assume the selection
                // actually changed: assigning 1051005 twice raises the event twice.
                SelectedVariantChanged?.Invoke();
            }
        }
        #endregion

        #region  Public Methods
        /// <summary>
        /// Assigns through the SelectedVariant setter, so SelectedVariantChanged fires for this
        /// selection as well. An unknown uid selects nothing and returns false.
        /// </summary>
        internal bool SelectFromUid(Guid uid)
        {
            // The membership test lets an unknown Guid through to nothing: without it, the setter
            // would store any Guid and fire the event. A successful call scans the table twice,
            // once in ContainsVariant and once in VariantFromUid, and each later read of
            // SelectedVariant scans it again.
            if (this.ContainsVariant(uid))
            {
                // VariantFromUid returns the table entry whose Uid equals uid, and the setter
                // stores that same Uid back. The stored value is what direct assignment of uid
                // would give, but going through the setter is what raises SelectedVariantChanged.
                this.SelectedVariant = this.VariantFromUid(uid);
                // true means the selection now names a listed variant and the event has already
                // run; any exception from a handler propagates instead of reaching this return.
                return true;
            }
            // A miss leaves the current selection untouched and raises no event. For example,
            // SelectFromUid(Guid.NewGuid()) returns false and SelectedVariant keeps returning
            // whatever it returned before.
            return false;
        }

        /// <summary>
        /// Name-to-Variant lookup with the same ordinal, case-sensitive, first-match comparison as
        /// LookupVariantByName and the same fresh-object fallback as VariantFromUid.
        /// GetVariantByName with a name not in the table returns a new Variant that nothing marks
        /// as a miss. ContainsVariant takes a Guid, so a caller checking a name must compare the
        /// returned object's Name with the one asked for, or search GetVariants.
        /// </summary>
        internal Variant GetVariantByName(string name)
        {
            // Same scan as in LookupVariantByName; with ten entries the cost is at most ten string
            // comparisons per call.
            Variant variant = variants.FirstOrDefault(x => x.Name == name);
            if (variant != null)
            {
                // The shared table object, not a copy; edits to it change the catalogue for every
                // manager.
                return variant;
            }
            // A new object on each miss, never cached and never added to the table. Passing it to
            // the SelectedVariant setter stores its Uid, which the getter then resolves on its own
            // terms.
            return new Variant();
        }

        /// <summary>
        /// Exposes the private resolver with identical behaviour: the shared entry on a hit, a
        /// fresh Variant on a miss, and never null.
        /// </summary>
        internal Variant GetVariantByUid(Guid uid)
        {
            // Unlike SelectFromUid, this only reads; it neither changes the selection nor raises
            // SelectedVariantChanged, whatever Guid is passed.
            return this.VariantFromUid(uid);
        }

        /// <summary>
        /// The only pure membership test. It repeats the scan instead of calling VariantFromUid
        /// because that method never returns null and so cannot signal a miss. SelectFromUid calls
        /// this before selecting; other callers can use it to tell whether GetVariantByUid or
        /// SelectedVariant will hand back a table entry or a fallback object.
        /// </summary>
        internal bool ContainsVariant(Guid uid)
        {
            // First match is enough; the order of the table does not affect the answer, only
            // whether any entry carries the Guid.
            Variant variant = variants.FirstOrDefault(x => x.Uid == uid);
            // A plain null check suffices because FirstOrDefault yields null only when no entry
            // matched; every Variant in the table is non-null.
            return variant != null;
        }

        /// <summary>
        /// Hands out a new list on each call. Callers may add, remove or reorder its items without
        /// touching the table. The items are the same Variant references, though, so editing a
        /// returned Variant's properties changes the shared catalogue. Order follows the table,
        /// from 1051001 first to 1051014 last, which also decides which entry wins a first-match
        /// lookup.
        /// </summary>
        internal List<Variant> GetVariants()
        {
            // The List constructor copies the element references once; later calls see any edits
            // made to the Variants themselves, but never the additions or removals a caller made
            // to an earlier copy.
            return new List<Variant>(variants);
        }

        /// <summary>
        /// Maps a feature type to its display name through the copy of
        /// VariantFeature.VariantFeatureLookup taken at type initialization. The result doesn't
        /// depend on the selected variant or on any Features map, and it never returns null for a
        /// type missing from the lookup.
        /// </summary>
        internal string FeatureNameFromType(VariantFeature.FeatureType type)
        {
            // Linear scan in lookup order; if two entries share a Type, the earlier entry's Name
            // is returned.
            VariantFeature feature = variantFeatures.FirstOrDefault(x => x.Type == type);
            if (feature != null)
            {
                // A matching entry's Name is returned as stored; if that Name is null, the caller
                // receives null, since only a missing entry triggers the fallback below.
                return feature.Name;
            }
            // Fixed fallback text for any type absent from the copied lookup. A caller can't tell
            // it apart from a real entry whose Name is this same text, so code that must detect a
            // missing type has to consult the lookup itself.
            return "Unknown feature";
        }

        /// <summary>
        /// Returns a new list each call, in declaration order from AI1_1_Configuration to OBD2, so
        /// callers can sort or trim it without affecting IsFeatureImplemented. The answer is the
        /// same for every manager and every selected variant.
        /// </summary>
        public List<VariantFeature.FeatureType> GetImplementedFeatureList()
        {
            // FeatureType values are enum members, so the copy shares nothing mutable with the
            // static list.
            return new List<VariantFeature.FeatureType>(ImplementedFeatures);
        }

        /// <summary>
        /// Checks the static list only. A feature's state in the selected variant plays no part:
        /// IsFeatureImplemented(GPS) is false even though 1051006 marks GPS Enabled, and
        /// IsFeatureImplemented(Accelerometer) is true even for 1051001, where it is Disabled.
        /// </summary>
        public bool IsFeatureImplemented(VariantFeature.FeatureType f)
        {
            // List.Contains compares enum values with default equality and walks all eight entries
            // on a miss; an integer cast to FeatureType that matches no listed member returns
            // false.
            return ImplementedFeatures.Contains(f);
        }
        #endregion
    }
}
