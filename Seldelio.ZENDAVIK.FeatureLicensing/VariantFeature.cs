/*
 * Defines a fixed catalog of licensable features: an enum of feature kinds, a static map from some
 * of those kinds to fixed Guids, and a static list of records giving each of those kinds a display
 * name and description. On first use of the class, the runtime runs the static field initializers
 * in textual order (map first, then list) and then the static constructor. The static constructor
 * copies each record's Guid out of the map by its Type. SummaryData is a separate holder that
 * pairs feature kinds with an enabled flag, and its copy constructor duplicates every item. The
 * only cross-check between the enum, map and list is the map lookup in the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Seldelio.ZENDAVIK.FeatureLicensing.Common
{
    /// <summary>
    /// Each instance describes one feature: its kind, display name, Guid and description. The
    /// instances in VariantFeatureLookup are created once and shared by every caller.
    /// </summary>
    public class VariantFeature
    {
        /// <summary>
        /// Members take implicit integer values in declaration order, starting at 0: WirelessCore
        /// is 0, CustomFeature10 is 34, AI1_1_Configuration is 35 and Scripting_Engine is 66.
        /// Inserting or reordering members shifts the value of every later member, so any numbers
        /// stored or compared elsewhere would then map to different kinds.
        /// </summary>
        public enum FeatureType
        {
            /// <summary>
            /// The members from here through CustomFeature10 are exactly the 35 kinds that have
            /// both an entry in FeatureToUidMap and a record in VariantFeatureLookup.
            /// </summary>
            WirelessCore,
            FaultLogging,
            CentralContentServer,
            ModuleManagement,
            SystemModuleUpdate,
            CANRouter,
            DataLinkAdapter,
            TranslationLINtoCAN,
            TranslationCANtoLIN,
            TranslationCANtoCAN,
            TranslationCANtoEthernet,
            TranslationEthernetToCAN,
            SystemModuleUpdateLinux,
            SystemModuleUpdateIQAN,
            CANLogging,
            CCSNetworkRead,
            CCSNetworkWrite,
            CCSConfigManagement,
            CCSProductUpdate,
            CCSLogs,
            CCSCANLogs,
            OBD2,
            CustomApplications,
            CustomModuleUpdateProtocols,
            CustomModuleConfigProtocols,
            CustomFeature1,
            CustomFeature2,
            CustomFeature3,
            CustomFeature4,
            CustomFeature5,
            CustomFeature6,
            CustomFeature7,
            CustomFeature8,
            CustomFeature9,
            CustomFeature10,
            /// <summary>
            /// This member and the 31 after it, through Scripting_Engine, have no Guid in
            /// FeatureToUidMap and no record in VariantFeatureLookup. Adding a record for any of
            /// them also needs a map entry, or the static constructor throws.
            /// </summary>
            AI1_1_Configuration,
            AI1_10_Configuration,
            CAN_SAEJ1939,
            Core_Configuration,
            Core_MMI,
            Accelerometer,
            AI2_1_Configuration,
            DO1_1_Configuration,
            DO2_1_Configuration,
            DO1_8_Configuration,
            GPIO1,
            GPIO2,
            Core_MMI_LED,
            GPS,
            MP1_8_Readings,
            MP2_5A_Readings,
            MP2_8_Readings,
            MP3_5A_Readings,
            MP5_100ma_Readings,
            J1708,
            Ethernet_H,
            Ethernet_Q,
            Cell,
            BATTEMU,
            LIN,
            AUXPWR,
            LinSatelite,
            Core_LinSlave,
            Ethernet1_HTTP,
            Ethernet1_Proprietary,
            Ethernet1_SAEJ1939,
            Scripting_Engine
        }

        #region SummaryData

            /// <summary>
            /// Holds a list of feature/enabled pairs. Nothing here requires one item per feature,
            /// so a list may repeat a kind or omit kinds altogether.
            /// </summary>
            public class SummaryData
            {
                /// <summary>
                /// This is a public field, so callers may replace the list or set it to null after
                /// construction. Both constructors start it as a fresh list.
                /// </summary>
                public List<SummaryItem> Items;

                /// <summary>
                /// A plain value pair. Because both fields are value types, copying them produces a
                /// fully independent item.
                /// </summary>
                public class SummaryItem
                {
                    public FeatureType Feature;
                    public bool Enabled;
                }

                /// <summary>
                /// Starting with an empty list means a fresh instance enumerates to nothing instead
                /// of failing on a null Items.
                /// </summary>
                public SummaryData() { Items = new List<SummaryItem>(); }
                /// <summary>
                /// Builds a new list that holds new SummaryItem objects in the source's order.
                /// Passing a null source, or a source whose Items is null, throws
                /// NullReferenceException at the foreach. An empty source yields an empty copy.
                /// </summary>
                public SummaryData(SummaryData s) { 
                    Items = new List<SummaryItem>(); 
                    foreach(SummaryItem item in s.Items)
                    {
                        // A new item is created for each source item rather than the reference
                        // being reused. For example, setting Enabled to false on the copy's first
                        // item leaves the source's first item true.
                        Items.Add(new SummaryItem {
                            Feature = item.Feature,
                            Enabled = item.Enabled
                        });
                    }
                }
            }

        #endregion

        /// <summary>
        /// The static constructor uses this as the key into FeatureToUidMap to fill in Uid for each
        /// lookup record.
        /// </summary>
        public FeatureType Type;
        public string Name;
        /// <summary>
        /// This stays Guid.Empty on every lookup record until the static constructor assigns it.
        /// Instances created elsewhere keep whatever value they are given.
        /// </summary>
        public Guid Uid;
        public string Description;

        #region Lookup Table

        /// <summary>
        /// The collection initializer calls Add for each pair, so a repeated key throws
        /// ArgumentException. Guid.Parse throws FormatException on malformed text. Either failure
        /// happens during type initialization and surfaces as TypeInitializationException on the
        /// first use of VariantFeature. After that the type stays unusable for the life of the
        /// application domain.
        /// </summary>
        private static readonly Dictionary<FeatureType, Guid> FeatureToUidMap = new Dictionary<FeatureType, Guid>
        {
            { FeatureType.WirelessCore, Guid.Parse("a2d13c09-75ea-4f93-8d55-5aea28be3d5e") },
            { FeatureType.FaultLogging, Guid.Parse("f8b445db-f375-414e-97a5-27bf740eb57a") },
            { FeatureType.CentralContentServer, Guid.Parse("03b27752-2920-4855-8e34-7684d818426f") },
            { FeatureType.ModuleManagement, Guid.Parse("69a0f341-1948-4727-9ff3-cf7a22a5ba03") },
            { FeatureType.SystemModuleUpdate, Guid.Parse("3b9a6b3b-12f8-4a2c-b424-4b03729b4b95") },
            { FeatureType.CANRouter, Guid.Parse("ca5f22fa-9fc0-40cc-b2c6-f829a7736b06") },
            { FeatureType.DataLinkAdapter, Guid.Parse("d57c2696-ef4c-4b9b-9e80-de28a72c9dc7") },
            { FeatureType.TranslationLINtoCAN, Guid.Parse("13a2c8b3-6aee-4bef-b8eb-d5051a4a0535") },
            { FeatureType.TranslationCANtoLIN, Guid.Parse("9de3fd63-b245-4e7d-9b4d-d4ced31d43c7") },
            { FeatureType.TranslationCANtoCAN, Guid.Parse("98156d8f-85e3-4e1b-a117-9d5847cf20a9") },
            { FeatureType.TranslationCANtoEthernet, Guid.Parse("99dbe0c0-0d56-4f03-93ed-2f37db8c8216") },
            { FeatureType.TranslationEthernetToCAN, Guid.Parse("ddd35c46-5f65-4485-9d3c-a7b2925c08fa") },
            { FeatureType.SystemModuleUpdateLinux, Guid.Parse("335194a1-9799-466d-97bd-74e30ad4ae7f") },
            { FeatureType.SystemModuleUpdateIQAN, Guid.Parse("d959a1a2-1c95-471d-9f21-d345386e2407") },
            { FeatureType.CANLogging, Guid.Parse("b30a4807-17a7-4887-9345-8499a43f1316") },
            { FeatureType.CCSNetworkRead, Guid.Parse("3e95f7ee-e647-45e3-9e49-c8c0ba0b20b4") },
            { FeatureType.CCSNetworkWrite, Guid.Parse("1102487f-1967-45ba-b67b-0fb8e504f14c") },
            { FeatureType.CCSConfigManagement, Guid.Parse("210e27d8-bb97-43be-a725-a027f9ecede5") },
            { FeatureType.CCSProductUpdate, Guid.Parse("87a537a4-6f55-439e-8231-cbe53cc9eec6") },
            { FeatureType.CCSLogs, Guid.Parse("7caac723-4267-4596-bcae-8c0abc3114de") },
            { FeatureType.CCSCANLogs, Guid.Parse("ad57f635-0674-487a-a50d-592f89a41560") },
            { FeatureType.OBD2, Guid.Parse("dffa8bb2-7529-4baf-802c-6d0f53137d57") },
            { FeatureType.CustomApplications, Guid.Parse("7949eab2-a679-490c-af48-1350d1e7fc46") },
            { FeatureType.CustomModuleUpdateProtocols, Guid.Parse("217b76b5-b9cc-4645-b1a1-96d1b67e74b6") },
            { FeatureType.CustomModuleConfigProtocols, Guid.Parse("fb0adb1f-6a84-4ca9-9d19-748fe6a2f9ad") },
            { FeatureType.CustomFeature1, Guid.Parse("f13c4e74-64ad-49fe-94aa-d2be51aa76cc") },
            { FeatureType.CustomFeature2, Guid.Parse("5c4ab29a-a3b6-46cd-b7e8-2c8033068a5d") },
            { FeatureType.CustomFeature3, Guid.Parse("874e815e-6cf7-4ed7-abd9-500f53b8d170") },
            { FeatureType.CustomFeature4, Guid.Parse("f32981df-5020-4fa3-a04d-e7eb7364e954") },
            { FeatureType.CustomFeature5, Guid.Parse("0df93c41-5ffc-4ae0-a197-12b943fdb795") },
            { FeatureType.CustomFeature6, Guid.Parse("ca81552a-9318-4aeb-8e02-d995f6cd8f1a") },
            { FeatureType.CustomFeature7, Guid.Parse("04ca4087-048c-4940-8c55-e7dfee87f0ae") },
            { FeatureType.CustomFeature8, Guid.Parse("9e2754d5-c900-4b1e-8729-b853f92a30d1") },
            { FeatureType.CustomFeature9, Guid.Parse("19c138fc-f307-438e-ad47-75c0ad9158e5") },
            { FeatureType.CustomFeature10, Guid.Parse("183154ee-351d-4f82-8766-88bffe7b696e") }
        };

        /// <summary>
        /// Being readonly only stops the field from being reassigned. The list and its records can
        /// still be changed, and any change is seen by every caller. Nothing rejects two records
        /// with the same Type; both would receive the same Guid. The static constructor looks Guids
        /// up by Type, so the order of records does not affect the Guid each one gets.
        /// </summary>
        public static readonly List<VariantFeature> VariantFeatureLookup = new List<VariantFeature>
        {
            new VariantFeature()
            {
                // Records are listed without a Uid. It is filled in afterward by the static
                // constructor from FeatureToUidMap.
                Type = FeatureType.WirelessCore,
                Name = "Wireless Core",
                Description = "Core wireless features."
            },
            new VariantFeature()
            {
                Type = FeatureType.FaultLogging,
                Name = "Fault Logging",
                Description = "Fault logging from J1939 DM1 messages."
            },
            new VariantFeature()
            {
                Type = FeatureType.CentralContentServer,
                Name = "Central Content Server",
                Description = "Central Content Server."
            },
            new VariantFeature()
            {
                Type = FeatureType.ModuleManagement,
                Name = "Module Management",
                Description = "Core module management."
            },
            new VariantFeature()
            {
                Type = FeatureType.SystemModuleUpdate,
                Name = "System Module Update",
                Description = "Core system module update functionality using Obtanor flashload-over-CAN protocol."
            },
            new VariantFeature()
            {
                Type = FeatureType.CANRouter,
                Name = "CAN Router",
                Description = "High speed CAN routing functionality."
            },
            new VariantFeature()
            {
                Type = FeatureType.DataLinkAdapter,
                Name = "DLA",
                Description = "RP1210 Data Link Adapter functionality."
            },
            new VariantFeature()
            {
                Type = FeatureType.TranslationLINtoCAN,
                Name = "Translations (LIN to CAN)",
                Description = "Table based LIN to CAN translation."
            },
            new VariantFeature()
            {
                Type = FeatureType.TranslationCANtoLIN,
                Name = "Translations (CAN to LIN)",
                Description = "Table based CAN to LIN translation."
            },
            new VariantFeature()
            {
                Type = FeatureType.TranslationCANtoCAN,
                Name = "Translations (CAN to CAN)",
                Description = "Table based CAN to CAN translation."
            },
            new VariantFeature()
            {
                Type = FeatureType.TranslationCANtoEthernet,
                Name = "Translations (CAN to Ethernet)",
                Description = "Table based CAN to Ethernet translation."
            },
            new VariantFeature()
            {
                Type = FeatureType.TranslationEthernetToCAN,
                Name = "Translations (Ethernet to CAN)",
                Description = "Table based Ethernet to CAN translation."
            },
            new VariantFeature()
            {
                Type = FeatureType.SystemModuleUpdateLinux,
                Name = "System Module Update - Linux",
                Description = "System module update for Linux based devices."
            },
            new VariantFeature()
            {
                Type = FeatureType.SystemModuleUpdateIQAN,
                Name = "System Module Update - IQAN",
                Description = "System module update for IQAN devices"
            },
            new VariantFeature()
            {
                Type = FeatureType.CANLogging,
                Name = "CAN Logging",
                Description = "Core CAN logging functionality."
            },
            new VariantFeature()
            {
                Type = FeatureType.CCSNetworkRead,
                Name = "CCS - Network Read",
                Description = "Ability to read network messages (CAN, LIN, etc.) via the Central Content Server."
            },
            new VariantFeature()
            {
                Type = FeatureType.CCSNetworkWrite,
                Name = "CCS - Network Write",
                Description = "Ability to write network messages (CAN, LIN, etc.) via the Central Content Server."
            },
            new VariantFeature()
            {
                Type = FeatureType.CCSConfigManagement,
                Name = "CCS - Configuration Management",
                Description = "Ability to modify the system configuration via the Central Content Server."
            },
            new VariantFeature()
            {
                Type = FeatureType.CCSProductUpdate,
                Name = "CCS - Product Update",
                Description = "Ability to update the product software via the Central Content Server."
            },
            new VariantFeature()
            {
                Type = FeatureType.CCSLogs,
                Name = "CCS - Logs",
                Description = "Ability to configure/download system/fault logs via the Central Content Server."
            },
            new VariantFeature()
            {
                Type = FeatureType.CCSCANLogs,
                Name = "CCS - CAN Logs",
                Description = "Ability to configure/download CAN logs via the Central Content Server."
            },
            new VariantFeature()
            {
                Type = FeatureType.OBD2,
                Name = "OBD-II",
                Description = "On-board diagnostics via the OBD-II protocol."
            },
            new VariantFeature()
            {
                Type = FeatureType.CustomApplications,
                Name = "Custom Applications",
                Description = "Ability to run one or more custom applications."
            },
            new VariantFeature()
            {
                Type = FeatureType.CustomModuleUpdateProtocols,
                Name = "Custom Module Update Protocols",
                Description = "Ability to use one or more custom system module update protocols."
            },
            new VariantFeature()
            {
                Type = FeatureType.CustomModuleConfigProtocols,
                Name = "Custom Module Configuration Protocols",
                Description = "Ability to use one or more custom system module configuration protocols."
            },
            new VariantFeature()
            {
                Type = FeatureType.CustomFeature1,
                Name = "Custom Feature 1",
                Description = "Custom Feature 1."
            },
            new VariantFeature()
            {
                Type = FeatureType.CustomFeature2,
                Name = "Custom Feature 2",
                Description = "Custom Feature 2."
            },
            new VariantFeature()
            {
                Type = FeatureType.CustomFeature3,
                Name = "Custom Feature 3",
                Description = "Custom Feature 3."
            },
            new VariantFeature()
            {
                Type = FeatureType.CustomFeature4,
                Name = "Custom Feature 4",
                Description = "Custom Feature 4."
            },
            new VariantFeature()
            {
                Type = FeatureType.CustomFeature5,
                Name = "Custom Feature 5",
                Description = "Custom Feature 5."
            },
            new VariantFeature()
            {
                Type = FeatureType.CustomFeature6,
                Name = "Custom Feature 6",
                Description = "Custom Feature 6."
            },
            new VariantFeature()
            {
                Type = FeatureType.CustomFeature7,
                Name = "Custom Feature 7",
                Description = "Custom Feature 7."
            },
            new VariantFeature()
            {
                Type = FeatureType.CustomFeature8,
                Name = "Custom Feature 8",
                Description = "Custom Feature 8."
            },
            new VariantFeature()
            {
                Type = FeatureType.CustomFeature9,
                Name = "Custom Feature 9",
                Description = "Custom Feature 9."
            },
            new VariantFeature()
            {
                Type = FeatureType.CustomFeature10,
                Name = "Custom Feature 10",
                Description = "Custom Feature 10."
            }
        };

        /// <summary>
        /// This runs once per application domain, after both static field initializers have
        /// completed. FeatureToUidMap and VariantFeatureLookup are therefore both populated when
        /// the loop starts.
        /// </summary>
        static VariantFeature()
        {
            // Each record's Uid is set in place on the shared instance, so callers never observe a
            // record without its Guid.
            foreach (var v in VariantFeatureLookup)
            {
                // The dictionary indexer throws KeyNotFoundException when the Type has no map
                // entry. For example, a record added for FeatureType.GPS would abort type
                // initialization.
                v.Uid = FeatureToUidMap[v.Type];
            }
        }

        #endregion
    }
}
