/*
 * Keeps the configuration being edited in one static DataStorage instance and moves it between
 * three forms: freshly built defaults, an XML project file, and the TargetConfiguration object
 * exchanged with a device. NewConfig builds defaults sized to the fixed bus counts and the
 * selected variant. SaveProjectFile and LoadProjectFile serialise DataStorage with XmlSerializer.
 * FromTargetConfigObject rebuilds the store from a TargetConfiguration, and
 * BuildTargetConfiguration produces one from it. Both load paths end in PostLoad, which selects
 * the variant named by ModelUid, links table entries back to their tables and clears the edit
 * flag. CheckConfigAgainstVariant compares the current store with a chosen variant and returns
 * graded conflicts; most static methods read DataStore, which is null until InitDataManager or a
 * successful LoadProjectFile assigns it.
 */
using Seldelio.ZENDAVIK.Config;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.FeatureLicensing;
using Seldelio.ZENDAVIK.J1939.Types;
using static Seldelio.ZENDAVIK.ModuleIdentification.ModuleIdentificationData;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.Support.SystemSecurity;
using Seldelio.ZENDAVIK.Support.Types;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Seldelio.ZENDAVIK.Configuration.Tool.Data
{
    public static class DataManager
    {
        /// <summary>
        /// Access level for the current store. NewConfig starts a store at Edit. LoadProjectFile
        /// sets Edit when the file has no edit password and None when it has one.
        /// UnlockWithPassword raises the level to View or Edit when a password matches.
        /// </summary>
        public enum UnlockLevel
        {
            None,
            View,
            Edit
        }

        /// <summary>
        /// Raised with true by OnDataItemEdited and with false by ClearTrackedDataEdits, so a
        /// subscriber sees every change of ConfigurationEdited and also repeated edits while the
        /// flag is already set.
        /// </summary>
        public static event GenericSingleBoolDelegate ConfigurationEditedByUser;
        /// <summary>
        /// Raised when the ManagementEnabled property of a per-bus J1939 entry created by NewConfig
        /// changes; J1939ConfigurationChanged does the filtering.
        /// </summary>
        public static event GenericProxyFunctionDelegate J1939ManagementEdited;
        /// <summary>
        /// Raised when the Enabled property of a LIN port created by NewConfig changes;
        /// DataStorage_PropertyChanged does the filtering.
        /// </summary>
        public static event GenericProxyFunctionDelegate LINEnabledEdited;

        /// <summary>
        /// Root object of a project. XmlSerializer writes every public field not marked XmlIgnore
        /// to the project file. The parameterless constructor fills every section with defaults,
        /// and deserialisation then overwrites those defaults with what the file holds.
        /// </summary>
        public class DataStorage
        {
            /// <summary>
            /// Number of CAN ports the tool models. NewConfig creates exactly this many port,
            /// logging, routing and J1939 entries, and the import and export loops clamp bus
            /// indexes to it.
            /// </summary>
            public const int PhysicalCANBusCountMax = 5;
            /// <summary>
            /// Number of LIN ports modelled. NewConfig creates this many LIN port entries, and LIN
            /// imports stop after this many tables.
            /// </summary>
            public const int PhysicalLINBusCountMax = 4;

            /// <summary>
            /// Oldest project file version LoadProjectFile accepts; a file stamped lower returns
            /// UnsupportedVersion.
            /// </summary>
            public const int ConfigurationVersionMin = 19;
            /// <summary>
            /// Newest accepted version, and the value SaveProjectFile stamps on every file it
            /// writes, so a file loaded at 19 is saved back as 24.
            /// </summary>
            public const int ConfigurationVersionMax = 24;

            /// <summary>
            /// The project file format version the file was saved as; a file outside
            /// ConfigurationVersionMin..ConfigurationVersionMax is refused on load.
            /// </summary>
            public int ConfigurationVersion;

            public const string RemoteModuleSoftwareDirectory = "msw";
            public const string RemoteCustomApplicationObjectDirectory = "cao";

            /// <summary>
            /// Compared by UnlockWithPassword for Edit access. When it is null or empty,
            /// LoadProjectFile opens the file at Edit straight away. NewConfig does not clear it.
            /// </summary>
            public string EditPassword;
            /// <summary>
            /// Compared by UnlockWithPassword for View access; a null or empty value never matches
            /// any input.
            /// </summary>
            public string ViewPassword;
            /// <summary>
            /// Not written to the file, so each load derives the level again from EditPassword
            /// instead of taking it from the file.
            /// </summary>
            [System.Xml.Serialization.XmlIgnore]
            public UnlockLevel PasswordUnlockLevel;

            /// <summary>
            /// Identifies the variant this configuration targets. PostLoad selects the variant with
            /// this UID, BuildTargetConfiguration exports it as lastSelectedVariant, and
            /// FromTargetConfigObject parses it back. NewConfig never assigns it, so it survives
            /// resets.
            /// </summary>
            public Guid ModelUid;

            /// <summary>
            /// Routing entries for 29-bit identifiers. PostLoad tags each entry x29Bit and hands it
            /// this table's duplicate check.
            /// </summary>
            public CANRoutingTable CANRoutingTable29Bit;
            /// <summary>
            /// Routing entries for 11-bit identifiers. PostLoad tags each entry x11Bit and hands it
            /// this table's duplicate check.
            /// </summary>
            public CANRoutingTable CANRoutingTable11Bit;
            /// <summary>
            /// Routing mode plus one pass or block relationship list per bus. The importer expects
            /// the item at index k to have Bus equal to k.
            /// </summary>
            public CANRoutingOptions CANRouterOptions;
            public CANConfiguration CANConfig;
            public LINConfiguration LINConfig;
            /// <summary>
            /// LIN to J1939 translation entries. Export groups them by each entry's LINBus.
            /// </summary>
            public LINTranslationTable LINTranslationTable;
            public VersionInformation VersionInfo;
            public J1939ManagementConfiguration J1939Configuration;
            public WakeupSourceConfiguration WakeupSourceConfig;
            public IOManagementConfiguration IOManagementConfig;
            public NetworkConfiguration NetConfig;
            public TimeDateConfiguration TimeDateConfig;
            public ModuleCoreManager ModuleManager;
            /// <summary>
            /// Named users and the anonymous user. LoadProjectFile rebuilds the permission table of
            /// each of them after deserialisation.
            /// </summary>
            public UserAccountManager UserManager;
            public LoggingConfiguration LoggingConfig;
            /// <summary>
            /// The only section NewConfig keeps. An existing instance is reinitialised in place, so
            /// references to it stay valid.
            /// </summary>
            public StorageManagement StorageManager;
            public CustomApplicationManager CustomAppManager;

            /// <summary>
            /// Reads the level of the static DataManager.DataStore, not this instance's own field.
            /// View and Edit pass through unchanged; anything else, including a value outside the
            /// enum, gives None.
            /// </summary>
            [System.Xml.Serialization.XmlIgnore]
            public UnlockLevel ResultantUnlockLevel
            {
                get
                {
                    switch (DataManager.DataStore.PasswordUnlockLevel)
                    {
                        case UnlockLevel.View:
                            return UnlockLevel.View;
                        case UnlockLevel.Edit:
                            return UnlockLevel.Edit;
                        default:
                            return UnlockLevel.None;
                    }
                }
            }

            [System.Xml.Serialization.XmlIgnore]
            public static Dictionary<int, string> CANBusEnumeration
            {
                get
                {
                    // Builds a new dictionary on every get, mapping each bus index to a one-based
                    // label: 0 to "CAN 1" up to 4 to "CAN 5".
                    Dictionary<int, string> Result = new Dictionary<int, string>();
                    for (int i = 0; i < PhysicalCANBusCountMax; i++)
                    {
                        Result.Add(i, "CAN " + (i + 1).ToString());
                    }
                    return Result;
                }
            }

            [System.Xml.Serialization.XmlIgnore]
            public static Dictionary<int, string> AllowableJ1939SourceAddresses
            {
                get
                {
                    // Keys 0 to 253 inclusive, 254 entries, each labelled in two-digit hex, so 10
                    // becomes "0x0A" and 253 becomes "0xFD". The values 254 and 255 are not
                    // offered.
                    Dictionary<int, string> Result = new Dictionary<int, string>();
                    for (int i = 0; i <= 253; i++)
                    {
                        Result.Add(i, "0x" + i.ToString("X2"));
                    }
                    return Result;
                }
            }

            [System.Xml.Serialization.XmlIgnore]
            public static Dictionary<uint, string> AvailableJ1939PropietaryPGNs
            {
                get
                {
                    // 0xEF00 plus every value from 0xFF00 to 0xFFFF, 257 entries in all. X2 sets
                    // only a minimum width, so 0xFF05 is labelled "0xFF05". The uint counter
                    // reaches 0x10000 without wrapping, so the loop ends.
                    Dictionary<uint, string> Result = new Dictionary<uint, string>();
                    Result.Add(0xEF00, "0xEF00");
                    for (uint i = 0xFF00; i <= 0xFFFF; i++)
                    {
                        Result.Add(i, "0x" + i.ToString("X2"));
                    }
                    return Result;
                }
            }

            [System.Xml.Serialization.XmlIgnore]
            public static Dictionary<int, string> LINBusEnumeration
            {
                get
                {
                    // Same pattern as CANBusEnumeration for LIN: 0 to "LIN 1" up to 3 to "LIN 4",
                    // rebuilt on every get.
                    Dictionary<int, string> Result = new Dictionary<int, string>();
                    for (int i = 0; i < PhysicalLINBusCountMax; i++)
                    {
                        Result.Add(i, "LIN " + (i + 1).ToString());
                    }
                    return Result;
                }
            }

            /// <summary>
            /// Resets every section to defaults unless keepCurrentConfig is true; in both cases the
            /// edit flag is cleared. ModelUid, both passwords and ConfigurationVersion are never
            /// assigned here and keep their current values. Wakeup and IO option lists depend on
            /// VariantManager.SelectedVariant, so a variant should be selected before calling this
            /// when those lists matter.
            /// </summary>
            public void NewConfig(bool keepCurrentConfig)
            {
                if (!keepCurrentConfig)
                {
                    // Each section is replaced by a new object. Code still holding a previous
                    // section object keeps working on the discarded one.
                    CANRoutingTable29Bit = new CANRoutingTable();
                    CANRoutingTable11Bit = new CANRoutingTable();
                    CANRouterOptions = new CANRoutingOptions();
                    CANConfig = new CANConfiguration();
                    VersionInfo = new VersionInformation();
                    J1939Configuration = new J1939ManagementConfiguration();
                    LINTranslationTable = new LINTranslationTable();
                    LINConfig = new LINConfiguration();
                    WakeupSourceConfig = new WakeupSourceConfiguration();
                    IOManagementConfig = new IOManagementConfiguration();
                    NetConfig = new NetworkConfiguration();
                    TimeDateConfig = new TimeDateConfiguration();
                    ModuleManager = new ModuleCoreManager();
                    UserManager = new UserAccountManager();
                    LoggingConfig = new LoggingConfiguration();
                    CustomAppManager = new CustomApplicationManager();
                    // StorageManager is the one section kept. An existing instance gets
                    // RequestReinit instead of being replaced.
                    if (StorageManager == null) StorageManager = new StorageManagement();
                    else StorageManager.RequestReinit();

                    // A new configuration opens fully editable, even when passwords remain from
                    // the previous one.
                    PasswordUnlockLevel = UnlockLevel.Edit;
                    CANRouterOptions.RouteMode = CANRoutingOptions.RoutingMode.J1939Pgn;
                    // It's really important that these items are in order by number...
                    CANConfig.PortProperties = new List<CANConfiguration.CANPortProperties>();
                    // Ids equal list position. The importer and exporter depend on this when they
                    // index PortProperties, the CAN logging port list and the routing
                    // relationships by bus number. All five ports start at 250000 baud with
                    // logging off.
                    for (int i = 0; i < PhysicalCANBusCountMax; i++)
                    {
                        CANConfig.PortProperties.Add(new CANConfiguration.CANPortProperties() { Id = i, BaudRate = 250000 });
                        LoggingConfig.CANLoggingConfig.PortProperties.Add(new CANLoggingConfiguration.CANLoggingPortSettings() { Id = i, Enabled = false });
                    }
                    // Builds one routing configuration per bus, holding a Pass relationship to
                    // every other bus: four relationships per bus with five buses, and none to
                    // itself. FromTargetConfigObject checks that Bus equals the list index before
                    // applying imported relationships.
                    for (int i = 0; i < PhysicalCANBusCountMax; i++)
                    {
                        CANRoutingOptions.BusRoutingConfiguration Bus = new CANRoutingOptions.BusRoutingConfiguration();
                        Bus.Bus = i;
                        Bus.BusRelationships = new List<CANRoutingOptions.BusRoutingConfiguration.PortPair>();
                        for (int j = 0; j < PhysicalCANBusCountMax; j++)
                        {
                            if (i != j) Bus.BusRelationships.Add(new CANRoutingOptions.BusRoutingConfiguration.PortPair() { Bus = j, Mode = CANRoutingOptions.BusRoutingConfiguration.FilterMode.Pass });
                        }
                        CANRouterOptions.BusRoutingConfigurations.Add(Bus);
                    }
                    LINConfig.LINProperties = new List<LINConfiguration.LINPortProperties>();
                    // LIN ports start at 9600 baud. The handler is attached to each port object
                    // created here, so an Enabled change on these objects raises LINEnabledEdited.
                    for (int i = 0; i < PhysicalLINBusCountMax; i++)
                    {
                        LINConfig.LINProperties.Add(new LINConfiguration.LINPortProperties() { Id = i, BaudRate = 9600 });
                        LINConfig.LINProperties[i].PropertyChanged += DataStorage_PropertyChanged;
                    }
                    WakeupSourceConfig.WakeupTimeout = 30;
                    // A new configuration is numbered 0.0.1, which BuildTargetConfiguration
                    // exports as "0.0.1".
                    VersionInfo.Major = 0;
                    VersionInfo.Minor = 0;
                    VersionInfo.Build = 1;
                    VersionInfo.Label = "New PVSG configuration.";
                    J1939Configuration.J1939Configurations = new List<J1939ManagementConfiguration.J1939Config>();
                    // One J1939 entry per CAN bus, with J1939 and management disabled and the same
                    // default source address and NAME on every bus. Each entry is subscribed so
                    // that ManagementEnabled changes raise J1939ManagementEdited.
                    for (int i = 0; i < PhysicalCANBusCountMax; i++)
                    {
                        J1939Configuration.J1939Configurations.Add(new J1939ManagementConfiguration.J1939Config() { CANBusId = i, ManagementEnabled = false, IsJ1939Enabled = false, ManagementSourceAddress = 37, Name = new J1939Name() { ArbAddressCapable = 0, ManufacturerCode = 71, IdentityNumber = 1051001 } });
                        J1939Configuration.J1939Configurations[i].PropertyChanged += J1939ConfigurationChanged;
                    }
                    // Ethernet and wireless both start disabled, each in DHCP server mode with its
                    // own static address, netmask and DHCP range. Wireless starts as an open
                    // access point on band 2.4 channel 11 with the internal antenna, and discovery
                    // starts enabled.
                    NetConfig.EthernetEnabled = false;
                    NetConfig.EthernetManagementEnabled = false;
                    NetConfig.WirelessEnabled = false;
                    NetConfig.EthernetAddressMode = NetworkConfiguration.AddressMode.DHCPServer;
                    NetConfig.EthernetStaticAddress = new NetworkConfiguration.SerialisableIPAddress("10.62.7.1");
                    NetConfig.EthernetStaticNetmask = new NetworkConfiguration.SerialisableIPAddress("255.255.255.240");
                    NetConfig.EthernetDHCPStartAddress = new NetworkConfiguration.SerialisableIPAddress("10.62.7.10");
                    NetConfig.EthernetDHCPEndAddress = new NetworkConfiguration.SerialisableIPAddress("10.62.7.14");
                    NetConfig.WirelessAddressMode = NetworkConfiguration.AddressMode.DHCPServer;
                    NetConfig.WirelessStaticAddress = new NetworkConfiguration.SerialisableIPAddress("10.7.62.1");
                    NetConfig.WirelessStaticNetmask = new NetworkConfiguration.SerialisableIPAddress("255.255.255.240");
                    NetConfig.WirelessDHCPStartAddress = new NetworkConfiguration.SerialisableIPAddress("10.7.62.10");
                    NetConfig.WirelessDHCPEndAddress = new NetworkConfiguration.SerialisableIPAddress("10.7.62.14");
                    NetConfig.WirelessOpMode = NetworkConfiguration.WirelessMode.AccessPoint;
                    NetConfig.WirelessSSID = "PVSG";
                    NetConfig.WirelessSecurity = NetworkConfiguration.WirelessSecurityMode.Open;
                    NetConfig.WirelessSecurityKey = string.Empty;
                    NetConfig.WirelessSSIDSuffix = NetworkConfiguration.WirelessSSIDSuffixType.None;
                    NetConfig.AntennaMode = NetworkConfiguration.WirelessAntennaMode.Internal;
                    NetConfig.DiscoveryEnabled = true;
                    NetConfig.DiscoveryPort = 62712;
                    NetConfig.CommsPort = 62714;
                    NetConfig.WirelessFrequency = new NetworkConfiguration.BandChannelConfig() { Band = NetworkConfiguration.BandChannelConfig.Bands.Band2_4, Channel = 11 };
                    TimeDateConfig.Source = TimeDateConfiguration.TimeDateSource.None;
                    TimeDateConfig.J1939SourceBus = 0;
                    ModuleManager = new ModuleCoreManager();
                    // Module checking starts with no action for missing or unknown modules, one
                    // programming job at a time per bus, and both system messages off with PGN
                    // 0xFF00.
                    ModuleManager.MissingModuleAction = ModuleIdentityTypes.MissingModuleActions.DoNothing;
                    ModuleManager.UnknownModuleAction = ModuleIdentityTypes.UnknownModuleActions.DoNothing;
                    ModuleManager.ConcurrencyPolicy = ModuleIdentityTypes.ConcurrencyOptions.OneAtATimePerBus;
                    ModuleManager.ModuleCheckHoldOffTime = ModuleIdentityTypes.ModuleCheckHoldOffTimes.HoldOff15;
                    ModuleManager.ModuleCheckMode = ModuleIdentityTypes.ModuleCheckModes.RequireAny;
                    ModuleManager.EnableSystemStatusMessage = false;
                    ModuleManager.EnableSystemCommandMessage = false;
                    ModuleManager.SystemCommandMessagePGN = 0xFF00;
                    ModuleManager.SystemStatusMessagePGN = 0xFF00;
                    // Fault logging starts without engine hours. CAN logging starts
                    // event-triggered rather than continuous, keeping 100000 messages before a
                    // trigger and 60 seconds after it.
                    LoggingConfig.FaultLoggingConfig.Metadata.LogEngineHours = false;
                    LoggingConfig.FaultLoggingConfig.Metadata.EngineHoursSourceAddress = 0;
                    LoggingConfig.FaultLoggingConfig.Metadata.EngineHoursSourceBus = 0;
                    LoggingConfig.FaultLoggingConfig.Metadata.EngineHoursRequest = false;
                    LoggingConfig.CANLoggingConfig.numPostTriggerSeconds = 60;
                    LoggingConfig.CANLoggingConfig.numPreTriggerMessages = 100000;
                    LoggingConfig.CANLoggingConfig.continuousCanLog = false;
                    // With no selected variant, the wakeup and IO option lists stay as their new
                    // objects built them. With a variant, an option is created only for each enum
                    // value the variant lists, in enum order and disabled. FromTargetConfigObject
                    // later sets Enabled on these same entries, so an imported source the variant
                    // does not list is dropped.
                    if (VariantManager.SelectedVariant != null)
                    {
                        foreach (WakeupSourceConfiguration.WakeupSource wakeupSource in Enum.GetValues(typeof(WakeupSourceConfiguration.WakeupSource)))
                        {
                            if (VariantManager.SelectedVariant.CoreConfig.AvailableWakeupSources.Contains(wakeupSource))
                            {
                                WakeupSourceConfig.WakeupConfig.Add(new WakeupSourceConfiguration.WakeupOption() { Source = wakeupSource, Enabled = false });
                            }
                        }

                        // Each InputSource value is tested against three separate variant lists,
                        // so one source can appear in any combination of the output, wireless and
                        // CAN-log-trigger lists.
                        foreach (IOManagementConfiguration.InputSource ioType in Enum.GetValues(typeof(IOManagementConfiguration.InputSource)))
                        {
                            if (VariantManager.SelectedVariant.CoreConfig.AvailableOutputInputSources.Contains(ioType))
                            {
                                IOManagementConfig.OutputIOConfig.Add(new IOManagementConfiguration.InputOption() { Source = ioType, Enabled = false });
                            }

                            if (VariantManager.SelectedVariant.CoreConfig.AvailableWifiInputSources.Contains(ioType))
                            {
                                IOManagementConfig.WifiIOConfig.Add(new IOManagementConfiguration.InputOption() { Source = ioType, Enabled = false });
                            }

                            if (VariantManager.SelectedVariant.CoreConfig.AvailableCANLogTriggerInputSources.Contains(ioType))
                            {
                                IOManagementConfig.CANLogTriggerIOConfig.Add(new IOManagementConfiguration.CANLogInputTriggerOption() { Source = ioType, Enabled = false });
                            }
                        }
                    }
                }
                // Runs on both branches, so NewConfig(true) only clears the edit flag and raises
                // ConfigurationEditedByUser(false).
                ClearTrackedDataEdits();
            }

            /// <summary>
            /// Forwards only changes to the Enabled property of a LIN port; baud rate and other
            /// property changes raise nothing.
            /// </summary>
            private void DataStorage_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (e.PropertyName == "Enabled")
                {
                    LINEnabledEdited?.Invoke();
                }
            }

            /// <summary>
            /// Forwards only changes to ManagementEnabled; changes to the source address, NAME or
            /// IsJ1939Enabled raise nothing.
            /// </summary>
            private void J1939ConfigurationChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (e.PropertyName == "ManagementEnabled")
                {
                    DataManager.J1939ManagementEdited?.Invoke();
                }
            }

            /// <summary>
            /// The PCBASerialNumber SSID suffix, which has no label to show, is always changed to None
            /// here.
            /// </summary>
            public void RepairConfigurationInconsistencies()
            {
                // LoadProjectFile calls this on the deserialised object before it becomes
                // DataStore; every other suffix value passes through unchanged.
                if (NetConfig.WirelessSSIDSuffix == NetworkConfiguration.WirelessSSIDSuffixType.PCBASerialNumber)
                {
                    NetConfig.WirelessSSIDSuffix = NetworkConfiguration.WirelessSSIDSuffixType.None;
                }
            }

            public void AlignConfigToVariant_NOTUSED()
            {
            }

            /// <summary>
            /// XmlSerializer calls this constructor too, so a loaded file starts from full
            /// defaults. Each construction also raises ConfigurationEditedByUser(false) through
            /// NewConfig.
            /// </summary>
            public DataStorage()
            {
                NewConfig(false);
            }
        }

        /// <summary>
        /// The one live configuration. LoadProjectFile and InitDataManager replace the instance
        /// rather than edit it, so a reference taken earlier does not see the replacement.
        /// </summary>
        public static DataStorage DataStore;
        /// <summary>
        /// Variant catalogue and current selection. It is created once with the class and no method
        /// here replaces it, so the selection survives InitDataManager and project loads.
        /// </summary>
        internal static VariantManager VariantManager = new VariantManager();

        public static bool ConfigurationUpdating = false;

        /// <summary>
        /// Set by OnDataItemEdited and cleared by ClearTrackedDataEdits, which NewConfig,
        /// SaveProjectFile and PostLoad all call.
        /// </summary>
        public static bool ConfigurationEdited = false;

        /// <summary>
        /// Resets the existing DataStore in place through NewConfig(false), so ModelUid and the
        /// passwords survive. DataStore must already exist.
        /// </summary>
        public static void New()
        {
            DataStore.NewConfig(false);
        }

        /// <summary>
        /// Replaces DataStore with a freshly defaulted instance. With preserveModelUid true, the
        /// current ModelUid is copied across, which needs the old DataStore to be non-null.
        /// Otherwise the new instance keeps the field default, Guid.Empty.
        /// </summary>
        public static void InitDataManager(bool preserveModelUid = false)
        {
            Guid tempModelUid = Guid.Empty;
            if (preserveModelUid)
            {
                tempModelUid = DataStore.ModelUid;
            }
            else
            {
                preserveModelUid = false;
            }
            DataStore = new DataStorage();
            if (preserveModelUid)
            {
                DataStore.ModelUid = tempModelUid;
            }
        }

        /// <summary>
        /// Call after each user edit. It sets the flag and raises the event with true every time,
        /// even when the flag was already set.
        /// </summary>
        public static void OnDataItemEdited()
        {
            ConfigurationEdited = true;
            ConfigurationEditedByUser?.Invoke(true);
        }

        /// <summary>
        /// Clears the flag and raises the event with false every time, including during
        /// construction inside deserialisation.
        /// </summary>
        public static void ClearTrackedDataEdits()
        {
            ConfigurationEdited = false;
            ConfigurationEditedByUser?.Invoke(false);
        }

        /// <summary>
        /// Result of PostLoad. ModelFound reports whether VariantManager.SelectFromUid accepted the
        /// stored ModelUid.
        /// </summary>
        public class PostLoadReturnData
        {
            public bool ModelFound;
        }

        #region Project files

        /// <summary>
        /// The outcome of LoadProjectFile.
        /// </summary>
        public enum ProjectFileLoadResult
        {
            Success,
            /// <summary>
            /// The file deserialised, but its ConfigurationVersion lies outside the accepted range.
            /// </summary>
            UnsupportedVersion,
            /// <summary>
            /// Any exception while opening or deserialising the file, such as a missing file or
            /// malformed XML.
            /// </summary>
            InvalidFile
        }

        /// <summary>
        /// Writes DataStore to fileName as XML, stamped with ConfigurationVersionMax, and clears
        /// the edited flag.
        /// </summary>
        public static void SaveProjectFile(string fileName)
        {
            // Stamped before serialising, so the live DataStore carries the maximum version as
            // well as the file.
            DataStore.ConfigurationVersion = DataStorage.ConfigurationVersionMax;
            XmlSerializer serializer = new XmlSerializer(typeof(DataStorage));
            // File.Create overwrites an existing file. If serialisation throws, the exception
            // reaches the caller and the edit flag stays set, because ClearTrackedDataEdits is not
            // reached.
            using (FileStream fs = File.Create(fileName))
            {
                serializer.Serialize(fs, DataStore);
            }
            ClearTrackedDataEdits();
        }

        /// <summary>
        /// Reads a project file written by SaveProjectFile into DataStore and runs PostLoad. A file
        /// that cannot be read, or whose version is outside ConfigurationVersionMin to
        /// ConfigurationVersionMax, leaves DataStore as it was.
        /// </summary>
        public static ProjectFileLoadResult LoadProjectFile(string fileName, out PostLoadReturnData postLoadData)
        {
            // postLoadData stays null for every result other than Success.
            postLoadData = null;
            DataStorage loaded;
            // Deserialising into a separate object keeps DataStore untouched until the version
            // check has passed.
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(DataStorage));
                using (FileStream fs = File.OpenRead(fileName))
                {
                    loaded = (DataStorage)serializer.Deserialize(fs);
                }
            }
            catch
            {
                return ProjectFileLoadResult.InvalidFile;
            }
            // With the range 19 to 24, a file stamped 18 or 25 is refused here, and 19 through 24
            // continue.
            if (loaded.ConfigurationVersion < DataStorage.ConfigurationVersionMin || loaded.ConfigurationVersion > DataStorage.ConfigurationVersionMax)
            {
                return ProjectFileLoadResult.UnsupportedVersion;
            }
            // The unlock level is not stored: a file with an edit password stays locked until a
            // password is entered (UnlockWithPassword).
            loaded.PasswordUnlockLevel = string.IsNullOrEmpty(loaded.EditPassword) ? UnlockLevel.Edit : UnlockLevel.None;
            loaded.RepairConfigurationInconsistencies();
            // XmlSerializer adds the stored permission rows to the deny-all rows each new table
            // starts with; rebuilding from them keeps one row per permission, the stored level
            // winning.
            foreach (UserAccount user in loaded.UserManager.Users.Concat(new[] { loaded.UserManager.AnonymousUser }))
            {
                PermissionTable table = new PermissionTable();
                table.UpdateFrom(user.Permissions);
                user.Permissions = table;
            }
            // Only now is the live store replaced; PostLoad then works on the new instance.
            DataStore = loaded;
            postLoadData = PostLoad();
            return ProjectFileLoadResult.Success;
        }

        /// <summary>
        /// Unlocks DataStore for editing with the edit password or for viewing with the view
        /// password. Returns false, leaving the level as it was, for any other password.
        /// </summary>
        public static bool UnlockWithPassword(string password)
        {
            // The edit password is tried first, so if both passwords hold the same text the result
            // is Edit. An unset password never matches, not even an empty input.
            if (!string.IsNullOrEmpty(DataStore.EditPassword) && password == DataStore.EditPassword)
            {
                DataStore.PasswordUnlockLevel = UnlockLevel.Edit;
                return true;
            }
            if (!string.IsNullOrEmpty(DataStore.ViewPassword) && password == DataStore.ViewPassword)
            {
                DataStore.PasswordUnlockLevel = UnlockLevel.View;
                return true;
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Finishes a load or import. It selects the variant from ModelUid, links every routing and
        /// translation entry to its table, fills a missing CAN logging port list and clears the
        /// edit flag. LoadProjectFile and FromTargetConfigObject both call it after DataStore holds
        /// the new data.
        /// </summary>
        public static PostLoadReturnData PostLoad()
        {
            // ModelFound is false when the stored UID matches no known variant. The rest of
            // PostLoad runs regardless, and the caller decides what to do with the flag.
            PostLoadReturnData postLoadReturnData = new PostLoadReturnData()
            {
                ModelFound = VariantManager.SelectFromUid(DataStore.ModelUid)
            };

            // Each 11-bit entry is tagged with its table width and given the table's duplicate
            // check. Each of its routes gets the entry's GetSourceBus delegate. These links are
            // set again on every load and import.
            foreach (var x in DataStore.CANRoutingTable11Bit.RoutingTableEntries)
            {
                x.FilterType = CANRoutingTable.CANRoutingTableType.x11Bit;
                x.CheckForDuplicate = DataStore.CANRoutingTable11Bit.CheckForDuplicate;
                x.Routes.ForEach(y => y.AttachDelegates(x.GetSourceBus));
            }

            // The 29-bit table gets the same treatment with its own width tag and duplicate check.
            foreach (var x in DataStore.CANRoutingTable29Bit.RoutingTableEntries)
            {
                x.FilterType = CANRoutingTable.CANRoutingTableType.x29Bit;
                x.CheckForDuplicate = DataStore.CANRoutingTable29Bit.CheckForDuplicate;
                x.Routes.ForEach(y => y.AttachDelegates(x.GetSourceBus));
            }

            // LIN entries only need the link to their table's duplicate check.
            foreach (var x in DataStore.LINTranslationTable.TranslationTableEntries)
            {
                x.CheckForDuplicate = DataStore.LINTranslationTable.CheckForDuplicate;
            }

            // An empty CAN logging port list is filled with disabled ports 0 to 4, matching
            // NewConfig. A non-empty list is left as loaded, whatever its length.
            if (DataStore.LoggingConfig.CANLoggingConfig.PortProperties.Count == 0)
            {
                for (int i = 0; i < DataStorage.PhysicalCANBusCountMax; i++)
                {
                    DataStore.LoggingConfig.CANLoggingConfig.PortProperties.Add(new CANLoggingConfiguration.CANLoggingPortSettings() { Id = i, Enabled = false });
                }
            }
            ClearTrackedDataEdits();
            return postLoadReturnData;
        }

        /// <summary>
        /// Rebuilds DataStore from a device's TargetConfiguration. It proceeds only when
        /// lastSelectedVariant parses as a non-empty GUID of a variant VariantManager knows. Then
        /// the store is reset for that variant and each section is copied in, most optional
        /// sections in their own try block, so a failure abandons only the rest of that section. It
        /// returns false with variantFound false on each of the three rejections, and true with
        /// variantFound true once the import has been attempted.
        /// </summary>
        internal static bool FromTargetConfigObject(TargetConfiguration config, out bool variantFound)
        {
            // TryParse writes straight into DataStore.ModelUid. A failed parse therefore leaves
            // ModelUid as Guid.Empty, and an unknown variant leaves it holding that UID. The rest
            // of DataStore is untouched on these paths.
            if (Guid.TryParse(config.targetConfig.variantManager.lastSelectedVariant, out DataStore.ModelUid))
            {
                if (DataStore.ModelUid != Guid.Empty)
                {
                    if (VariantManager.ContainsVariant(DataStore.ModelUid))
                    {
                        // The variant is selected before New, so NewConfig builds wakeup and IO
                        // option lists for this variant.
                        VariantManager.SelectFromUid(DataStore.ModelUid);

                        // Saving and restoring the UID around New keeps it fixed across the reset.
                        Guid savedUid = DataStore.ModelUid;
                        New();
                        DataStore.ModelUid = savedUid;
                        // Only the first min(numCANBuses, 5) ports are copied, so with numCANBuses
                        // 8 the first five baud rates are taken. The device value is cast to int.
                        for (int bus = 0; bus < Math.Min(config.targetConfig.numCANBuses, DataStorage.PhysicalCANBusCountMax); bus++)
                        {

                            DataStore.CANConfig.PortProperties[bus].BaudRate = (int)config.targetConfig.canBusConfig.physicalBuses[bus].baudRate;

                        }
                        // If routerConfigMetadata is missing, the access throws here and the label
                        // falls back to a fixed text.
                        try
                        {
                            DataStore.VersionInfo.Label = config.targetConfig.routerConfigMetadata.configurationLabel;
                        }
                        catch
                        {
                            DataStore.VersionInfo.Label = "Label missing from import";
                        }
                        try
                        {
                            // Expects three dot-separated numbers. "2.5.17" gives Major 2, Minor 5
                            // and Build 17, and a fourth part would be ignored. "2.5" throws on
                            // parts[2], and the catch resets all three to 0, including the two
                            // already set.
                            string[] parts = config.targetConfig.configurationFileVersion.Split('.');
                            DataStore.VersionInfo.Major = Convert.ToInt32(parts[0]);
                            DataStore.VersionInfo.Minor = Convert.ToInt32(parts[1]);
                            DataStore.VersionInfo.Build = Convert.ToInt32(parts[2]);
                        }
                        catch
                        {
                            DataStore.VersionInfo.Major = DataStore.VersionInfo.Minor = DataStore.VersionInfo.Build = 0;
                        }
                        // Passwords are copied as given. PasswordUnlockLevel is not changed, so
                        // the store stays at Edit from New even when passwords are imported.
                        DataStore.ViewPassword = config.targetConfig.viewPassword;
                        DataStore.EditPassword = config.targetConfig.editPassword;
                        // Bit n of wakeupSources enables the source whose enum value is n: with
                        // wakeupSources 0x05, sources 0 and 2 are enabled. Only sources the
                        // variant lists exist in WakeupConfig, so other set bits are ignored.
                        foreach (var wakeup in DataStore.WakeupSourceConfig.WakeupConfig)
                        {
                            wakeup.Enabled = ((1 == ((config.targetConfig.wakeupSources >> (int)wakeup.Source) & 0x01)));
                        }
                        DataStore.WakeupSourceConfig.WakeupTimeout = config.targetConfig.wakeupTimeout;
                        DataStore.WakeupSourceConfig.SleepMode = (WakeupSourceConfiguration.SleepPowerMode)config.targetConfig.sleepMode;
                        if (config.targetConfig.ioManagementConfig != null)
                        //This next stuff is going to be really annoying because we have a list of "types", but any config list does not necessarily contain all possible types
                        {
                            // Each option is first disabled, then enabled only when the device
                            // list holds an item with the same source number. Device items for
                            // sources the variant does not list find no entry here and are
                            // dropped.
                            foreach (var configItem in DataStore.IOManagementConfig.OutputIOConfig)
                            {
                                configItem.Enabled = false;
                                var knownItem = config.targetConfig.ioManagementConfig.outputInputSources.FirstOrDefault(x => x.source == (int)configItem.Source);
                                if (knownItem != null)
                                {
                                    configItem.Enabled = knownItem.enabled;
                                }
                            }
                            foreach (var configItem in DataStore.IOManagementConfig.WifiIOConfig)
                            {
                                configItem.Enabled = false;
                                var knownItem = config.targetConfig.ioManagementConfig.wifiInputSources.FirstOrDefault(x => x.source == (int)configItem.Source);
                                if (knownItem != null)
                                {
                                    configItem.Enabled = knownItem.enabled;
                                }
                            }
                            // Also copies the trigger direction. Each item has its own try block,
                            // so one failing item is left as far as it got and the loop continues
                            // with the next.
                            foreach (var configItem in DataStore.IOManagementConfig.CANLogTriggerIOConfig)
                            {
                                configItem.Enabled = false;
                                try
                                {
                                    var knownItem = config.targetConfig.ioManagementConfig.canLogTriggerInputSources.FirstOrDefault(x => x.source == (int)configItem.Source);
                                    if (knownItem != null)
                                    {
                                        configItem.Enabled = knownItem.enabled;
                                        configItem.TriggerDirection = (IOManagementConfiguration.CANLogInputTriggerDirection)knownItem.triggerDirection;
                                    }
                                }
                                catch { }
                            }
                        }
                        // Every stack on a bus below 5 marks that bus J1939-enabled. Management is
                        // enabled when the stack has at least one controller application, and only
                        // the first one's address and NAME are taken. Stacks on bus 5 or higher
                        // are skipped.
                        if (config.targetConfig.j1939Configuration != null)
                        {
                            foreach (TargetConfiguration.ConfigurationTypes.J1939StackConfig j in config.targetConfig.j1939Configuration.j1939Stacks)
                            {
                                if (j.canBusId < DataStorage.PhysicalCANBusCountMax)
                                {
                                    // The matching entry is found by CANBusId, not by list
                                    // position.
                                    var match = DataStore.J1939Configuration.J1939Configurations.FirstOrDefault(x => x.CANBusId == j.canBusId);
                                    if (match != null)
                                    {
                                        match.IsJ1939Enabled = true;
                                        match.ManagementEnabled = j.controllerApplications.Count > 0;
                                        if (match.ManagementEnabled)
                                        {
                                            match.ManagementSourceAddress = (byte)j.controllerApplications[0].sourceAddress;
                                            // The device NAME value is turned into a little-endian
                                            // byte array before being parsed into a J1939Name.
                                            match.Name = new J1939Name(ByteStuffing.PrimitiveToLittleArray(j.controllerApplications[0].j1939Name), true);
                                        }
                                    }
                                }
                            }
                        }
                        try
                        {
                            // If reading the metadata or mapping the index throws, the mode falls
                            // back to J1939Pgn, the NewConfig default.
                            DataStore.CANRouterOptions.RouteMode = CANRoutingOptions.IndexToRoutingMode((int)config.targetConfig.routerConfigMetadata.routingMode);
                        }
                        catch
                        {
                            DataStore.CANRouterOptions.RouteMode = CANRoutingOptions.RoutingMode.J1939Pgn;
                        }
                        // Routing tables are matched to buses by position: the entries of the k-th
                        // table get SourceBus k, and tables after the fifth are ignored. This part
                        // has no try block, so routingTable must be present.
                        int BusIndex = 0;
                        foreach (var busTable in config.targetConfig.routingTable.routingTables)
                        {
                            if (BusIndex >= DataStorage.PhysicalCANBusCountMax) break;

                            foreach (var entry in busTable.standardRoutingTable)
                            {
                                CANRoutingTableEntry y = new CANRoutingTableEntry(DataStorage.PhysicalCANBusCountMax)
                                {
                                    MessageId = entry.messageId,
                                    SourceBus = BusIndex,
                                    Comment = entry.description
                                };

                                // A route is enabled when bit Id of entry.route is set, so route
                                // 0x0A enables the routes with Id 1 and 3. Set bits for which the
                                // entry has no route are ignored.
                                foreach (var x in y.Routes)
                                {
                                    if (((entry.route >> x.Id) & 0x01) == 0x01)
                                    {
                                        x.IsEnabled = true;
                                    }
                                }
                                DataStore.CANRoutingTable11Bit.RoutingTableEntries.Add(y);
                            }

                            // Extended entries follow the same bit rule and go to the 29-bit
                            // table.
                            foreach (var entry in busTable.extendedRoutingTable)
                            {
                                CANRoutingTableEntry y = new CANRoutingTableEntry(DataStorage.PhysicalCANBusCountMax)
                                {
                                    MessageId = entry.messageId,
                                    SourceBus = BusIndex,
                                    Comment = entry.description
                                };

                                foreach (var x in y.Routes)
                                {
                                    if (((entry.route >> x.Id) & 0x01) == 0x01)
                                    {
                                        x.IsEnabled = true;
                                    }
                                }
                                DataStore.CANRoutingTable29Bit.RoutingTableEntries.Add(y);
                            }
                            BusIndex++;
                        }
                        // Bit b of a port's relationship blocks traffic to bus b, and a clear bit
                        // passes it. Relationship 0x04 on bus 0 blocks bus 2 and passes buses 1, 3
                        // and 4. A busId beyond the list, or a list item whose Bus differs from
                        // its index, is skipped.
                        if (config.targetConfig.canRouterOptions != null)
                        {
                            if (config.targetConfig.canRouterOptions.portRelationships != null)
                            {
                                foreach (var port in config.targetConfig.canRouterOptions.portRelationships)
                                {
                                    if (port.busId < DataStore.CANRouterOptions.BusRoutingConfigurations.Count)
                                    {
                                        if (DataStore.CANRouterOptions.BusRoutingConfigurations[port.busId].Bus == port.busId)
                                        {
                                            foreach (var relationship in DataStore.CANRouterOptions.BusRoutingConfigurations[port.busId].BusRelationships)
                                            {
                                                relationship.Mode = ((1 == ((port.relationship >> relationship.Bus) & 0x01)) ? CANRoutingOptions.BusRoutingConfiguration.FilterMode.Block : CANRoutingOptions.BusRoutingConfiguration.FilterMode.Pass);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // LIN ports up to min(numLINBuses, 4) take their baud rate and Enabled
                        // flag by position. Setting Enabled can raise LINEnabledEdited through the
                        // handler NewConfig attached.
                        for (int bus = 0; bus < Math.Min(config.targetConfig.numLINBuses, DataStorage.PhysicalLINBusCountMax); bus++)
                        {

                            DataStore.LINConfig.LINProperties[bus].BaudRate = config.targetConfig.linBusConfig.linBuses[bus].baudRate;
                            DataStore.LINConfig.LINProperties[bus].Enabled = config.targetConfig.linBusConfig.linBuses[bus].linBusEnabled;

                        }
                        // Each LIN entry keeps the bus given by its own linBusId, not the table
                        // position; BusIndex only caps the count at four tables. One try block
                        // covers the whole LIN table import, so a failure stops every later LIN
                        // entry.
                        BusIndex = 0;
                        try
                        {
                            foreach (var busTable in config.targetConfig.linTranslationTable.translationTables)
                            {
                                if (BusIndex >= DataStorage.PhysicalLINBusCountMax) break;

                                foreach (var entry in busTable.translationTable)
                                {
                                    LINTranslationTableEntry x = new LINTranslationTableEntry(DataStorage.PhysicalLINBusCountMax)
                                    {
                                        J1939CaBusId = entry.j1939CaBusId,
                                        J1939CaSa = entry.j1939CaSa,
                                        MessageId = entry.messageId,
                                        LINBus = (int)entry.linBusId,
                                        ResponseOption = (int)entry.responseOption,
                                        FilterMode = (int)entry.filterMode,
                                        SelectedLINIDs = new System.Collections.ObjectModel.ObservableCollection<byte>(entry.acceptedLinIds.ToList()),
                                    };
                                    DataStore.LINTranslationTable.TranslationTableEntries.Add(x);
                                }
                                BusIndex++;
                            }
                        }
                        catch { }
                        // Enum fields are cast from the device integers without range checks. If
                        // any step throws, the remaining network fields keep their New defaults
                        // and the earlier ones keep their imported values.
                        if (config.targetConfig.networkConfig != null)
                        {
                            try
                            {
                                DataStore.NetConfig.EthernetEnabled = config.targetConfig.networkConfig.ethernetEnabled;
                                DataStore.NetConfig.EthernetManagementEnabled = config.targetConfig.networkConfig.ethernetManagementEnabled;
                                DataStore.NetConfig.WirelessEnabled = config.targetConfig.networkConfig.wirelessEnabled;
                                DataStore.NetConfig.EthernetAddressMode = (NetworkConfiguration.AddressMode)config.targetConfig.networkConfig.ethernetAddressMode;
                                DataStore.NetConfig.WirelessAddressMode = (NetworkConfiguration.AddressMode)config.targetConfig.networkConfig.wirelessAddressMode;
                                DataStore.NetConfig.EthernetStaticAddress = new NetworkConfiguration.SerialisableIPAddress(config.targetConfig.networkConfig.ethernetStaticAddress);
                                DataStore.NetConfig.EthernetStaticNetmask = new NetworkConfiguration.SerialisableIPAddress(config.targetConfig.networkConfig.ethernetStaticNetmask);
                                DataStore.NetConfig.EthernetDHCPStartAddress = new NetworkConfiguration.SerialisableIPAddress(config.targetConfig.networkConfig.ethernetDHCPStartAddress);
                                DataStore.NetConfig.EthernetDHCPEndAddress = new NetworkConfiguration.SerialisableIPAddress(config.targetConfig.networkConfig.ethernetDHCPEndAddress);
                                DataStore.NetConfig.WirelessStaticAddress = new NetworkConfiguration.SerialisableIPAddress(config.targetConfig.networkConfig.wirelessStaticAddress);
                                DataStore.NetConfig.WirelessStaticNetmask = new NetworkConfiguration.SerialisableIPAddress(config.targetConfig.networkConfig.wirelessStaticNetmask);
                                DataStore.NetConfig.WirelessDHCPStartAddress = new NetworkConfiguration.SerialisableIPAddress(config.targetConfig.networkConfig.wirelessDHCPStartAddress);
                                DataStore.NetConfig.WirelessDHCPEndAddress = new NetworkConfiguration.SerialisableIPAddress(config.targetConfig.networkConfig.wirelessDHCPEndAddress);
                                DataStore.NetConfig.WirelessOpMode = (NetworkConfiguration.WirelessMode)config.targetConfig.networkConfig.wirelessOpMode;
                                DataStore.NetConfig.WirelessSSID = config.targetConfig.networkConfig.wirelessSSID;
                                DataStore.NetConfig.WirelessSecurity = (NetworkConfiguration.WirelessSecurityMode)config.targetConfig.networkConfig.wirelessSecurityMode;
                                DataStore.NetConfig.WirelessSecurityKey = config.targetConfig.networkConfig.wirelessSecurityKey;
                                DataStore.NetConfig.DiscoveryEnabled = config.targetConfig.networkConfig.discoveryEnabled;
                                DataStore.NetConfig.DiscoveryPort = config.targetConfig.networkConfig.discoveryPort;
                                DataStore.NetConfig.CommsPort = config.targetConfig.networkConfig.commsPort;
                                DataStore.NetConfig.AntennaMode = (NetworkConfiguration.WirelessAntennaMode)config.targetConfig.networkConfig.antennaMode;
                                DataStore.NetConfig.WEPKeyIndex = (NetworkConfiguration.WirelessWEPKeyIndex)config.targetConfig.networkConfig.wepSecurityKeyIndex;
                                DataStore.NetConfig.WirelessSSIDSuffix = (NetworkConfiguration.WirelessSSIDSuffixType)config.targetConfig.networkConfig.wirelessSSIDSuffix;
                                // Looks up the device frequency key in FrequencyLookupTable. The
                                // cast to a nullable pair lets FirstOrDefault return null when
                                // nothing matches, which falls back to band 2.4 channel 11.
                                var frequency = NetworkConfiguration.BandChannelConfig.FrequencyLookupTable.Where(x => x.Key == config.targetConfig.networkConfig.wirelessFrequency).Select(x => (KeyValuePair<int, NetworkConfiguration.BandChannelConfig.ChannelData>?)x).FirstOrDefault();
                                if (frequency.HasValue)
                                {
                                    DataStore.NetConfig.WirelessFrequency = new NetworkConfiguration.BandChannelConfig() { Band = frequency.Value.Value.Band, Channel = frequency.Value.Value.Channel };
                                }
                                else
                                {
                                    DataStore.NetConfig.WirelessFrequency = new NetworkConfiguration.BandChannelConfig() { Band = NetworkConfiguration.BandChannelConfig.Bands.Band2_4, Channel = 11 };
                                }
                            }
                            catch { }
                        }
                        if (config.targetConfig.timeDateConfig != null)
                        {
                            try
                            {
                                DataStore.TimeDateConfig.Source = (TimeDateConfiguration.TimeDateSource)config.targetConfig.timeDateConfig.timeDateSource;
                                // The byte casts keep only the low eight bits in an unchecked
                                // context, so 0x1FE becomes 0xFE.
                                DataStore.TimeDateConfig.J1939SourceAddress = (byte)config.targetConfig.timeDateConfig.j1939TimeDateSourceAddress;
                                DataStore.TimeDateConfig.J1939SourceBus = config.targetConfig.timeDateConfig.j1939TimeDateSourceInterface;
                                DataStore.TimeDateConfig.J1939ManagementSourceAddress = (byte)config.targetConfig.timeDateConfig.j1939TimeDateManagementSourceAddress;
                            }
                            catch { }
                        }
                        if (config.targetConfig.moduleManager != null)
                        {
                            try
                            {
                                DataStore.ModuleManager.MissingModuleAction = (ModuleIdentityTypes.MissingModuleActions)config.targetConfig.moduleManager.missingModuleAction;
                                DataStore.ModuleManager.UnknownModuleAction = (ModuleIdentityTypes.UnknownModuleActions)config.targetConfig.moduleManager.unknownModuleAction;
                                DataStore.ModuleManager.ConcurrencyPolicy = (ModuleIdentityTypes.ConcurrencyOptions)config.targetConfig.moduleManager.programmingConcurrencyPolicy;
                                DataStore.ModuleManager.ModuleCheckHoldOffTime = (ModuleIdentityTypes.ModuleCheckHoldOffTimes)config.targetConfig.moduleManager.moduleCheckHoldOffTime;
                                DataStore.ModuleManager.ModuleCheckMode = (ModuleIdentityTypes.ModuleCheckModes)config.targetConfig.moduleManager.moduleCheckMode;
                                DataStore.ModuleManager.EnableSystemStatusMessage = config.targetConfig.moduleManager.enableSystemStatusMessage;
                                DataStore.ModuleManager.SystemStatusMessagePGN = config.targetConfig.moduleManager.systemStatusMessagePGN;
                                DataStore.ModuleManager.EnableSystemCommandMessage = config.targetConfig.moduleManager.enableSystemCommandMessage;
                                DataStore.ModuleManager.SystemCommandMessagePGN = config.targetConfig.moduleManager.systemCommandMessagePGN;
                                // Each module gets NumIdentities empty slots for title, software
                                // settings, J1939 name and each ID list, and device items are then
                                // placed by altIndex. numAltModes 2 with one title at altIndex 1
                                // leaves slot 0 empty and fills slot 1. An altIndex at or past
                                // NumIdentities, or a malformed UID string, throws and ends the
                                // whole module and software import, keeping modules already added.
                                foreach (var module in config.targetConfig.moduleManager.modules)
                                {
                                    var newModule = new ModuleIdentity();
                                    newModule.NumIdentities = module.numAltModes;
                                    newModule.Uid = new Guid(module.uid);
                                    newModule.Address = module.address;
                                    newModule.BusId = module.busId;
                                    newModule.Optional = module.optional;
                                    for (int i = 0; i < newModule.NumIdentities; i++)
                                    {
                                        newModule.Title.Add(new ModuleIdentity.AttributableString());
                                    }
                                    foreach (var attrTitle in module.title)
                                    {
                                        newModule.Title[attrTitle.altIndex].Value = attrTitle.value;
                                    }
                                    newModule.StoreModuleSoftware = module.storeModuleSoftware;
                                    newModule.ModuleSoftware = new List<ModuleIdentity.ModuleSoftwareSettings>();
                                    for (int i = 0; i < newModule.NumIdentities; i++)
                                    {
                                        newModule.ModuleSoftware.Add(new ModuleIdentity.ModuleSoftwareSettings());
                                    }
                                    foreach (var moduleSoftwareItem in module.moduleSoftware)
                                    {
                                        newModule.ModuleSoftware[moduleSoftwareItem.altIndex].ModuleSoftwareUid = new Guid(moduleSoftwareItem.moduleSoftwareUid);
                                        newModule.ModuleSoftware[moduleSoftwareItem.altIndex].ModuleSoftwareDownloadMechanism = (ModuleIdentity.SoftwareDownloadMechanism)moduleSoftwareItem.moduleSoftwareDownloadMechanism;
                                        newModule.ModuleSoftware[moduleSoftwareItem.altIndex].ModuleSoftwareDownloadPolicy = (ModuleIdentity.SoftwareDownloadPolicy)moduleSoftwareItem.moduleSoftwareDownloadPolicy;
                                        newModule.ModuleSoftware[moduleSoftwareItem.altIndex].CustomDownloadMechanismProvider = new Guid(moduleSoftwareItem.customProgrammingPluginUid);
                                    }
                                    newModule.MatchJ1939Name = module.matchJ1939Name;
                                    newModule.J1939NameField = new List<ModuleIdentity.J1939NameIdentityMatch>();
                                    for (int i = 0; i < newModule.NumIdentities; i++)
                                    {
                                        newModule.J1939NameField.Add(new ModuleIdentity.J1939NameIdentityMatch());
                                    }
                                    foreach (var attrJ1939Name in module.j1939Name)
                                    {
                                        newModule.J1939NameField[attrJ1939Name.altIndex].FromBasic(attrJ1939Name.j1939Name, attrJ1939Name.j1939NameFields);
                                    }
                                    newModule.MatchSoftwareId = module.matchSoftwareId;
                                    newModule.SoftwareIdFormat = (ModuleIdentity.SoftwareIdentificationFormat)module.softwareIdFormat;
                                    newModule.SoftwareId = new List<ModuleIdentity.ExtendedFields>();
                                    for (int i = 0; i < newModule.NumIdentities; i++)
                                    {
                                        newModule.SoftwareId.Add(new ModuleIdentity.ExtendedFields() { CoreType = ModuleIdentity.ExtendedField.CoreTypeOptions.Software });
                                    }
                                    // Software ID fields are grouped by altIndex into that
                                    // identity's ExtendedFields. CoreType Software is set on the
                                    // group and on every field.
                                    foreach (var attrSoftwareId in module.softwareIdFields)
                                    {
                                        newModule.SoftwareId[attrSoftwareId.altIndex].Add(new ModuleIdentity.ExtendedField()
                                        {
                                            Abbreviation = attrSoftwareId.abbreviation,
                                            CoreType = ModuleIdentity.ExtendedField.CoreTypeOptions.Software,
                                            Instance = attrSoftwareId.instance,
                                            ParameterIndex = attrSoftwareId.parameterIndex,
                                            SoftwareIdField = (J1939Data.SoftwareIdFields)attrSoftwareId.softwareIdField,
                                            SoftwareIdFormat = (ModuleIdentity.SoftwareIdentificationFormat)attrSoftwareId.softwareIdFormat,
                                            Value = attrSoftwareId.value
                                        });
                                    }

                                    newModule.MatchComponentId = module.matchComponentId;
                                    newModule.ComponentId = new List<ModuleIdentity.ExtendedFields>();
                                    for (int i = 0; i < newModule.NumIdentities; i++)
                                    {
                                        newModule.ComponentId.Add(new ModuleIdentity.ExtendedFields() { CoreType = ModuleIdentity.ExtendedField.CoreTypeOptions.Component });
                                    }
                                    // Component ID fields are grouped the same way, tagged
                                    // CoreType Component, and carry only the field kind and value.
                                    foreach (var attrComponentId in module.componentIdFields)
                                    {
                                        newModule.ComponentId[attrComponentId.altIndex].Add(new ModuleIdentity.ExtendedField()
                                        {
                                            ComponentIdField = (J1939Data.ComponentIdFields)attrComponentId.componentIdField,
                                            CoreType = ModuleIdentity.ExtendedField.CoreTypeOptions.Component,
                                            Value = attrComponentId.value
                                        });
                                    }
                                    DataStore.ModuleManager.Add(newModule);
                                }
                                // Software archive items are read after all modules, inside the
                                // same try block, so a failure in the module loop skips them too.
                                foreach (var swItem in config.targetConfig.moduleManager.software)
                                {
                                    var newSW = new SoftwareArchive.SoftwareItem();
                                    newSW.Uid = swItem.uid;
                                    newSW.Name = swItem.name;
                                    newSW.OriginalFileName = swItem.originalFileName;
                                    newSW.ContentFileType = (SoftwareArchive.SoftwareItem.ContentType)swItem.contentType;
                                    newSW.AddedBy = swItem.addedBy;
                                    newSW.AddedOn = swItem.addedOn;
                                    newSW.EditedBy = swItem.editedBy;
                                    newSW.EditedOn = swItem.editedOn;
                                    newSW.ExtraInfo = swItem.extraInfo;
                                    newSW.Description = swItem.description;
                                    // ToArray copies the device's integrity bytes into a new
                                    // array.
                                    newSW.DataIntegrityCheck = swItem.dataIntegrityCheck.ToArray();
                                    DataStore.ModuleManager.ModuleSoftware.AddSoftware(newSW);
                                }
                            }
                            catch { }
                        }
                        if (config.targetConfig.userManager != null)
                        {
                            try
                            {
                                // Users are added to whatever UserManager holds after New, each
                                // permission with its numeric level cast to AccessLevel. One
                                // failing user, for example through a malformed uid, ends the user
                                // import and keeps the users added before it.
                                foreach (var user in config.targetConfig.userManager.users)
                                {
                                    var newUser = new UserAccount()
                                    {
                                        Id = user.id,
                                        Uid = new Guid(user.uid),
                                        Username = user.username,
                                        DisplayName = user.displayName,
                                        Password = user.password,
                                        Description = user.description,
                                        AuthMode = (UserAccount.AuthenticationMode)user.authMode,
                                        CanLoginInteractively = user.canLoginInteractively
                                    };
                                    foreach (var permission in user.permissions.permissions)
                                    {
                                        newUser.Permissions.Add((Permission)permission.permission, (AccessLevel)permission.level);
                                    }
                                    DataStore.UserManager.Users.Add(newUser);
                                }
                            }
                            catch { }
                        }
                        // Faults are appended to the fault list. CAN logging ports up to
                        // min(numCANBuses, 5) take their Enabled flag by index, which relies on
                        // New having filled the port list in bus order.
                        if (config.targetConfig.loggingConfig != null)
                        {
                            try
                            {
                                DataStore.LoggingConfig.FaultLoggingConfig.LogFullAction = (FaultLoggingConfiguration.FaultLogFullAction)config.targetConfig.loggingConfig.faultLoggingConfig.faultLogFullAction;
                                DataStore.LoggingConfig.FaultLoggingConfig.Metadata.LogEngineHours = config.targetConfig.loggingConfig.faultLoggingConfig.logEngineHours;
                                DataStore.LoggingConfig.FaultLoggingConfig.Metadata.EngineHoursSourceAddress = config.targetConfig.loggingConfig.faultLoggingConfig.engineHoursSourceAddress;
                                DataStore.LoggingConfig.FaultLoggingConfig.Metadata.EngineHoursSourceBus = config.targetConfig.loggingConfig.faultLoggingConfig.engineHoursSourceBus;
                                DataStore.LoggingConfig.FaultLoggingConfig.Metadata.EngineHoursRequest = config.targetConfig.loggingConfig.faultLoggingConfig.engineHoursRequest;
                                foreach (var fault in config.targetConfig.loggingConfig.faultLoggingConfig.faults)
                                {
                                    DataStore.LoggingConfig.FaultLoggingConfig.Faults.Add(new FaultLoggingConfiguration.LoggableFault()
                                    {
                                        SourceAddress = (byte)fault.sourceAddress,
                                        SourceBus = (byte)fault.sourceBus,
                                        SPN = fault.spn,
                                        FMI = fault.fmi,
                                        Description = fault.description,
                                        Code = fault.code,
                                        DebounceTime = fault.debounceTime,
                                        CANLogTrigger = fault.canLogTrigger
                                    });
                                }
                                if (config.targetConfig.loggingConfig.canLoggingConfig != null)
                                {
                                    for (int i = 0; i < Math.Min(config.targetConfig.numCANBuses, DataStorage.PhysicalCANBusCountMax); i++)
                                    {
                                        DataStore.LoggingConfig.CANLoggingConfig.PortProperties[i].Enabled = config.targetConfig.loggingConfig.canLoggingConfig.physicalBuses[i].enabled;
                                    }
                                    DataStore.LoggingConfig.CANLoggingConfig.LogFullAction = (CANLoggingConfiguration.CANLogFullAction)config.targetConfig.loggingConfig.canLoggingConfig.canLogFullAction;
                                    DataStore.LoggingConfig.CANLoggingConfig.continuousCanLog = config.targetConfig.loggingConfig.canLoggingConfig.continuousCanLog;
                                    DataStore.LoggingConfig.CANLoggingConfig.numPreTriggerMessages = config.targetConfig.loggingConfig.canLoggingConfig.numPreTriggerMessages;
                                    DataStore.LoggingConfig.CANLoggingConfig.numPostTriggerSeconds = config.targetConfig.loggingConfig.canLoggingConfig.numPostTriggerSeconds;
                                }
                            }
                            catch { }
                        }
                        if (config.targetConfig.customApplicationConfig != null)
                        {
                            try
                            {
                                // Each custom application is rebuilt with its metadata, and
                                // ToArray copies its integrity bytes. One failure ends the custom
                                // application import and keeps the applications added before it.
                                foreach (var customApp in config.targetConfig.customApplicationConfig.customApplications)
                                {
                                    var newCustomApp = new CustomApplicationManager.CustomApplication();
                                    newCustomApp.Uid = customApp.uid;
                                    newCustomApp.Name = customApp.name;
                                    newCustomApp.OriginalFileName = customApp.originalFileName;
                                    newCustomApp.Type = (CustomApplicationManager.CustomApplication.CoreType)customApp.coreType;
                                    newCustomApp.AuthLevel = (CustomApplicationManager.CustomApplication.AuthorisationLevel)customApp.authorisationLevel;
                                    newCustomApp.AddedBy = customApp.addedBy;
                                    newCustomApp.AddedOn = customApp.addedOn;
                                    newCustomApp.EditedBy = customApp.editedBy;
                                    newCustomApp.EditedOn = customApp.editedOn;
                                    newCustomApp.Description = customApp.description;
                                    newCustomApp.DataIntegrityCheck = customApp.dataIntegrityCheck.ToArray();
                                    newCustomApp.ApplicationMetadata = new CustomApplicationManager.CustomApplication.Metadata()
                                    {
                                        AuthorisedBy = customApp.appAuthorisedBy,
                                        BuildDate = customApp.appBuildDate,
                                        Description = customApp.appDescription,
                                        Name = customApp.appName,
                                        SignedBy = customApp.appSignedBy,
                                        VersionMajor = customApp.appVersionMajor,
                                        VersionMinor = customApp.appVersionMinor,
                                        VersionBuild = customApp.appVersionBuild,
                                        VersionIssue = customApp.appVersionIssue,
                                        CertificateSerialNumber = customApp.certificateSerialNumber,
                                        CertificateThumbprint = customApp.certificateThumbprint
                                    };
                                    DataStore.CustomAppManager.CustomApps.Add(newCustomApp);
                                }
                            }
                            catch { }
                        }
                        // Limits are collected into a new ConfigData and assigned only at the end.
                        // A malformed limitUid makes Guid.Parse throw, which leaves the previous
                        // storage configuration in place rather than a partial one.
                        if (config.targetConfig.storageConfig != null)
                        {
                            try
                            {
                                var d = new StorageManagement.ConfigData();
                                foreach (var userLimit in config.targetConfig.storageConfig.userLimits)
                                {
                                    d.OccupancyData.Add(new StorageManagement.ConfigData.DataItem()
                                    {
                                        Id = Guid.Parse(userLimit.limitUid),
                                        Data = userLimit.percentageAllocation
                                    });
                                }

                                DataStore.StorageManager.StorageConfiguration = d;
                            }
                            catch { }
                        }
                        // PostLoad selects the variant again, links the new table entries and
                        // clears the edit flag. Its ModelFound result is not needed here because
                        // the variant was already confirmed.
                        PostLoad();
                        variantFound = true;
                        return true;            // As much as we attempted...  Consider it OK
                    }
                    else
                    {
                        variantFound = false;
                        // Guid in the configuration does not exist here.
                        return false;
                    }
                }
                else
                {
                    // This configuration does not have a model UID so has never worked against the core...
                    variantFound = false;
                    return false;
                }
            }
            else
            {
                variantFound = false;
                return false;
            }
        }

        /// <summary>
        /// Produces the device form of DataStore for the currently selected variant. fileName is
        /// used only for the source name and timestamp. VariantManager.SelectedVariant must be set,
        /// because its interface counts and storage size are read. Every variant VariantManager
        /// knows is listed with its interfaces, wake and sleep options and feature states, not only
        /// the selected one.
        /// </summary>
        public static TargetConfiguration BuildTargetConfiguration(string fileName)
        {
            TargetConfiguration t = new TargetConfiguration();
            t.targetConfig.variantManager = new TargetConfiguration.ConfigurationTypes.VariantManager();
            // Written from ModelUid, which FromTargetConfigObject parses back. Guid.Empty is
            // written as well, and the importer refuses it.
            t.targetConfig.variantManager.lastSelectedVariant = DataStore.ModelUid.ToString();
            foreach (var variant in VariantManager.GetVariants())
            {
                var target = new TargetConfiguration.ConfigurationTypes.Variant()
                {
                    name = variant.Name,
                    uid = variant.Uid.ToString(),
                    subVariants = new SerialisableList<string>(),
                    physicalCANInterfaces = variant.CoreConfig.PhysicalCANInterfaces,
                    physicalLINInterfaces = variant.CoreConfig.PhysicalLINInterfaces,
                    physicalJ1708Interfaces = variant.CoreConfig.PhysicalJ1708Interfaces,
                    availableWakeupSources = new SerialisableList<int>(),
                    availableSleepModes = new SerialisableList<int>(),
                    features = new System.Collections.Generic.List<TargetConfiguration.ConfigurationTypes.VariantFeature>(),
                    wirelessAvailable = variant.NetworkConfig.WirelessAvailable,
                    wirelessExternalAntennaAvailable = variant.NetworkConfig.IsAntennaAvailable(NetworkConfiguration.WirelessAntennaMode.External)
                };
                foreach (var subVariant in variant.SubModels)
                {
                    target.subVariants.Add(subVariant);
                }
                foreach (var source in variant.CoreConfig.AvailableWakeupSources)
                {
                    target.availableWakeupSources.Add((int)source);
                }
                foreach (var sleepmode in variant.CoreConfig.AvailableSleepModes)
                {
                    target.availableSleepModes.Add((int)sleepmode);
                }
                // One feature item per FeatureType value, holding the variant's state for it as an
                // integer.
                foreach (FeatureLicensing.Common.VariantFeature.FeatureType featureType in Enum.GetValues(typeof(FeatureLicensing.Common.VariantFeature.FeatureType)))
                {
                    target.features.Add(new TargetConfiguration.ConfigurationTypes.VariantFeature() { feature = (int)featureType, state = (int)variant.QueryFeatureState(featureType) });
                }
                t.targetConfig.variantManager.variants.Add(target);
            }
            t.targetConfig.runtimeVersion = "0";
            t.targetConfig.numCANBuses = VariantManager.SelectedVariant.CoreConfig.PhysicalCANInterfaces;
            t.targetConfig.numLINBuses = VariantManager.SelectedVariant.CoreConfig.PhysicalLINInterfaces;
            // The device format is sized for 8 CAN buses and for the 4 LIN buses modelled here.
            // Arrays sized from configurationNumSupportedCANBuses get 8 slots, of which DataStore
            // fills at most the first 5.
            t.targetConfig.configurationNumSupportedCANBuses = 8;
            t.targetConfig.configurationNumSupportedLINBuses = DataStorage.PhysicalLINBusCountMax;

            // Version 1.4.2 is written as "1.4.2", the form FromTargetConfigObject splits back
            // into three numbers.
            t.targetConfig.configurationFileVersion = $"{DataStore.VersionInfo.Major}.{DataStore.VersionInfo.Minor}.{DataStore.VersionInfo.Build}";
            // The same 19 to 24 range as ConfigurationVersionMin and ConfigurationVersionMax,
            // written as text.
            t.targetConfig.configSourceTemplateVersion = 19.ToString();
            t.targetConfig.configSourceTemplateVersionMax = 24.ToString();
            t.targetConfig.configurationFileSource = System.IO.Path.GetFileName(fileName);
            // Uses the file's last write time when the file exists and the time can be read,
            // otherwise the current local time. Both are formatted as year, abbreviated month
            // name, day, hours and minutes.
            if (System.IO.File.Exists(fileName))
            {
                try
                {
                    t.targetConfig.configurationFileTimestamp = System.IO.File.GetLastWriteTime(fileName).ToString("yyyy-MMM-dd HH\\:mm");
                }
                catch
                {
                    t.targetConfig.configurationFileTimestamp = DateTime.Now.ToString("yyyy-MMM-dd HH\\:mm");
                }
            }
            else
            {
                t.targetConfig.configurationFileTimestamp = DateTime.Now.ToString("yyyy-MMM-dd HH\\:mm");
            }
            // Inverse of the import: an enabled source with enum value n sets bit n, so sources 0
            // and 2 enabled give 0x05. Disabled sources leave their bits clear.
            t.targetConfig.wakeupSources = 0;
            foreach (var wakeup in DataStore.WakeupSourceConfig.WakeupConfig)
            {
                if (wakeup.Enabled)
                {
                    t.targetConfig.wakeupSources |= (uint)(0x01 << (int)wakeup.Source);
                }
            }
            t.targetConfig.wakeupTimeout = DataStore.WakeupSourceConfig.WakeupTimeout;
            t.targetConfig.sleepMode = (int)DataStore.WakeupSourceConfig.SleepMode;

            t.targetConfig.ioManagementConfig = new TargetConfiguration.ConfigurationTypes.IOManagementConfiguration();
            // The IO option lists are written in full, disabled entries included, and each item
            // carries its source number for the importer to match.
            foreach (var wakeup in DataStore.IOManagementConfig.OutputIOConfig)
            {
                TargetConfiguration.ConfigurationTypes.IOManagementConfiguration.InputOption c = new TargetConfiguration.ConfigurationTypes.IOManagementConfiguration.InputOption()
                {
                    enabled = wakeup.Enabled,
                    source = (int)wakeup.Source
                };
                t.targetConfig.ioManagementConfig.outputInputSources.Add(c);
            }
            foreach (var wakeup in DataStore.IOManagementConfig.WifiIOConfig)
            {
                TargetConfiguration.ConfigurationTypes.IOManagementConfiguration.InputOption c = new TargetConfiguration.ConfigurationTypes.IOManagementConfiguration.InputOption()
                {
                    enabled = wakeup.Enabled,
                    source = (int)wakeup.Source
                };
                t.targetConfig.ioManagementConfig.wifiInputSources.Add(c);
            }
            // CAN log trigger options also carry their trigger direction as an integer.
            foreach (var wakeup in DataStore.IOManagementConfig.CANLogTriggerIOConfig)
            {
                TargetConfiguration.ConfigurationTypes.IOManagementConfiguration.CANLogInputTriggerOption c = new TargetConfiguration.ConfigurationTypes.IOManagementConfiguration.CANLogInputTriggerOption()
                {
                    enabled = wakeup.Enabled,
                    source = (int)wakeup.Source,
                    triggerDirection = (int)wakeup.TriggerDirection
                };
                t.targetConfig.ioManagementConfig.canLogTriggerInputSources.Add(c);
            }

            t.targetConfig.viewPassword = DataStore.ViewPassword;
            t.targetConfig.editPassword = DataStore.EditPassword;
            t.targetConfig.canBusConfig = new TargetConfiguration.ConfigurationTypes.CANBusConfiguration(t.targetConfig.configurationNumSupportedCANBuses);
            int index = 0;
            // Port k in list order goes to slot k of the physical bus array.
            foreach (var bus in DataStore.CANConfig.PortProperties)
            {
                t.targetConfig.canBusConfig.physicalBuses[index++].baudRate = (uint)bus.BaudRate;
            }
            t.targetConfig.routerConfigMetadata = new TargetConfiguration.ConfigurationTypes.RouterConfigMetadata(t.targetConfig.configurationNumSupportedCANBuses);
            t.targetConfig.routerConfigMetadata.baseAddress1 = 0x0C1C0000;
            t.targetConfig.routerConfigMetadata.baseAddress2 = 0x0C1D0000;
            t.targetConfig.routerConfigMetadata.configurationLabel = DataStore.VersionInfo.Label;
            t.targetConfig.routerConfigMetadata.hexRecordSize = 32;
            t.targetConfig.routerConfigMetadata.routerEndian = "Little";
            // RoutingModeToIndex gives the index that IndexToRoutingMode turns back into the mode
            // on import.
            t.targetConfig.routerConfigMetadata.routingMode = (uint)CANRoutingOptions.RoutingModeToIndex(DataStore.CANRouterOptions.RouteMode);
            t.targetConfig.routerConfigMetadata.udiTableConfig = 0x02050305;
            t.targetConfig.routerConfigMetadata.udiTableVersion = 0x78;
            t.targetConfig.routerConfigMetadata.udiSectorSize = 0x20000;
            t.targetConfig.routerConfigMetadata.configLabelLength = 0;
            t.targetConfig.routerConfigMetadata.configLabelOffset = 0;
            t.targetConfig.j1939Configuration = new TargetConfiguration.ConfigurationTypes.J1939Configuration();
            // Only buses with J1939 enabled get a stack. A stack carries one controller
            // application when management is enabled and none otherwise, which the importer reads
            // back as ManagementEnabled.
            foreach (var j1939config in DataStore.J1939Configuration.J1939Configurations.Where(x => x.IsJ1939Enabled))
            {
                var stack = new TargetConfiguration.ConfigurationTypes.J1939StackConfig()
                {
                    canBusId = j1939config.CANBusId,
                    controllerApplications = new List<TargetConfiguration.ConfigurationTypes.J1939ControllerApplicationConfig>()
                };
                if (j1939config.ManagementEnabled)
                {
                    stack.controllerApplications.Add(new TargetConfiguration.ConfigurationTypes.J1939ControllerApplicationConfig()
                    {
                        sourceAddress = j1939config.ManagementSourceAddress,
                        j1939Name = j1939config.Name.ToLong()
                    });
                }
                t.targetConfig.j1939Configuration.j1939Stacks.Add(stack);
            }
            // Numbers exported routing entries in one sequence starting at 1, across both widths
            // and all buses, in the order they are written.
            uint routingTableUid = 1;
            t.targetConfig.routingTable = new TargetConfiguration.ConfigurationTypes.RoutingTable(t.targetConfig.configurationNumSupportedCANBuses);
            // Walks buses 0 to 4, the smaller of 5 and 8.
            for (int bus = 0; bus < Math.Min(DataStorage.PhysicalCANBusCountMax, t.targetConfig.configurationNumSupportedCANBuses); bus++)
            {
                // Entries are taken per source bus in MessageId order. An entry's enabled routes
                // form a bitmask: on bus 0, routes 1 and 3 give 0x0A, and an empty mask drops the
                // entry. A later entry with the same MessageId on the same bus is ORed into the
                // first, so 0x0A and 0x04 give 0x0E, and the first entry's comment and uid stay.
                foreach (var x in DataStore.CANRoutingTable11Bit.RoutingTableEntries.Where(x => x.SourceBus == bus).OrderBy(x => x.MessageId))
                {
                    int i = 0;
                    int j = -1;
                    bool matchFound = false;
                    foreach (var existingEntry in t.targetConfig.routingTable.routingTables[bus].standardRoutingTable)
                    {
                        if (existingEntry.messageId == x.MessageId)
                        {
                            j = i;
                            matchFound = true;
                            break;
                        }
                        i++;
                    }
                    uint scratch = 0;
                    // A route to the entry's own source bus is left out of the mask.
                    foreach (var route in x.Routes.Where(r => r.IsEnabled && r.Id != bus))
                    {
                        scratch += (uint)(0x01 << route.Id);
                    }
                    if (scratch > 0)
                    {
                        if (!matchFound)
                        {
                            t.targetConfig.routingTable.routingTables[bus].standardRoutingTable.Add(new TargetConfiguration.ConfigurationTypes.RoutingTable.RoutingTableEntry()
                            {
                                messageId = x.MessageId,
                                route = scratch,
                                description = x.Comment,
                                uid = routingTableUid++
                            });
                        }
                        else if (j != -1)
                        {
                            t.targetConfig.routingTable.routingTables[bus].standardRoutingTable[j].route |= scratch;
                        }
                    }
                }
                // Extended entries follow the same masking and merging rules in their own table
                // per bus.
                foreach (var x in DataStore.CANRoutingTable29Bit.RoutingTableEntries.Where(x => x.SourceBus == bus).OrderBy(x => x.MessageId))
                {
                    int i = 0;
                    int j = -1;
                    bool matchFound = false;
                    foreach (var existingEntry in t.targetConfig.routingTable.routingTables[bus].extendedRoutingTable)
                    {
                        if (existingEntry.messageId == x.MessageId)
                        {
                            j = i;
                            matchFound = true;
                            break;
                        }
                        i++;
                    }
                    uint scratch = 0;
                    foreach (var route in x.Routes.Where(r => r.IsEnabled && r.Id != bus))
                    {
                        scratch += (uint)(0x01 << route.Id);
                    }
                    if (scratch > 0)
                    {
                        if (!matchFound)
                        {
                            t.targetConfig.routingTable.routingTables[bus].extendedRoutingTable.Add(new TargetConfiguration.ConfigurationTypes.RoutingTable.RoutingTableEntry()
                            {
                                messageId = x.MessageId,
                                route = scratch,
                                description = x.Comment,
                                uid = routingTableUid++
                            });
                        }
                        else if (j != -1)
                        {
                            t.targetConfig.routingTable.routingTables[bus].extendedRoutingTable[j].route |= scratch;
                        }
                    }
                }
            }

            t.targetConfig.canRouterOptions = new TargetConfiguration.ConfigurationTypes.CANRouterOptions(t.targetConfig.configurationNumSupportedCANBuses);
            // For each bus, bit b is set when traffic to bus b is Blocked, so blocking buses 2 and
            // 4 gives 0x14. The slot is chosen by port.Bus, so Bus values 0 to 4 fill slots 0 to 4
            // of 8.
            foreach (var port in DataStore.CANRouterOptions.BusRoutingConfigurations)
            {
                uint scratch = 0;
                foreach (var relationship in port.BusRelationships)
                {
                    if (relationship.Mode == CANRoutingOptions.BusRoutingConfiguration.FilterMode.Block)
                    {
                        scratch += (uint)(0x01 << relationship.Bus);
                    }
                }
                t.targetConfig.canRouterOptions.portRelationships[port.Bus].busId = port.Bus;
                t.targetConfig.canRouterOptions.portRelationships[port.Bus].relationship = scratch;
            }
            t.targetConfig.linBusConfig = new TargetConfiguration.ConfigurationTypes.LINBusConfiguration(t.targetConfig.configurationNumSupportedLINBuses);
            // LIN ports are copied by position into the LIN bus slots.
            index = 0;
            foreach (var entry in DataStore.LINConfig.LINProperties)
            {
                t.targetConfig.linBusConfig.linBuses[index].linBusEnabled = entry.Enabled;
                t.targetConfig.linBusConfig.linBuses[index].baudRate = entry.BaudRate;
                index++;
            }
            t.targetConfig.linTranslationTable = new TargetConfiguration.ConfigurationTypes.LINTranslationTable(t.targetConfig.configurationNumSupportedLINBuses);
            // LIN entries are grouped by LINBus and ordered by MessageId, while linBusId is
            // written from LINBusId. FromTargetConfigObject reads linBusId back into LINBus.
            for (int bus = 0; bus < Math.Min(DataStorage.PhysicalLINBusCountMax, t.targetConfig.configurationNumSupportedLINBuses); bus++)
            {
                foreach (var x in DataStore.LINTranslationTable.TranslationTableEntries.Where(x => x.LINBus == bus).OrderBy(x => x.MessageId))
                {
                    t.targetConfig.linTranslationTable.translationTables[bus].translationTable.Add(new TargetConfiguration.ConfigurationTypes.LINTranslationTable.TranslationTableEntry()
                    {
                        messageId = x.MessageId,
                        filterMode = (uint)x.FilterMode,
                        acceptedLinIds = new SerialisableList<byte>(x.SelectedLINIDs.ToList()),
                        responseOption = (uint)x.ResponseOption,
                        linBusId = (uint)x.LINBusId,
                        j1939CaBusId = x.J1939CaBusId,
                        j1939CaSa = (byte)x.J1939CaSa
                    });
                }
            }

            t.targetConfig.networkConfig = new TargetConfiguration.ConfigurationTypes.NetworkConfig();
            t.targetConfig.networkConfig.ethernetEnabled = DataStore.NetConfig.EthernetEnabled;
            t.targetConfig.networkConfig.ethernetManagementEnabled = DataStore.NetConfig.EthernetManagementEnabled;
            t.targetConfig.networkConfig.wirelessEnabled = DataStore.NetConfig.WirelessEnabled;
            t.targetConfig.networkConfig.ethernetAddressMode = (int)DataStore.NetConfig.EthernetAddressMode;
            t.targetConfig.networkConfig.wirelessAddressMode = (int)DataStore.NetConfig.WirelessAddressMode;
            t.targetConfig.networkConfig.ethernetStaticAddress = DataStore.NetConfig.EthernetStaticAddress.SerialisableIP;
            t.targetConfig.networkConfig.ethernetStaticNetmask = DataStore.NetConfig.EthernetStaticNetmask.SerialisableIP;
            t.targetConfig.networkConfig.ethernetDHCPStartAddress = DataStore.NetConfig.EthernetDHCPStartAddress.SerialisableIP;
            t.targetConfig.networkConfig.ethernetDHCPEndAddress = DataStore.NetConfig.EthernetDHCPEndAddress.SerialisableIP;
            t.targetConfig.networkConfig.wirelessStaticAddress = DataStore.NetConfig.WirelessStaticAddress.SerialisableIP;
            t.targetConfig.networkConfig.wirelessStaticNetmask = DataStore.NetConfig.WirelessStaticNetmask.SerialisableIP;
            t.targetConfig.networkConfig.wirelessDHCPStartAddress = DataStore.NetConfig.WirelessDHCPStartAddress.SerialisableIP;
            t.targetConfig.networkConfig.wirelessDHCPEndAddress = DataStore.NetConfig.WirelessDHCPEndAddress.SerialisableIP;
            t.targetConfig.networkConfig.wirelessOpMode = (int)DataStore.NetConfig.WirelessOpMode;
            t.targetConfig.networkConfig.wirelessSSID = DataStore.NetConfig.WirelessSSID;
            t.targetConfig.networkConfig.wirelessSecurityMode = (int)DataStore.NetConfig.WirelessSecurity;
            t.targetConfig.networkConfig.wirelessSecurityKey = DataStore.NetConfig.WirelessSecurityKey;
            t.targetConfig.networkConfig.discoveryEnabled = DataStore.NetConfig.DiscoveryEnabled;
            t.targetConfig.networkConfig.discoveryPort = DataStore.NetConfig.DiscoveryPort;
            t.targetConfig.networkConfig.commsPort = DataStore.NetConfig.CommsPort;
            t.targetConfig.networkConfig.antennaMode = (int)DataStore.NetConfig.AntennaMode;
            t.targetConfig.networkConfig.wepSecurityKeyIndex = (int)DataStore.NetConfig.WEPKeyIndex;
            t.targetConfig.networkConfig.wirelessSSIDSuffix = (int)DataStore.NetConfig.WirelessSSIDSuffix;
            // A band and channel with no match in the lookup table give the default pair, whose
            // Key is 0. A null WirelessFrequency throws on access, and the catch also writes 0.
            try
            {
                t.targetConfig.networkConfig.wirelessFrequency = NetworkConfiguration.BandChannelConfig.FrequencyLookupTable
                        .Where(x => (x.Value.Band == DataStore.NetConfig.WirelessFrequency.Band) && (x.Value.Channel == DataStore.NetConfig.WirelessFrequency.Channel)).FirstOrDefault().Key;
            }
            catch
            {
                t.targetConfig.networkConfig.wirelessFrequency = 0;
            }


            t.targetConfig.timeDateConfig = new TargetConfiguration.ConfigurationTypes.TimeDateConfig();
            t.targetConfig.timeDateConfig.timeDateSource = (int)DataStore.TimeDateConfig.Source;
            t.targetConfig.timeDateConfig.j1939TimeDateSourceAddress = DataStore.TimeDateConfig.J1939SourceAddress;
            t.targetConfig.timeDateConfig.j1939TimeDateSourceInterface = DataStore.TimeDateConfig.J1939SourceBus;
            t.targetConfig.timeDateConfig.j1939TimeDateManagementSourceAddress = DataStore.TimeDateConfig.J1939ManagementSourceAddress;

            t.targetConfig.moduleManager = new TargetConfiguration.ConfigurationTypes.ModuleManager();
            t.targetConfig.moduleManager.missingModuleAction = (int)DataStore.ModuleManager.MissingModuleAction;
            t.targetConfig.moduleManager.unknownModuleAction = (int)DataStore.ModuleManager.UnknownModuleAction;
            t.targetConfig.moduleManager.programmingConcurrencyPolicy = (int)DataStore.ModuleManager.ConcurrencyPolicy;
            t.targetConfig.moduleManager.moduleCheckHoldOffTime = (int)DataStore.ModuleManager.ModuleCheckHoldOffTime;
            t.targetConfig.moduleManager.moduleCheckMode = (int)DataStore.ModuleManager.ModuleCheckMode;
            t.targetConfig.moduleManager.enableSystemStatusMessage = DataStore.ModuleManager.EnableSystemStatusMessage;
            t.targetConfig.moduleManager.systemStatusMessagePGN = DataStore.ModuleManager.SystemStatusMessagePGN;
            t.targetConfig.moduleManager.enableSystemCommandMessage = DataStore.ModuleManager.EnableSystemCommandMessage;
            t.targetConfig.moduleManager.systemCommandMessagePGN = DataStore.ModuleManager.SystemCommandMessagePGN;
            // Each module's per-identity lists are written flat with altIndex set to the list
            // position, the layout the importer uses to rebuild the slots.
            foreach (var module in DataStore.ModuleManager.Modules)
            {
                int attributableIndex = 0;
                var newModule = new TargetConfiguration.ConfigurationTypes.ModuleIdentity();
                newModule.numAltModes = module.NumIdentities;
                newModule.uid = module.Uid.ToString();
                // The address is cast to byte, which keeps only its low eight bits.
                newModule.address = (byte)module.Address;
                newModule.busId = module.BusId;
                newModule.optional = module.Optional;
                attributableIndex = 0;
                foreach (var attrTitle in module.Title)
                {
                    var newAttrTitle = new TargetConfiguration.ConfigurationTypes.AttributableString();
                    newAttrTitle.value = attrTitle.Value;
                    newAttrTitle.altIndex = attributableIndex;
                    newModule.title.Add(newAttrTitle);
                    attributableIndex++;
                }
                newModule.storeModuleSoftware = module.StoreModuleSoftware;
                attributableIndex = 0;
                foreach (var moduleSoftwareItem in module.ModuleSoftware)
                {
                    var newModuleSoftwareItem = new TargetConfiguration.ConfigurationTypes.AttributableSoftwareSettings();
                    newModuleSoftwareItem.moduleSoftwareUid = moduleSoftwareItem.ModuleSoftwareUid.ToString();
                    newModuleSoftwareItem.moduleSoftwareDownloadMechanism = (int)moduleSoftwareItem.ModuleSoftwareDownloadMechanism;
                    newModuleSoftwareItem.moduleSoftwareDownloadPolicy = (int)moduleSoftwareItem.ModuleSoftwareDownloadPolicy;
                    newModuleSoftwareItem.customProgrammingPluginUid = moduleSoftwareItem.CustomDownloadMechanismProvider.ToString();
                    newModuleSoftwareItem.altIndex = attributableIndex;
                    newModule.moduleSoftware.Add(newModuleSoftwareItem);
                    attributableIndex++;
                }
                newModule.matchJ1939Name = module.MatchJ1939Name;
                attributableIndex = 0;
                foreach (var attrJ1939Name in module.J1939NameField)
                {
                    var newJ1939Match = new TargetConfiguration.ConfigurationTypes.AttributableJ1939Name();
                    newJ1939Match.j1939Name = attrJ1939Name.ToBasic(out var j1939NameFields);
                    newJ1939Match.j1939NameFields = j1939NameFields;
                    newJ1939Match.altIndex = attributableIndex;
                    newModule.j1939Name.Add(newJ1939Match);
                    attributableIndex++;
                }
                newModule.matchSoftwareId = module.MatchSoftwareId;
                newModule.softwareIdFormat = (int)module.SoftwareIdFormat;
                attributableIndex = 0;
                newModule.softwareIdFields = new List<TargetConfiguration.ConfigurationTypes.ExtendedIdField>();

                // Software and component ID fields are flattened, so every field of identity k
                // gets altIndex k. An identity with no fields writes nothing, and its slot is
                // recreated empty on import.
                foreach (var extendedFields in module.SoftwareId)
                {

                    foreach (var field in extendedFields.Fields)
                    {
                        newModule.softwareIdFields.Add(new TargetConfiguration.ConfigurationTypes.ExtendedIdField()
                        {
                            abbreviation = field.Abbreviation,
                            instance = field.Instance,
                            parameterIndex = field.ParameterIndex,
                            softwareIdField = (int)field.SoftwareIdField,
                            softwareIdFormat = (int)field.SoftwareIdFormat,
                            value = field.Value,
                            altIndex = attributableIndex
                        });
                    }
                    attributableIndex++;
                }
                newModule.matchComponentId = module.MatchComponentId;
                attributableIndex = 0;
                newModule.componentIdFields = new List<TargetConfiguration.ConfigurationTypes.ExtendedIdField>();
                foreach (var extendedFields in module.ComponentId)
                {
                    foreach (var field in extendedFields.Fields)
                    {
                        newModule.componentIdFields.Add(new TargetConfiguration.ConfigurationTypes.ExtendedIdField()
                        {
                            componentIdField = (int)field.ComponentIdField,
                            value = field.Value,
                            altIndex = attributableIndex
                        });
                    }
                    attributableIndex++;
                }
                t.targetConfig.moduleManager.modules.Add(newModule);
            }
            // Archive items are written with copies of their integrity bytes, matching the fields
            // the importer reads.
            foreach (var swItem in DataStore.ModuleManager.ModuleSoftware.Software)
            {
                var newSW = new TargetConfiguration.ConfigurationTypes.SoftwareItem();
                newSW.uid = swItem.Uid;
                newSW.name = swItem.Name;
                newSW.originalFileName = swItem.OriginalFileName;
                newSW.contentType = (int)swItem.ContentFileType;
                newSW.addedBy = swItem.AddedBy;
                newSW.addedOn = swItem.AddedOn;
                newSW.editedBy = swItem.EditedBy;
                newSW.editedOn = swItem.EditedOn;
                newSW.extraInfo = swItem.ExtraInfo;
                newSW.description = swItem.Description;
                newSW.dataIntegrityCheck = new SerialisableList<byte>(swItem.DataIntegrityCheck.ToList());
                t.targetConfig.moduleManager.software.Add(newSW);
            }
            // Only the named users in Users are exported; the anonymous user is not.
            t.targetConfig.userManager = new TargetConfiguration.ConfigurationTypes.UserAccountManager();
            foreach (var user in DataStore.UserManager.Users)
            {
                var newUser = new TargetConfiguration.ConfigurationTypes.UserAccount()
                {
                    id = user.Id,
                    uid = user.Uid.ToString(),
                    username = user.Username,
                    displayName = user.DisplayName,
                    password = user.Password,
                    description = user.Description,
                    authMode = (int)user.AuthMode,
                    canLoginInteractively = user.CanLoginInteractively
                };
                // Each permission is written as its numeric Permission with the level as a byte,
                // the pair the importer casts back.
                foreach (var permission in user.Permissions.Permissions)
                {
                    newUser.permissions.permissions.Add(new TargetConfiguration.ConfigurationTypes.PermissionElement()
                    {
                        permission = (int)permission.Permission,
                        level = (byte)permission.Level
                    });
                }
                t.targetConfig.userManager.users.Add(newUser);
            }
            // The CAN logging section is sized by the smaller of the variant's CAN interface count
            // and 5, and the loop below fills exactly that many slots from PortProperties by
            // index.
            t.targetConfig.loggingConfig = new TargetConfiguration.ConfigurationTypes.LoggingConfiguration(Math.Min(t.targetConfig.numCANBuses, DataStorage.PhysicalCANBusCountMax));
            t.targetConfig.loggingConfig.faultLoggingConfig.faultLogFullAction = (int)DataStore.LoggingConfig.FaultLoggingConfig.LogFullAction;
            t.targetConfig.loggingConfig.faultLoggingConfig.logEngineHours = DataStore.LoggingConfig.FaultLoggingConfig.Metadata.LogEngineHours;
            t.targetConfig.loggingConfig.faultLoggingConfig.engineHoursSourceAddress = DataStore.LoggingConfig.FaultLoggingConfig.Metadata.EngineHoursSourceAddress;
            t.targetConfig.loggingConfig.faultLoggingConfig.engineHoursSourceBus = DataStore.LoggingConfig.FaultLoggingConfig.Metadata.EngineHoursSourceBus;
            t.targetConfig.loggingConfig.faultLoggingConfig.engineHoursRequest = DataStore.LoggingConfig.FaultLoggingConfig.Metadata.EngineHoursRequest;
            foreach (var fault in DataStore.LoggingConfig.FaultLoggingConfig.Faults)
            {
                t.targetConfig.loggingConfig.faultLoggingConfig.faults.Add(new TargetConfiguration.ConfigurationTypes.LoggableFault()
                {
                    sourceAddress = fault.SourceAddress,
                    sourceBus = fault.SourceBus,
                    spn = fault.SPN,
                    fmi = fault.FMI,
                    description = fault.Description,
                    code = fault.Code,
                    debounceTime = fault.DebounceTime,
                    canLogTrigger = fault.CANLogTrigger
                });
            }
            for (int i = 0; i < Math.Min(t.targetConfig.numCANBuses, DataStorage.PhysicalCANBusCountMax); i++)
            {
                t.targetConfig.loggingConfig.canLoggingConfig.physicalBuses[i].enabled = DataStore.LoggingConfig.CANLoggingConfig.PortProperties[i].Enabled;
            }
            t.targetConfig.loggingConfig.canLoggingConfig.canLogFullAction = (int)DataStore.LoggingConfig.CANLoggingConfig.LogFullAction;
            t.targetConfig.loggingConfig.canLoggingConfig.continuousCanLog = DataStore.LoggingConfig.CANLoggingConfig.continuousCanLog;
            t.targetConfig.loggingConfig.canLoggingConfig.numPreTriggerMessages = DataStore.LoggingConfig.CANLoggingConfig.numPreTriggerMessages;
            t.targetConfig.loggingConfig.canLoggingConfig.numPostTriggerSeconds = DataStore.LoggingConfig.CANLoggingConfig.numPostTriggerSeconds;

            t.targetConfig.customApplicationConfig = new TargetConfiguration.ConfigurationTypes.CustomApplicationManager();
            foreach (var customApp in DataStore.CustomAppManager.CustomApps)
            {
                var newApp = new TargetConfiguration.ConfigurationTypes.CustomApplicationObject();
                newApp.uid = customApp.Uid;
                newApp.name = customApp.Name;
                newApp.originalFileName = customApp.OriginalFileName;
                newApp.authorisationLevel = (int)customApp.AuthLevel;
                newApp.addedBy = customApp.AddedBy;
                newApp.addedOn = customApp.AddedOn;
                newApp.editedBy = customApp.EditedBy;
                newApp.editedOn = customApp.EditedOn;
                newApp.description = customApp.Description;
                // ToList copies the integrity bytes into the serialisable list.
                newApp.dataIntegrityCheck = new SerialisableList<byte>(customApp.DataIntegrityCheck.ToList());
                newApp.coreType = (int)customApp.Type;
                newApp.appName = customApp.ApplicationMetadata.Name;
                newApp.appDescription = customApp.ApplicationMetadata.Description;
                newApp.appSignedBy = customApp.ApplicationMetadata.SignedBy;
                newApp.appAuthorisedBy = customApp.ApplicationMetadata.AuthorisedBy;
                newApp.appBuildDate = customApp.ApplicationMetadata.BuildDate;
                newApp.appVersionMajor = customApp.ApplicationMetadata.VersionMajor;
                newApp.appVersionMinor = customApp.ApplicationMetadata.VersionMinor;
                newApp.appVersionBuild = customApp.ApplicationMetadata.VersionBuild;
                newApp.appVersionIssue = customApp.ApplicationMetadata.VersionIssue;
                newApp.certificateSerialNumber = customApp.ApplicationMetadata.CertificateSerialNumber;
                newApp.certificateThumbprint = customApp.ApplicationMetadata.CertificateThumbprint;
                t.targetConfig.customApplicationConfig.customApplications.Add(newApp);
            }

            t.targetConfig.storageConfig = new TargetConfiguration.ConfigurationTypes.StorageConfiguration();
            // bytesAllocation is the variant's storage size times the percentage over 100. A size
            // of 2000000 at 25 gives 500000, and the cast to ulong drops any fraction.
            foreach (var userLimit in DataStore.StorageManager.StorageConfiguration.OccupancyData)
            {
                t.targetConfig.storageConfig.userLimits.Add(new TargetConfiguration.ConfigurationTypes.StorageUserLimit()
                {
                    limitUid = userLimit.Id.ToString(),
                    percentageAllocation = userLimit.Data,
                    bytesAllocation = (ulong)(VariantManager.SelectedVariant.StorageConfig.StorageSize * (userLimit.Data / 100.0))
                });
            }
            // The record count limits come from StorageManager, not from DataStore's other
            // sections.
            t.targetConfig.storageConfig.maxFaultLogEntries = DataStore.StorageManager.MaxFaultLogRecordCount;
            t.targetConfig.storageConfig.maxCANLogEntries = DataStore.StorageManager.MaxCANLogRecordCount;

            return t;
        }

        /// <summary>
        /// One finding from CheckConfigAgainstVariant: a severity and a message for display.
        /// </summary>
        internal class ConfigurationConflict
        {
            /// <summary>
            /// Listed from most to least serious. CheckConfigAgainstVariant produces Severe,
            /// Caution and Info, never None.
            /// </summary>
            internal enum ConflictType
            {
                Severe,
                Caution,
                Info,
                None
            }

            internal ConflictType Type;
            internal string Text;
        }

        /// <summary>
        /// Compares DataStore with the variant whose UID is given, which need not be the selected
        /// one. An unknown or invalid variant yields an empty list, the same as a fully compatible
        /// one. Each check adds at most one conflict however many items fail it, and the list
        /// follows the order of the checks.
        /// </summary>
        internal static List<ConfigurationConflict> CheckConfigAgainstVariant(Guid uid)
        {
            List<ConfigurationConflict> result = new List<ConfigurationConflict>();

            var v = VariantManager.GetVariantByUid(uid);

            if (v != null)
            {
                if (v.IsValid)

                {

                    // IsUsingCANBus is passed the variant's CAN interface count. The first entry
                    // it flags adds one Severe conflict and ends the scan of that table.
                    foreach (var msgFilter in DataStore.CANRoutingTable29Bit.RoutingTableEntries)
                    {
                        if (msgFilter.IsUsingCANBus(v.CoreConfig.PhysicalCANInterfaces))
                        {
                            result.Add(new ConfigurationConflict() { Type = ConfigurationConflict.ConflictType.Severe, Text = "One or more 29-bit message filter entries are using a CAN port which is not available on this variant." });
                            break;
                        }
                    }
                    foreach (var msgFilter in DataStore.CANRoutingTable11Bit.RoutingTableEntries)
                    {
                        if (msgFilter.IsUsingCANBus(v.CoreConfig.PhysicalCANInterfaces))
                        {
                            result.Add(new ConfigurationConflict() { Type = ConfigurationConflict.ConflictType.Severe, Text = "One or more 11-bit message filter entries are using a CAN port which is not available on this variant." });
                            break;
                        }
                    }
                    // An entry on a bus at or past the variant's CAN count conflicts only if J1939
                    // is enabled there. With 3 CAN interfaces, buses 3 and 4 are tested.
                    foreach (var j1939config in DataStore.J1939Configuration.J1939Configurations)
                    {
                        if (j1939config.CANBusId >= v.CoreConfig.PhysicalCANInterfaces)
                        {
                            if (j1939config.IsJ1939Enabled)
                            {
                                result.Add(new ConfigurationConflict() { Type = ConfigurationConflict.ConflictType.Severe, Text = "J1939 is enabled on a CAN port which is not available on this variant." });
                                break;
                            }
                        }
                    }
                    // A LIN port conflicts when it is enabled and its Id is at or past the
                    // variant's LIN count; a disabled port never conflicts.
                    foreach (var lin in DataStore.LINConfig.LINProperties)
                    {
                        if (lin.Enabled && lin.Id >= v.CoreConfig.PhysicalLINInterfaces)
                        {
                            result.Add(new ConfigurationConflict() { Type = ConfigurationConflict.ConflictType.Severe, Text = "LIN is enabled on a LIN bus which is not available on this variant." });
                            break;
                        }
                    }
                    // Translation entries are checked by LINBusId whether or not that LIN port is
                    // enabled.
                    foreach (var lintranslation in DataStore.LINTranslationTable.TranslationTableEntries)
                    {
                        if (lintranslation.LINBusId >= v.CoreConfig.PhysicalLINInterfaces)
                        {
                            result.Add(new ConfigurationConflict() { Type = ConfigurationConflict.ConflictType.Severe, Text = "LIN translation is enabled on a LIN bus which is not available on this variant." });
                            break;
                        }
                    }
                    // numWake counts enabled sources, and numActualWake counts those the variant
                    // also offers. Equal counts mean no conflict, including when none are enabled.
                    // With 3 enabled and 1 offered the result is Caution. With 2 enabled and none
                    // offered it is Severe, since no usable wakeup source remains.
                    var numWake = DataStore.WakeupSourceConfig.WakeupConfig.Count(x => x.Enabled);
                    int numActualWake = 0;
                    foreach (var wakeup in DataStore.WakeupSourceConfig.WakeupConfig)
                    {
                        if (wakeup.Enabled && v.CoreConfig.AvailableWakeupSources.Contains(wakeup.Source))
                        {
                            numActualWake++;
                        }
                    }
                    if (numWake != numActualWake)
                    {
                        if (numActualWake != 0)
                        {
                            result.Add(new ConfigurationConflict() { Type = ConfigurationConflict.ConflictType.Caution, Text = "One or more enabled wakeup sources are not available on this variant." });
                        }
                        else
                        {
                            result.Add(new ConfigurationConflict() { Type = ConfigurationConflict.ConflictType.Severe, Text = "One or more enabled wakeup sources are not available on this variant. The configuration on this variant has 0 configured wakeup sources. The system will be permanently awake." });
                        }
                    }
                    // Severe when wireless is enabled on a variant without wireless, independent
                    // of the antenna and licence checks below.
                    if (!v.NetworkConfig.WirelessAvailable && DataStore.NetConfig.WirelessEnabled)
                    {
                        result.Add(new ConfigurationConflict() { Type = ConfigurationConflict.ConflictType.Severe, Text = "Wireless is enabled but is not available on this variant." });
                    }
                    // Only variants that offer the internal antenna alone are checked.
                    if (DataStore.NetConfig.WirelessEnabled)
                    {
                        if (v.NetworkConfig.AvailableAntennaSelection == Variant.NetworkConfiguration.AntennaSelection.InternalOnly)
                        {
                            if (DataStore.NetConfig.AntennaMode != NetworkConfiguration.WirelessAntennaMode.Internal)
                            {
                                result.Add(new ConfigurationConflict() { Type = ConfigurationConflict.ConflictType.Severe, Text = "The selected wireless antenna type is not available on this variant." });
                            }
                        }
                    }
                    // For each feature in use, a Disabled state adds a Caution and
                    // EnabledWithLicence adds an Info; any other state adds nothing. In use means
                    // wireless enabled, any fault listed, any custom application, any CAN logging
                    // port enabled, any module, or any module reporting CanReprogram, in that
                    // order.
                    var alt = v.QueryFeatureState(FeatureLicensing.Common.VariantFeature.FeatureType.WirelessCore);
                    if (DataStore.NetConfig.WirelessEnabled)
                    {
                        switch (alt)
                        {
                            case Variant.FeatureState.Disabled:
                                result.Add(GenerateFeatureLicenceConflict(FeatureLicensing.Common.VariantFeature.FeatureType.WirelessCore, true));
                                break;
                            case Variant.FeatureState.EnabledWithLicence:
                                result.Add(GenerateFeatureLicenceConflict(FeatureLicensing.Common.VariantFeature.FeatureType.WirelessCore, false));
                                break;
                            default:
                                break;
                        }
                    }
                    if (DataStore.LoggingConfig.FaultLoggingConfig.Faults.Count > 0)
                    {
                        alt = v.QueryFeatureState(FeatureLicensing.Common.VariantFeature.FeatureType.FaultLogging);
                        switch (alt)
                        {
                            case Variant.FeatureState.Disabled:
                                result.Add(GenerateFeatureLicenceConflict(FeatureLicensing.Common.VariantFeature.FeatureType.FaultLogging, true));
                                break;
                            case Variant.FeatureState.EnabledWithLicence:
                                result.Add(GenerateFeatureLicenceConflict(FeatureLicensing.Common.VariantFeature.FeatureType.FaultLogging, false));
                                break;
                            default:
                                break;
                        }
                    }
                    if (DataStore.CustomAppManager.CustomApps.Count > 0)
                    {
                        alt = v.QueryFeatureState(FeatureLicensing.Common.VariantFeature.FeatureType.CustomApplications);
                        switch (alt)
                        {
                            case Variant.FeatureState.Disabled:
                                result.Add(GenerateFeatureLicenceConflict(FeatureLicensing.Common.VariantFeature.FeatureType.CustomApplications, true));
                                break;
                            case Variant.FeatureState.EnabledWithLicence:
                                result.Add(GenerateFeatureLicenceConflict(FeatureLicensing.Common.VariantFeature.FeatureType.CustomApplications, false));
                                break;
                            default:
                                break;
                        }
                    }
                    if (DataStore.LoggingConfig.CANLoggingConfig.PortProperties.Count(c => c.Enabled) > 0)
                    {
                        alt = v.QueryFeatureState(FeatureLicensing.Common.VariantFeature.FeatureType.CANLogging);
                        switch (alt)
                        {
                            case Variant.FeatureState.Disabled:
                                result.Add(GenerateFeatureLicenceConflict(FeatureLicensing.Common.VariantFeature.FeatureType.CANLogging, true));
                                break;
                            case Variant.FeatureState.EnabledWithLicence:
                                result.Add(GenerateFeatureLicenceConflict(FeatureLicensing.Common.VariantFeature.FeatureType.CANLogging, false));
                                break;
                            default:
                                break;
                        }
                    }
                    if (DataStore.ModuleManager.Modules.Count > 0)
                    {
                        alt = v.QueryFeatureState(FeatureLicensing.Common.VariantFeature.FeatureType.ModuleManagement);
                        switch (alt)
                        {
                            case Variant.FeatureState.Disabled:
                                result.Add(GenerateFeatureLicenceConflict(FeatureLicensing.Common.VariantFeature.FeatureType.ModuleManagement, true));
                                break;
                            case Variant.FeatureState.EnabledWithLicence:
                                result.Add(GenerateFeatureLicenceConflict(FeatureLicensing.Common.VariantFeature.FeatureType.ModuleManagement, false));
                                break;
                            default:
                                break;
                        }
                    }
                    if (DataStore.ModuleManager.Modules.Where(x => x.CanReprogram).Count() > 0)
                    {
                        alt = v.QueryFeatureState(FeatureLicensing.Common.VariantFeature.FeatureType.SystemModuleUpdate);
                        switch (alt)
                        {
                            case Variant.FeatureState.Disabled:
                                result.Add(GenerateFeatureLicenceConflict(FeatureLicensing.Common.VariantFeature.FeatureType.SystemModuleUpdate, true));
                                break;
                            case Variant.FeatureState.EnabledWithLicence:
                                result.Add(GenerateFeatureLicenceConflict(FeatureLicensing.Common.VariantFeature.FeatureType.SystemModuleUpdate, false));
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the feature conflict text with the display name from VariantManager. isDisabled
        /// true gives Caution for a feature the variant cannot enable; false gives Info for one
        /// that needs a licence.
        /// </summary>
        private static ConfigurationConflict GenerateFeatureLicenceConflict(FeatureLicensing.Common.VariantFeature.FeatureType type, bool isDisabled)
        {
            ConfigurationConflict result = new ConfigurationConflict();
            if (isDisabled)
            {
                result.Type = ConfigurationConflict.ConflictType.Caution;
                result.Text = "Feature '" + VariantManager.FeatureNameFromType(type) + "' has been configured but it is not possible to enable it on this variant.";
            }
            else
            {
                result.Type = ConfigurationConflict.ConflictType.Info;
                result.Text = "Feature '" + VariantManager.FeatureNameFromType(type) + "' has been configured but requires a licence to be enabled on this variant.";
            }
            return result;
        }
    }
}
