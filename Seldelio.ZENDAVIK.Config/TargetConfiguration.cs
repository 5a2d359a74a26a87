/*
 * Converts a device configuration between an in-memory tree of data-contract objects and XML,
 * using DataContractSerializer in both directions. TargetConfiguration holds one
 * TargetConfigurationObject. FromXml replaces that object with one read from a stream,
 * GenerateTargetConfigurationFile writes it into a new MemoryStream, and the template-version
 * members compare its configSourceTemplateVersionMax with a fixed required value.
 * ConfigurationTypes groups the nested records: routing and translation tables, CAN, LIN and J1939
 * settings, network, modules, users, logging, storage, variants and custom applications. Several
 * of these take a bus count and pre-fill one entry per bus. Both conversions return 0 on success
 * and -1 on failure, and any exception thrown by the serializer or the stream reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using System.Xml;
using System.IO;
using System.Diagnostics;
using Seldelio.ZENDAVIK.Support.Types;
using Seldelio.ZENDAVIK.Support;

namespace Seldelio.ZENDAVIK.Config
{
    /// <summary>
    /// Owns the single configuration object that callers read and edit through the public
    /// targetConfig field. Every method and property here either delegates to that object or
    /// compares one of its strings with RequiredSourceTemplateVersion, so targetConfig must be
    /// non-null before any of them is used.
    /// </summary>
    public class TargetConfiguration
    {
        /// <summary>
        /// Starts with a configuration object whose constructor sets only configurationFileSource
        /// and runtimeVersion, so every nested section is still null. Callers load XML through
        /// FromXml, or fill the sections themselves, before generating a file.
        /// </summary>
        public TargetConfiguration()
        {
            targetConfig = new TargetConfigurationObject();
        }

        /// <summary>
        /// Delegates to the static reader and passes targetConfig by ref. On success the field then
        /// points to a brand-new object, so any reference a caller kept to the old targetConfig no
        /// longer sees the loaded data. The result is -1 for a null stream, and also when the
        /// serializer yields null, in which case targetConfig itself becomes null.
        /// </summary>
        public int FromXml(Stream xml)
        {
            return TargetConfigurationObject.FromXml(xml, ref targetConfig);
        }

        /// <summary>
        /// Compared by exact string equality, so a stored value of "24" passes, while "024", "24 "
        /// or null do not.
        /// </summary>
        private const string RequiredSourceTemplateVersion = "24";

        /// <summary>
        /// Returns the same constant that TemplateVersionCorrect and TemplateVersionDetail use, so
        /// callers can show or compare the expected value without reaching the private field.
        /// </summary>
        public string getRequiredConfigFormat()
        {
            return RequiredSourceTemplateVersion;
        }

        /// <summary>
        /// Writes the current targetConfig into a fresh MemoryStream, which the caller then owns.
        /// The stream is left positioned at its end, so a reader must set Position to 0 before
        /// using it. Returns 0 once writing completes.
        /// </summary>
        public int GenerateTargetConfigurationFile( out MemoryStream stream)
        {
            return targetConfig.ToXml(out stream);
        }

        //Data members
        public TargetConfigurationObject targetConfig;
        public string remoteConfigurationPathRoot;

        //Supporting types
        public class ConfigurationTypes
        {
            public ConfigurationTypes()
            {
            }

            /// <summary>
            /// Keeps one SplitRoutingTable per CAN bus in list order. With a bus count of 3 the
            /// constructor adds three tables, each with two empty entry lists. numBuses has no
            /// DataMember attribute, so it is not written, and after a load it is 0; the list Count
            /// is the only bus count that survives a round trip.
            /// </summary>
            [DataContractAttribute(Name="RoutingTable", Namespace="")]
            public class RoutingTable
            {
                private Int32 numBuses;
                [DataMemberAttribute] public SerialisableList<SplitRoutingTable> routingTables;

                /// <summary>
                /// A count of zero or less leaves routingTables empty, because the loop body never
                /// runs.
                /// </summary>
                public RoutingTable(Int32 numBuses)
                {
                    this.numBuses = numBuses;
                    routingTables = new SerialisableList<SplitRoutingTable>(this.numBuses);
                    for(int canBusCount = 0; canBusCount < this.numBuses; canBusCount++)
                    {
                        routingTables.Add(new SplitRoutingTable());
                    }
                }

                /// <summary>
                /// A single routing entry with messageId, route and uid stored as unsigned 32-bit
                /// values; `new UInt32()` is simply 0. The description is null unless assigned.
                /// </summary>
                [DataContractAttribute(Name="RoutingTableEntry", Namespace="")]
                public class RoutingTableEntry
                {
                    [DataMemberAttribute] public UInt32 messageId = new UInt32();
                    [DataMemberAttribute] public UInt32 route = new UInt32();
                    [DataMemberAttribute] public String description;
                    [DataMemberAttribute()] public UInt32 uid = new UInt32();

                }

                /// <summary>
                /// Keeps two independent entry lists, both created empty by the constructor so that
                /// code can append to a new table without null checks. A table read from XML that
                /// lacks either list element leaves that list null, because the serializer does not
                /// run this constructor.
                /// </summary>
                [DataContractAttribute(Name="SplitRoutingTable", Namespace="")]
                public class SplitRoutingTable
                {
                    [DataMemberAttribute] public SerialisableList<RoutingTableEntry> extendedRoutingTable;
                    [DataMemberAttribute] public SerialisableList<RoutingTableEntry> standardRoutingTable;

                    public SplitRoutingTable()
                    {
                        extendedRoutingTable = new SerialisableList<RoutingTableEntry>();
                        standardRoutingTable = new SerialisableList<RoutingTableEntry>();
                    }
                }


            }

            /// <summary>
            /// A flat record of router image settings, mostly unsigned 32-bit numbers plus three
            /// strings. numCANBuses is private and not a data member, so the constructor's value is
            /// neither written nor restored, and after a load it is 0.
            /// </summary>
            [DataContractAttribute(Name = "RouterConfigMetadata", Namespace = "")]
            public class RouterConfigMetadata
            {
                [DataMemberAttribute] public UInt32 baseAddress1;
                [DataMemberAttribute] public UInt32 baseAddress2;
                [DataMemberAttribute] public UInt32 udiTableVersion;
                [DataMemberAttribute] public UInt32 udiTableConfig;
                [DataMemberAttribute] public UInt32 versionNumber;
                [DataMemberAttribute] public UInt32 configLabelOffset;
                [DataMemberAttribute] public UInt32 configLabelLength;
                [DataMemberAttribute] public UInt32 udiSectorSize;
                [DataMemberAttribute] public Int32 hexRecordSize;
                [DataMemberAttribute] public String routerEndian;
                [DataMemberAttribute] public UInt32 routingMode;
                [DataMemberAttribute] public String configurationLabel;
                private Int32 numCANBuses;

                /// <summary>
                /// Records only the bus count; every serialised field starts at 0 or null until the
                /// caller sets it.
                /// </summary>
                public RouterConfigMetadata(Int32 numCANBuses)
                {
                    this.numCANBuses = numCANBuses;
                }


            }

            /// <summary>
            /// Pre-fills physicalBuses with one CANBusConfig per bus and sets busId to the loop
            /// index. For example, a count of 2 yields entries with busId 0 and 1, both with
            /// baudRate 0. The private numBuses is not serialised.
            /// </summary>
            [DataContractAttribute(Name="CANBusConfiguration", Namespace="")]
            public class CANBusConfiguration
            {
                Int32 numBuses;
                [DataMemberAttribute] public SerialisableList<CANBusConfig> physicalBuses;

                public CANBusConfiguration(Int32 numBuses)
                {
                    this.numBuses = numBuses;
                    physicalBuses = new SerialisableList<CANBusConfig>();

                    for (int x = 0; x < numBuses; x++)
                    {
                        physicalBuses.Add(new CANBusConfig() { busId = x });
                    }
                }

                /// <summary>
                /// busId is signed because it is assigned from the int loop index; baudRate is
                /// unsigned and stays 0 until set.
                /// </summary>
                [DataContractAttribute(Name="CANBusConfig", Namespace="")]
                public class CANBusConfig
                {
                    [DataMemberAttribute] public UInt32 baudRate;
                    [DataMemberAttribute] public Int32 busId;
                }
            }


            /// <summary>
            /// Starts with no stacks and, unlike the bus-sized sections, takes no bus count. Each
            /// stack names its own bus through canBusId, so any number of stacks can point at the
            /// same bus.
            /// </summary>
            [DataContractAttribute(Name="J1939Configuration", Namespace="")]
            public class J1939Configuration
            {
                [DataMemberAttribute] public List<J1939StackConfig> j1939Stacks;

                public J1939Configuration()
                {
                    j1939Stacks = new List<J1939StackConfig>();
                }
            }

            /// <summary>
            /// The contract name "J1939Stack" differs from the class name, and the XML uses the
            /// contract name. The controller application list starts empty on construction, but it
            /// is null after loading XML that omits it.
            /// </summary>
            [DataContractAttribute(Name="J1939Stack", Namespace="")]
            public class J1939StackConfig
            {
                [DataMemberAttribute] public Int32 canBusId;
                [DataMemberAttribute] public List<J1939ControllerApplicationConfig> controllerApplications;

                public J1939StackConfig()
                {
                    controllerApplications = new List<J1939ControllerApplicationConfig>();
                }
            }

            /// <summary>
            /// sourceAddress is one byte and so holds 0 to 255; j1939Name is a 64-bit unsigned
            /// value stored as is.
            /// </summary>
            [DataContractAttribute(Name="J1939ControllerApplication", Namespace="")]
            public class J1939ControllerApplicationConfig
            {
                [DataMemberAttribute] public Byte sourceAddress;
                [DataMemberAttribute] public UInt64 j1939Name;
            }

            /// <summary>
            /// numPhysicalBuses is public but has no DataMember attribute, so only
            /// portRelationships reaches the XML. After a load numPhysicalBuses is 0, and
            /// portRelationships.Count is the reliable bus count.
            /// </summary>
            [DataContractAttribute(Name="CANRouterOptions", Namespace="")]
            public class CANRouterOptions
            {
                public Int32 numPhysicalBuses;
                [DataMemberAttribute] public List<CANPortRelationship> portRelationships;

                /// <summary>
                /// With 4 buses the constructor adds relationships with busId 0 to 3, each with
                /// relationship 0.
                /// </summary>
                public CANRouterOptions(Int32 numPhysicalBuses)
                {
                    this.numPhysicalBuses = numPhysicalBuses;
                    portRelationships = new List<CANPortRelationship>();
                    for (int x = 0; x < numPhysicalBuses; x++)
                    {
                        portRelationships.Add(new CANPortRelationship() { busId = x });
                    }
                }
            }

            /// <summary>
            /// Uses the same per-bus pattern sized by the LIN count. Each LINBusProperties entry
            /// gets linBusId equal to its index, baudRate 0 and linBusEnabled false, and
            /// numPhysicalBuses is again left out of the XML.
            /// </summary>
            [DataContractAttribute(Name = "LINBusConfiguration", Namespace = "")]
            public class LINBusConfiguration
            {
                public Int32 numPhysicalBuses;
                [DataMemberAttribute] public List<LINBusProperties> linBuses;

                public LINBusConfiguration(Int32 numPhysicalBuses)
                {
                    this.numPhysicalBuses = numPhysicalBuses;
                    linBuses = new List<LINBusProperties>();
                    for (int x = 0; x < numPhysicalBuses; x++)
                    {
                        linBuses.Add(new LINBusProperties() { linBusId = x });
                    }
                }
            }

            /// <summary>
            /// Keeps one TranslationTable per LIN bus, in list order. As with the CAN routing
            /// tables, the private count is not serialised, and a count of zero or less gives an
            /// empty list.
            /// </summary>
            [DataContractAttribute(Name = "LINTranslationTable", Namespace = "")]
            public class LINTranslationTable
            {
                Int32 numBuses; 
                [DataMemberAttribute] public SerialisableList<TranslationTable> translationTables;

                public LINTranslationTable(Int32 numBuses)
                {
                    this.numBuses = numBuses;
                    translationTables = new SerialisableList<TranslationTable>();
                    for(int i = 0 ; i < this.numBuses ; i++)
                    {
                        translationTables.Add(new TranslationTable());
                    }
                    
                }

                /// <summary>
                /// Each entry links a J1939 controller application, given by source address and CAN
                /// bus id, to a message id and a LIN bus, with filter and response settings stored
                /// as raw numbers. acceptedLinIds has no initialiser, so it is null until assigned
                /// or read from XML.
                /// </summary>
                [DataContractAttribute(Name = "TranslationTableEntry", Namespace = "")]
                public class TranslationTableEntry
                {
                    [DataMemberAttribute()] public Byte j1939CaSa;
                    [DataMemberAttribute()] public Int32 j1939CaBusId;
                    [DataMemberAttribute()] public UInt32 messageId;
                    [DataMemberAttribute()] public UInt32 linBusId;
                    [DataMemberAttribute()] public UInt32 filterMode;
                    [DataMemberAttribute()] public UInt32 responseOption;
                    [DataMemberAttribute()] public SerialisableList<Byte> acceptedLinIds;
                    [DataMemberAttribute()] public UInt32 uid = new UInt32();
                }


                /// <summary>
                /// Wraps one bus's entries so that each bus becomes its own element. The
                /// constructor gives an empty list, but a loaded table without that element has a
                /// null list.
                /// </summary>
                [DataContractAttribute(Name = "TranslationTable", Namespace = "")]
                public class TranslationTable
                {
                    [DataMemberAttribute()] public SerialisableList<TranslationTableEntry> translationTable;

                    public TranslationTable()
                    {
                        translationTable = new SerialisableList<TranslationTableEntry>();
                    }
                }
            }

            /// <summary>
            /// Holds three independent lists of input choices, all created empty. The serializer
            /// does not run this constructor, so any list missing from loaded XML stays null.
            /// </summary>
            [DataContractAttribute(Name = "IOManagementConfiguration", Namespace = "")]
            public class IOManagementConfiguration
            {
                [DataMemberAttribute] public List<InputOption> outputInputSources;
                [DataMemberAttribute] public List<InputOption> wifiInputSources;
                [DataMemberAttribute] public List<CANLogInputTriggerOption> canLogTriggerInputSources;

                public IOManagementConfiguration()
                {
                    outputInputSources = new List<InputOption>();
                    wifiInputSources = new List<InputOption>();
                    canLogTriggerInputSources = new List<CANLogInputTriggerOption>();
                }

                [DataContractAttribute(Name = "InputOption", Namespace = "")]
                public class InputOption
                {
                    [DataMemberAttribute] public bool enabled;
                    [DataMemberAttribute] public Int32 source;
                }

                /// <summary>
                /// The derived contract adds triggerDirection. DataContractSerializer writes
                /// inherited members first, so enabled and source appear before triggerDirection in
                /// each element.
                /// </summary>
                [DataContractAttribute(Name = "CANLogInputTriggerOption", Namespace = "")]
                public class CANLogInputTriggerOption : InputOption
                {
                    [DataMemberAttribute] public Int32 triggerDirection;
                }
            }

            /// <summary>
            /// Network settings kept as flat fields. Addresses, netmasks, the SSID and the security
            /// key are stored as strings, and modes, ports and frequency as plain ints; no member
            /// here checks their format or range.
            /// </summary>
            [DataContractAttribute(Name = "NetworkConfig", Namespace = "")]
            public class NetworkConfig
            {
                [DataMemberAttribute] public int        antennaMode;
                [DataMemberAttribute] public int        commsPort;
                [DataMemberAttribute] public bool       discoveryEnabled;
                [DataMemberAttribute] public int        discoveryPort;
                [DataMemberAttribute] public int        ethernetAddressMode;
                [DataMemberAttribute] public string     ethernetDHCPEndAddress;
                [DataMemberAttribute] public string     ethernetDHCPStartAddress;
                [DataMemberAttribute] public bool       ethernetEnabled;
                [DataMemberAttribute] public bool       ethernetManagementEnabled;
                [DataMemberAttribute] public string     ethernetStaticAddress;
                [DataMemberAttribute] public string     ethernetStaticNetmask;
                [DataMemberAttribute] public int        wepSecurityKeyIndex;
                [DataMemberAttribute] public int        wirelessAddressMode;
                [DataMemberAttribute] public string     wirelessDHCPEndAddress;
                [DataMemberAttribute] public string     wirelessDHCPStartAddress;
                [DataMemberAttribute] public bool       wirelessEnabled;
                [DataMemberAttribute] public int        wirelessFrequency;
                [DataMemberAttribute] public int        wirelessOpMode;
                [DataMemberAttribute] public string     wirelessSecurityKey;
                [DataMemberAttribute] public int        wirelessSecurityMode;
                [DataMemberAttribute] public string     wirelessSSID;
                [DataMemberAttribute] public int        wirelessSSIDSuffix;
                [DataMemberAttribute] public string     wirelessStaticAddress;
                [DataMemberAttribute] public string     wirelessStaticNetmask;
            }

            /// <summary>
            /// Time and date source selection, held as four plain ints with no range checks.
            /// </summary>
            [DataContractAttribute(Name = "TimeDateConfig", Namespace = "")]
            public class TimeDateConfig
            {
                [DataMemberAttribute] public int    timeDateSource;
                [DataMemberAttribute] public int    j1939TimeDateManagementSourceAddress;
                [DataMemberAttribute] public int    j1939TimeDateSourceAddress;
                [DataMemberAttribute] public int    j1939TimeDateSourceInterface;
            }

            /// <summary>
            /// A variant reference by uid and root, plus a list of sub-variant names that the
            /// constructor creates empty.
            /// </summary>
            [DataContractAttribute(Name = "VariantData", Namespace = "")]
            public class VariantData
            {
                public VariantData()
                {
                    subVariants = new List<SubVariantData>();
                }

                /// <summary>
                /// A single-field wrapper, so each sub-variant name is written as its own element
                /// rather than as a bare string.
                /// </summary>
                [DataContractAttribute(Name = "SubVariantData", Namespace = "")]
                public class SubVariantData
                {
                    [DataMemberAttribute] public string subVariantName;
                }

                [DataMemberAttribute] public string variantUid;
                [DataMemberAttribute] public string variantRoot;
                [DataMemberAttribute] public List<SubVariantData> subVariants;
            }

            [DataContractAttribute(Name = "LINBusProperties", Namespace = "")]
            public class LINBusProperties
            {
                /// <summary>
                /// The attribute on its own line has the same effect as the inline attributes used
                /// elsewhere.
                /// </summary>
                [DataMemberAttribute]
                public int      linBusId;
                [DataMemberAttribute] public int        baudRate;
                [DataMemberAttribute] public bool       linBusEnabled;
            }

            /// <summary>
            /// Pairs a CAN bus index with a raw unsigned relationship value; CANRouterOptions
            /// creates one per bus.
            /// </summary>
            [DataContractAttribute(Name = "CANPortRelationship", Namespace = "")]
            public class CANPortRelationship
            {
                [DataMemberAttribute] public Int32 busId;
                [DataMemberAttribute] public UInt32 relationship;
            }

            /// <summary>
            /// One identification field, used both for software-id and component-id lists. altIndex
            /// also appears on each Attributable type below; nothing here checks it against
            /// ModuleIdentity.numAltModes.
            /// </summary>
            [DataContractAttribute(Name = "ExtendedIdField", Namespace = "")]
            public class ExtendedIdField
            {
                [DataMemberAttribute] public Int32 softwareIdFormat;
                [DataMemberAttribute] public Int32 softwareIdField;
                [DataMemberAttribute] public Int32 componentIdField;
                [DataMemberAttribute] public String abbreviation;
                [DataMemberAttribute] public int instance;
                [DataMemberAttribute] public int parameterIndex;
                [DataMemberAttribute] public String value;
                [DataMemberAttribute] public int altIndex;
            }

            /// <summary>
            /// A J1939 name as a 64-bit value, together with a separate unsigned field value and an
            /// altIndex.
            /// </summary>
            [DataContractAttribute(Name = "AttributableJ1939Name", Namespace = "")]
            public class AttributableJ1939Name
            {
                [DataMemberAttribute] public ulong j1939Name;
                [DataMemberAttribute] public uint j1939NameFields;
                [DataMemberAttribute] public int altIndex;
            }

            /// <summary>
            /// A string value tagged with altIndex; ModuleIdentity keeps its title as a list of
            /// these.
            /// </summary>
            [DataContractAttribute(Name = "AttributableString", Namespace = "")]
            public class AttributableString
            {
                [DataMemberAttribute] public String value;
                [DataMemberAttribute] public int altIndex;
            }

            /// <summary>
            /// Software settings for a module, with mechanism and policy stored as raw ints and an
            /// altIndex like the other Attributable records.
            /// </summary>
            [DataContractAttribute(Name = "AttributableSoftwareSettings", Namespace = "")]
            public class AttributableSoftwareSettings
            {
                [DataMemberAttribute] public String moduleSoftwareUid;
                [DataMemberAttribute] public Int32 moduleSoftwareDownloadMechanism;
                [DataMemberAttribute] public Int32 moduleSoftwareDownloadPolicy;
                [DataMemberAttribute] public String customProgrammingPluginUid;
                [DataMemberAttribute] public Int32 altIndex;
            }

            /// <summary>
            /// Identifies one expected module by bus, address and optional J1939 name, software id
            /// and component id. Each Boolean match flag sits beside the list it applies to, but
            /// nothing here keeps a flag and its list consistent. The constructor creates all five
            /// lists empty, while a loaded module missing any of those elements keeps that list
            /// null.
            /// </summary>
            [DataContractAttribute(Name = "ModuleIdentity", Namespace = "")]
            public class ModuleIdentity
            {
                [DataMemberAttribute] public String uid;
                [DataMemberAttribute] public List<AttributableString> title;
                [DataMemberAttribute] public Int32 busId;
                [DataMemberAttribute] public Byte address;
                [DataMemberAttribute] public Boolean storeModuleSoftware;
                [DataMemberAttribute] public List<AttributableSoftwareSettings> moduleSoftware;
                [DataMemberAttribute] public Boolean matchJ1939Name;
                [DataMemberAttribute] public List<AttributableJ1939Name> j1939Name;
                [DataMemberAttribute] public Boolean matchSoftwareId;
                [DataMemberAttribute] public Int32 softwareIdFormat;
                [DataMemberAttribute] public List<ExtendedIdField> softwareIdFields;
                [DataMemberAttribute] public Boolean matchComponentId;
                [DataMemberAttribute] public List<ExtendedIdField> componentIdFields;
                [DataMemberAttribute] public Int32 numAltModes;
                [DataMemberAttribute] public Boolean optional;

                public ModuleIdentity()
                {
                    title = new List<AttributableString>();
                    softwareIdFields = new List<ExtendedIdField>();
                    componentIdFields = new List<ExtendedIdField>();
                    j1939Name = new List<AttributableJ1939Name>();
                    moduleSoftware = new List<AttributableSoftwareSettings>();
                }
            }

            /// <summary>
            /// Describes one stored software file. uid is a Guid, and addedOn and editedOn are
            /// 64-bit values stored as given, with no conversion in this code. dataIntegrityCheck
            /// starts as an empty byte list.
            /// </summary>
            [DataContractAttribute(Name = "SoftwareItem", Namespace = "")]
            public class SoftwareItem
            {
                [DataMemberAttribute] public System.Guid uid;
                [DataMemberAttribute] public String name;
                [DataMemberAttribute] public String originalFileName;
                [DataMemberAttribute] public Int32 contentType;
                [DataMemberAttribute] public String addedBy;
                [DataMemberAttribute] public Int64 addedOn;
                [DataMemberAttribute] public String editedBy;
                [DataMemberAttribute] public Int64 editedOn;
                [DataMemberAttribute] public String extraInfo;
                [DataMemberAttribute] public string description;
                [DataMemberAttribute] public SerialisableList<byte> dataIntegrityCheck;
                public SoftwareItem()
                {
                    dataIntegrityCheck = new SerialisableList<byte>();
                }
            
            }

            /// <summary>
            /// Collects expected modules and stored software together with module-check and message
            /// settings held as raw numbers; both lists start empty.
            /// </summary>
            [DataContractAttribute(Name = "ModuleManager", Namespace = "")]
            public class ModuleManager
            {
                [DataMemberAttribute] public List<ModuleIdentity> modules;
                [DataMemberAttribute] public List<SoftwareItem> software;
                [DataMemberAttribute] public Int32 missingModuleAction;
                [DataMemberAttribute] public Int32 unknownModuleAction;
                [DataMemberAttribute] public Int32 programmingConcurrencyPolicy;
                [DataMemberAttribute] public Int32 moduleCheckHoldOffTime;
                [DataMemberAttribute] public Int32 moduleCheckMode;

                [DataMemberAttribute] public Boolean enableSystemStatusMessage;
                [DataMemberAttribute] public UInt32 systemStatusMessagePGN;
                [DataMemberAttribute] public Boolean enableSystemCommandMessage;
                [DataMemberAttribute] public UInt32 systemCommandMessagePGN;

                public ModuleManager()
                {
                    modules = new List<ModuleIdentity>();
                    software = new List<SoftwareItem>();
                }
            }

            /// <summary>
            /// A single permission and level pair, both plain ints.
            /// </summary>
            [DataContractAttribute(Name = "PermissionElement", Namespace = "")]
            public class PermissionElement
            {
                [DataMemberAttribute] public Int32 permission;
                [DataMemberAttribute] public Int32 level;
            }

            /// <summary>
            /// Wraps a permission list so that each user account has its own permissions element.
            /// </summary>
            [DataContractAttribute(Name = "PermissionTable", Namespace = "")]
            public class PermissionTable
            {
                [DataMemberAttribute] public List<PermissionElement> permissions;
                public PermissionTable()
                {
                    permissions = new List<PermissionElement>();
                }

            }

            /// <summary>
            /// The credential fields are ordinary string data members, so they are written into the
            /// generated XML exactly as they are held in memory. The constructor creates an empty
            /// PermissionTable, so new accounts never have null permissions until a load replaces
            /// them.
            /// </summary>
            [DataContractAttribute(Name = "UserAccount", Namespace = "")]
            public class UserAccount
            {
                [DataMemberAttribute] public Int32 id;
                [DataMemberAttribute] public String uid;
                [DataMemberAttribute] public String username;
                [DataMemberAttribute] public String displayName;
                [DataMemberAttribute] public String password;
                [DataMemberAttribute] public String description;
                [DataMemberAttribute] public PermissionTable permissions;
                [DataMemberAttribute] public Int32 authMode;
                [DataMemberAttribute] public Boolean canLoginInteractively;

                public UserAccount()
                {
                    permissions = new PermissionTable();
                }
            }

            /// <summary>
            /// Holds the user list, which starts empty.
            /// </summary>
            [DataContractAttribute(Name = "UserAccountManager", Namespace = "")]
            public class UserAccountManager
            {
                [DataMemberAttribute] public List<UserAccount> users;
                public UserAccountManager()
                {
                    users = new List<UserAccount>();
                }
            }

            /// <summary>
            /// One fault to log, keyed by source address and bus. spn is an unsigned 32-bit value
            /// and fmi a single byte, and debounceTime is a plain int.
            /// </summary>
            [DataContractAttribute(Name = "LoggableFault", Namespace = "")]
            public class LoggableFault
            {
                [DataMemberAttribute] public Int32 sourceAddress;
                [DataMemberAttribute] public Int32 sourceBus;
                [DataMemberAttribute] public UInt32 spn;
                [DataMemberAttribute] public Byte fmi;
                [DataMemberAttribute] public String description;
                [DataMemberAttribute] public String code;
                [DataMemberAttribute] public Int32 debounceTime;
                [DataMemberAttribute] public Boolean canLogTrigger;
            }

            /// <summary>
            /// The fault list starts empty, and the engine-hours settings sit beside it as
            /// independent fields.
            /// </summary>
            [DataContractAttribute(Name = "FaultLoggingConfiguration", Namespace = "")]
            public class FaultLoggingConfiguration
            {
                [DataMemberAttribute] public List<LoggableFault> faults;
                [DataMemberAttribute] public Int32 faultLogFullAction;
                [DataMemberAttribute] public Boolean logEngineHours;
                [DataMemberAttribute] public Int32 engineHoursSourceAddress;
                [DataMemberAttribute] public Int32 engineHoursSourceBus;
                [DataMemberAttribute] public Boolean engineHoursRequest;

                public FaultLoggingConfiguration()
                {
                    faults = new List<LoggableFault>();
                }
            }

            /// <summary>
            /// Pre-fills physicalBuses with one port per CAN bus, with busId equal to the index and
            /// enabled false. The log-size and trigger settings start at 0 and false.
            /// </summary>
            [DataContractAttribute(Name="CANLoggingConfiguration", Namespace="")]
            public class CANLoggingConfiguration
            {
                private Int32 numBuses;
                [DataMemberAttribute] public SerialisableList<CANLoggingPortProperties> physicalBuses;
                [DataMemberAttribute] public Int32 canLogFullAction;
                [DataMemberAttribute] public Int32 numPreTriggerMessages;
                [DataMemberAttribute] public Int32 numPostTriggerSeconds;
                [DataMemberAttribute] public Boolean continuousCanLog;

                public CANLoggingConfiguration(Int32 numBuses)
                {
                    this.numBuses = numBuses;
                    physicalBuses = new SerialisableList<CANLoggingPortProperties>();

                    for (int x = 0; x < numBuses; x++)
                    {
                        physicalBuses.Add(new CANLoggingPortProperties() { busId = x });
                    }
                }

                /// <summary>
                /// The contract name carries a V3 suffix that the class name lacks, so the XML
                /// element is CANLoggingPortPropertiesV3, and changing that string breaks reading
                /// of existing files.
                /// </summary>
                [DataContractAttribute(Name = "CANLoggingPortPropertiesV3", Namespace = "")]
                public class CANLoggingPortProperties
                {
                    [DataMemberAttribute] public Boolean enabled;
                    [DataMemberAttribute] public Int32 busId;
                }
            }

            /// <summary>
            /// Combines fault logging and CAN logging. The constructor passes the CAN bus count
            /// down, so CAN logging gets one port per bus, while fault logging starts with no
            /// faults.
            /// </summary>
            [DataContractAttribute(Name = "LoggingConfiguration", Namespace = "")]
            public class LoggingConfiguration
            {
                [DataMemberAttribute] public FaultLoggingConfiguration faultLoggingConfig;
                [DataMemberAttribute] public CANLoggingConfiguration canLoggingConfig;

                public LoggingConfiguration(Int32 numCANBuses)
                {
                    faultLoggingConfig = new FaultLoggingConfiguration();
                    canLoggingConfig = new CANLoggingConfiguration(numCANBuses);
                }
            }

            /// <summary>
            /// Stores both a percentage and a byte count for one limit; nothing here chooses
            /// between them.
            /// </summary>
            [DataContractAttribute(Name = "StorageUserLimit", Namespace = "")]
            public class StorageUserLimit
            {
                [DataMemberAttribute] public String limitUid;
                [DataMemberAttribute] public Double percentageAllocation;
                [DataMemberAttribute] public UInt64 bytesAllocation;
            }

            [DataContractAttribute(Name = "StorageConfiguration", Namespace = "")]
            public class StorageConfiguration
            {
                [DataMemberAttribute] public List<StorageUserLimit> userLimits;
                [DataMemberAttribute] public UInt32 maxFaultLogEntries;
                [DataMemberAttribute] public UInt32 maxCANLogEntries;

                /// <summary>
                /// The two explicit zeros match the field defaults; only userLimits needs creating.
                /// </summary>
                public StorageConfiguration()
                {
                    userLimits = new List<StorageUserLimit>();
                    maxFaultLogEntries = 0;
                    maxCANLogEntries = 0;
                }
            }

            /// <summary>
            /// A single-value wrapper that gives a string its own element.
            /// </summary>
            [DataContractAttribute(Name = "GenericString", Namespace = "")]
            public class GenericString
            {
                [DataMemberAttribute] public String value;
            }

            /// <summary>
            /// A single-value wrapper that gives a signed int its own element.
            /// </summary>
            [DataContractAttribute(Name = "GenericSignedInteger", Namespace = "")]
            public class GenericSignedInteger
            {
                [DataMemberAttribute] public Int32 value;
            }

            /// <summary>
            /// A feature and state pair, both plain ints.
            /// </summary>
            [DataContractAttribute(Name = "VariantFeature", Namespace = "")]
            public class VariantFeature
            {
                [DataMemberAttribute] public Int32 feature;
                [DataMemberAttribute] public Int32 state;
            }

            /// <summary>
            /// Describes a hardware variant: interface counts, available wakeup sources and sleep
            /// modes, wireless availability and features. The constructor creates all four
            /// collections empty.
            /// </summary>
            [DataContractAttribute(Name = "Variant", Namespace = "")]
            public class Variant
            {
                [DataMemberAttribute] public String name;
                [DataMemberAttribute] public String uid;
                [DataMemberAttribute] public SerialisableList<String> subVariants;
                [DataMemberAttribute] public Int32 physicalCANInterfaces;
                [DataMemberAttribute] public Int32 physicalLINInterfaces;
                [DataMemberAttribute] public Int32 physicalJ1708Interfaces;
                [DataMemberAttribute] public SerialisableList<Int32> availableWakeupSources;
                [DataMemberAttribute] public SerialisableList<Int32> availableSleepModes;
                [DataMemberAttribute] public Boolean wirelessAvailable;
                [DataMemberAttribute] public Boolean wirelessExternalAntennaAvailable;
                [DataMemberAttribute] public List<VariantFeature> features;

                public Variant()
                {
                    subVariants = new SerialisableList<String>();
                    availableSleepModes = new SerialisableList<Int32>();
                    availableWakeupSources = new SerialisableList<Int32>();
                    features = new List<VariantFeature>();
                }
            }

            /// <summary>
            /// Holds the variant list, which starts empty, and the last selected variant as a
            /// string.
            /// </summary>
            [DataContractAttribute(Name = "VariantManager", Namespace = "")]
            public class VariantManager
            {
                [DataMemberAttribute] public List<Variant> variants;
                [DataMemberAttribute] public String lastSelectedVariant;

                public VariantManager()
                {
                    variants = new List<Variant>();
                }
            }

            /// <summary>
            /// Describes one custom application, with identity, authorship, version parts and
            /// certificate details, plus a byte list that starts empty.
            /// </summary>
            [DataContractAttribute(Name = "CustomApplicationObject", Namespace = "")]
            public class CustomApplicationObject
            {
                [DataMemberAttribute] public System.Guid uid;
                [DataMemberAttribute] public String name;
                [DataMemberAttribute] public Int32 coreType;
                [DataMemberAttribute] public String originalFileName;
                [DataMemberAttribute] public Int32 authorisationLevel;
                [DataMemberAttribute] public String addedBy;
                [DataMemberAttribute] public Int64 addedOn;
                [DataMemberAttribute] public String editedBy;
                [DataMemberAttribute] public Int64 editedOn;
                [DataMemberAttribute] public String description;
                [DataMemberAttribute] public String appName;
                [DataMemberAttribute] public String appDescription;
                [DataMemberAttribute] public String appSignedBy;
                [DataMemberAttribute] public String appAuthorisedBy;
                [DataMemberAttribute] public Int64 appBuildDate;
                [DataMemberAttribute] public Int32 appVersionMajor;
                [DataMemberAttribute] public Int32 appVersionMinor;
                [DataMemberAttribute] public Int32 appVersionBuild;
                [DataMemberAttribute] public Int32 appVersionIssue;
                [DataMemberAttribute] public String certificateSerialNumber;
                [DataMemberAttribute] public String certificateThumbprint;
                [DataMemberAttribute] public SerialisableList<byte> dataIntegrityCheck;

                public CustomApplicationObject()
                {
                    dataIntegrityCheck = new SerialisableList<byte>();
                }

            }

            /// <summary>
            /// Holds the custom application list, which the constructor creates empty.
            /// </summary>
            [DataContractAttribute(Name = "CustomApplicationManager", Namespace = "")]
            public class CustomApplicationManager
            {
                public CustomApplicationManager()
                {
                    customApplications = new List<CustomApplicationObject>();
                }

                [DataMemberAttribute] public List<CustomApplicationObject> customApplications;
            }

        }

        /// <summary>
        /// The root element of the file. DataContractSerializer builds objects without running
        /// constructors or field initialisers. On load, therefore, "Unknown", runtimeVersion "0"
        /// and every list created by a nested constructor exist only if the XML supplies them;
        /// absent elements leave null or 0. Members are written in alphabetical order of their
        /// names, not in declaration order, and must appear in that order to be read back.
        /// </summary>
        [DataContractAttribute(Name = "TargetConfigurationObject", Namespace = "")]
        public class TargetConfigurationObject
        {
            /// <summary>
            /// The file name used for the debug copy, which is placed in the user's temporary
            /// folder.
            /// </summary>
            private const string LOCAL_PVSG_CONFIGURATION_FILE = "pvsgconfig_local.xml";

            /// <summary>
            /// These values apply only to objects created with new; objects read from XML take the
            /// values found in the file.
            /// </summary>
            public TargetConfigurationObject()
            {
                configurationFileSource = "Unknown";
                runtimeVersion = "0";
            }

            private void SetDevelopmentData()
            {}

            private void Initialise(Int32 numCANBuses, Int32 numLINBuses)
            {
                this.numCANBuses = numCANBuses;
                this.numLINBuses = numLINBuses;

                for(int x = 0 ; x < this.numCANBuses ; x++)
                {
                    routingTable = new ConfigurationTypes.RoutingTable(this.numCANBuses);
                    routerConfigMetadata = new ConfigurationTypes.RouterConfigMetadata(this.numCANBuses);
                    canBusConfig = new ConfigurationTypes.CANBusConfiguration(this.numCANBuses);
                }
                j1939Configuration = new ConfigurationTypes.J1939Configuration();
                canRouterOptions = new ConfigurationTypes.CANRouterOptions(this.numCANBuses);
                linBusConfig = new ConfigurationTypes.LINBusConfiguration(this.numLINBuses);
                ioManagementConfig = new ConfigurationTypes.IOManagementConfiguration();
                variantManager = new ConfigurationTypes.VariantManager();

                moduleManager = new ConfigurationTypes.ModuleManager();
                userManager = new ConfigurationTypes.UserAccountManager();

                loggingConfig = new ConfigurationTypes.LoggingConfiguration(this.numCANBuses);
                storageConfig = new ConfigurationTypes.StorageConfiguration();
                customApplicationConfig = new ConfigurationTypes.CustomApplicationManager();

                linTranslationTable = new ConfigurationTypes.LINTranslationTable(this.numLINBuses);

                SetDevelopmentData();
            }


            

            //DataMembers
            [DataMemberAttribute] public ConfigurationTypes.VariantManager variantManager;

            /// <summary>
            /// configSourceTemplateVersionMax is the value TemplateVersionCorrect compares with the
            /// required template version.
            /// </summary>
            [DataMemberAttribute] public String configSourceTemplateVersion;
            [DataMemberAttribute] public String configSourceTemplateVersionMax;
            [DataMemberAttribute] public ConfigurationTypes.J1939Configuration j1939Configuration;
            [DataMemberAttribute] public ConfigurationTypes.RoutingTable routingTable;
            [DataMemberAttribute] public ConfigurationTypes.RouterConfigMetadata routerConfigMetadata;
            /// <summary>
            /// The bus counts and the supported-bus counts are serialised as separate numbers.
            /// Nothing in this code checks them against each other or against the lengths of the
            /// per-bus lists.
            /// </summary>
            [DataMemberAttribute] public Int32 numCANBuses;
            [DataMemberAttribute] public Int32 configurationNumSupportedCANBuses;
            [DataMemberAttribute] public ConfigurationTypes.CANBusConfiguration canBusConfig;
            [DataMemberAttribute] public ConfigurationTypes.CANRouterOptions canRouterOptions;
            [DataMemberAttribute] public ConfigurationTypes.LINBusConfiguration linBusConfig;
            [DataMemberAttribute] public ConfigurationTypes.LINTranslationTable linTranslationTable;
            [DataMemberAttribute] public Int32 numLINBuses;
            [DataMemberAttribute] public Int32 configurationNumSupportedLINBuses;
            [DataMemberAttribute] public String configurationFileVersion;
            [DataMemberAttribute] public String configurationFileTimestamp;
            [DataMemberAttribute] public String configurationFileSource;
            [DataMemberAttribute] public ConfigurationTypes.NetworkConfig networkConfig;
            /// <summary>
            /// Both values are plain string data members and are written into the XML as held.
            /// </summary>
            [DataMemberAttribute] public String viewPassword;
            [DataMemberAttribute] public String editPassword;
            /// <summary>
            /// The initialiser and the constructor both give "0" for new objects, but neither
            /// applies when the object is read from XML.
            /// </summary>
            [DataMemberAttribute] public String runtimeVersion = "0";
            [DataMemberAttribute] public UInt32 wakeupSources;
            [DataMemberAttribute] public UInt32 wakeupTimeout;
            [DataMemberAttribute] public ConfigurationTypes.IOManagementConfiguration ioManagementConfig;
            [DataMemberAttribute] public Int32 sleepMode;
            [DataMemberAttribute] public String variantUid;
            [DataMemberAttribute] public ConfigurationTypes.TimeDateConfig timeDateConfig;
            [DataMemberAttribute] public ConfigurationTypes.ModuleManager moduleManager;
            [DataMemberAttribute] public ConfigurationTypes.UserAccountManager userManager;
            [DataMemberAttribute] public ConfigurationTypes.LoggingConfiguration loggingConfig;
            [DataMemberAttribute] public ConfigurationTypes.StorageConfiguration storageConfig;
            [DataMemberAttribute] public ConfigurationTypes.CustomApplicationManager customApplicationConfig;



            //Methods
            public Int32 ToXml(out MemoryStream stream)
            {
                Int32 result = -1; // Operation failed
                // Creates the stream itself, so each call returns a new stream that the caller
                // owns and must dispose.
                stream = new MemoryStream();

                if (stream != null)
                {
                    // Indented output, with each namespace declared only once and UTF-8 encoding.
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;
                    settings.NamespaceHandling = NamespaceHandling.OmitDuplicates;
                    settings.Encoding = Encoding.UTF8;

                    // The serializer is built for the root type on each call, and it reaches
                    // nested types through the fields' declared types.
                    DataContractSerializer dcs = new DataContractSerializer(typeof(TargetConfigurationObject));
                    // Disposing the writer flushes all pending XML into the MemoryStream.
                    // CloseOutput defaults to false, so the stream stays open and readable
                    // afterwards.
                    using (XmlWriter writer = XmlWriter.Create(stream, settings))
                    {
                        // Serialize the configuration object into stream
                        dcs.WriteObject(writer, this);
                    }
                    
                    // Reached only when WriteObject did not throw. On an exception the stream is
                    // already assigned to the out parameter but partly written, and the exception
                    // propagates instead of -1 being returned.
                    result = 0; // Successful outcome
                }

                return result;
            }

            /// <summary>
            /// Save a local copy of the XML file for debugging purposes.
            /// </summary>
            /// <param name="stream">Outgoing XML stream</param>
            [Conditional("DEBUG")]
            public static void WriteLocalOutgoingXml(Stream stream)
            {
                // Because of the Conditional attribute, calls to this method are compiled in only
                // when DEBUG is defined where they are made. GetTempPath ends with a directory
                // separator, so plain concatenation forms a full path, and FileMode.Create
                // overwrites the previous copy.
                using (FileStream fs = new FileStream(Path.GetTempPath() + LOCAL_PVSG_CONFIGURATION_FILE, FileMode.Create, FileAccess.Write))
                {
                    Byte[] buffer = new Byte[stream.Length];
                    // Rewinds before copying the whole stream and leaves it positioned at its end
                    // afterwards, so the caller must rewind again before any further read.
                    stream.Position = 0;
                    stream.Read(buffer, 0, (Int32)stream.Length);
                    fs.Write(buffer, 0, buffer.Length);
                }
            }

            /// <summary>
            /// Replaces the caller's reference with the object read from the stream. Returns 0 for
            /// a non-null result and -1 for a null stream or a null result; malformed XML surfaces
            /// as an exception from ReadObject rather than as -1.
            /// </summary>
            public static Int32 FromXml(Stream xml, ref TargetConfigurationObject config)
            {
                Int32 result = -1;

                if (xml != null)
                {
                    // The stream is rewound so it can be read again after being written; a stream
                    // that cannot seek throws NotSupportedException here.
                    xml.Seek(0, SeekOrigin.Begin);
                    DataContractSerializer dcs = new DataContractSerializer(typeof(TargetConfigurationObject));
                
                    // The StreamReader detects the text encoding from a byte order mark if one is
                    // present, and otherwise reads UTF-8.
                    using (XmlReader reader = XmlReader.Create(new StreamReader(xml)))
                    {
                        // config is assigned even when the cast gives null, so in that case the
                        // caller's reference becomes null as well.
                        config = dcs.ReadObject(reader) as TargetConfigurationObject;
                        result = config != null ? 0 : -1;
                    }
                }
                else
                {
                    // With a null stream config is left untouched and no reading is attempted.
                    return -1;
                }
                return result;
            }



        }

        /// <summary>
        /// True only when the loaded configSourceTemplateVersionMax equals "24" exactly. A null
        /// value gives false, while a null targetConfig throws.
        /// </summary>
        public bool TemplateVersionCorrect
        {
            get { return (targetConfig.configSourceTemplateVersionMax == RequiredSourceTemplateVersion); }
        }

        public string TemplateVersionDetail
        {
            // For a loaded value of "23" this yields "24 required, 23 used."; a null value is
            // concatenated as empty text, giving "24 required,  used."
            get { return RequiredSourceTemplateVersion + " required, " + targetConfig.configSourceTemplateVersionMax + " used."; }

        }

        public enum ConfigurationSource
        {
            CompressedArchive,
            Native
        }
    }
}
