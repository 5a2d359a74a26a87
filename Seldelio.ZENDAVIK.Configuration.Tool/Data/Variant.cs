/*
 * Describes one hardware variant: its identity, the state of each licensable feature, its
 * sub-model names, and nested groups of core, storage and network limits. Callers ask the variant
 * whether a sub-model belongs to it, what state a feature is in, and which wireless antenna modes
 * it allows. These answers come only from the fields here, which are filled in from outside.
 */
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.FeatureLicensing.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using static Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types.IOManagementConfiguration;
using static Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types.NetworkConfiguration;
using static Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types.WakeupSourceConfiguration;

namespace Seldelio.ZENDAVIK.Configuration.Tool.Data
{
    class Variant
    {
        internal string Name;
        internal string Description;
        /// <summary>
        /// Uid stays Guid.Empty until it is assigned, and IsValid treats any other value as a valid
        /// variant.
        /// </summary>
        internal Guid Uid = Guid.Empty;
        /// <summary>
        /// Features that have no entry in this dictionary count as Disabled in QueryFeatureState.
        /// </summary>
        internal Dictionary<VariantFeature.FeatureType, FeatureState> Features = new Dictionary<VariantFeature.FeatureType, FeatureState>();
        internal List<string> SubModels = new List<string>();
        internal enum FeatureState
        {
            Disabled,
            Enabled,
            EnabledWithLicence
        }

        internal CoreConfiguration CoreConfig = new CoreConfiguration();

        internal bool IsValid { get { return Uid != Guid.Empty;  } }

        internal class CoreConfiguration
        {
            internal List<WakeupSource> AvailableWakeupSources = new List<WakeupSource>();
            internal List<SleepPowerMode> AvailableSleepModes = new List<SleepPowerMode>();

            internal List<InputSource> AvailableOutputInputSources = new List<InputSource>();
            internal List<InputSource> AvailableWifiInputSources = new List<InputSource>();
            /// <summary>
            /// Unlike the other lists, this one has no initializer, so it is null until something
            /// assigns it.
            /// </summary>
            internal List<InputSource> AvailableCANLogTriggerInputSources;

            internal int PhysicalCANInterfaces = 0;
            internal int PhysicalLINInterfaces = 0;
            internal int PhysicalJ1708Interfaces = 0;
        };

        internal StorageConfiguration StorageConfig = new StorageConfiguration();

        internal class StorageConfiguration
        {
            public UInt64 StorageSize = 0;
            public UInt32 BytesPerFaultLog = 0;
            public UInt32 FaultLogPageSize = 0;
            public UInt32 BytesPerCANLog = 0;
            public UInt32 CANLogPageSize = 0;
        };

        internal NetworkConfiguration NetworkConfig = new NetworkConfiguration();
        internal class NetworkConfiguration
        {
            internal enum AntennaSelection
            {
                InternalOnly,
                All,
            }
            /// <summary>
            /// Defaults to InternalOnly, so a new variant allows only the Internal antenna mode.
            /// </summary>
            internal AntennaSelection AvailableAntennaSelection = AntennaSelection.InternalOnly;

            internal bool WirelessAvailable = false;

            /// <summary>
            /// Auto and External need the All selection, while Internal passes with either
            /// selection value. Any other mode returns false. For example, InternalOnly with
            /// External gives false.
            /// </summary>
            public bool IsAntennaAvailable(WirelessAntennaMode m)
            {
                switch (m)
                {
                    case WirelessAntennaMode.Auto:
                        return AvailableAntennaSelection == AntennaSelection.All;
                    case WirelessAntennaMode.External:
                        return AvailableAntennaSelection == AntennaSelection.All;
                    case WirelessAntennaMode.Internal:
                        return AvailableAntennaSelection == AntennaSelection.All ||
                                AvailableAntennaSelection == AntennaSelection.InternalOnly;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// The match is exact, case-sensitive string equality as List.Contains does it.
        /// </summary>
        internal bool ContainsSubVariant(string sub)
        {
            return SubModels.Contains(sub);
        }

        /// <summary>
        /// A missing key falls back to Disabled instead of throwing KeyNotFoundException.
        /// </summary>
        internal FeatureState QueryFeatureState(VariantFeature.FeatureType type)
        {
            if (Features.ContainsKey(type))
            {
                return (Features[type]);
            }
            return FeatureState.Disabled;
        }
    }
}
