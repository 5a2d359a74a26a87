/*
 * Defines the option sets for module monitoring settings and pairs each with a static dictionary
 * that maps every member to its display text. Each lookup has an entry for every member of its
 * enum, so indexing with a defined member succeeds. Indexing with a number cast to the enum that
 * matches no member throws KeyNotFoundException, since the dictionary indexer throws on missing
 * keys.
 */
using System.Collections.Generic;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    public class ModuleIdentityTypes
    {
        /// <summary>
        /// Members are numbered from 1, so an unset field of this type holds 0, which names no
        /// member and has no lookup entry.
        /// </summary>
        public enum ConcurrencyOptions
        {
            OneAtATimePerBus = 1,
            OneAtATime = 2
        }

        public enum MissingModuleActions
        {
            DoNothing = 1,
            ShowFault = 2
        }

        public enum UnknownModuleActions
        {
            DoNothing = 1,
            ShowFault = 2
        }

        /// <summary>
        /// Each member's number is the delay in seconds and matches its display text; for example,
        /// (int)HoldOff20 is 20.
        /// </summary>
        public enum ModuleCheckHoldOffTimes
        {
            HoldOff10 = 10,
            HoldOff15 = 15,
            HoldOff20 = 20
        }

        public enum ModuleCheckModes
        {
            RequirePrimary = 1,
            RequireAny = 2
        }

        public static readonly Dictionary<ModuleCheckModes, string> ModuleCheckModesLookup = new Dictionary<ModuleCheckModes, string>
        {
            { ModuleCheckModes.RequirePrimary, "The primary identity" },
            { ModuleCheckModes.RequireAny, "Any identity" }
        };

        public static readonly Dictionary<MissingModuleActions, string> MissingModuleActionsLookup = new Dictionary<MissingModuleActions, string>
        {
            { MissingModuleActions.DoNothing, "Do Nothing" },
            { MissingModuleActions.ShowFault, "Show a Fault" }
        };

        public static readonly Dictionary<UnknownModuleActions, string> UnknownModuleActionsLookup = new Dictionary<UnknownModuleActions, string>
        {
            { UnknownModuleActions.DoNothing, "Do Nothing" },
            { UnknownModuleActions.ShowFault, "Show a Fault" }
        };

        public static readonly Dictionary<ConcurrencyOptions, string> ConcurrencyOptionsLookup = new Dictionary<ConcurrencyOptions, string>
        {
            { ConcurrencyOptions.OneAtATime, "One at a time" },
            { ConcurrencyOptions.OneAtATimePerBus, "One at a time, per CAN bus" }
        };

        public static readonly Dictionary<ModuleCheckHoldOffTimes, string> ModuleCheckHoldOffTimesLookup = new Dictionary<ModuleCheckHoldOffTimes, string>
        {
            { ModuleCheckHoldOffTimes.HoldOff10, "10 seconds" },
            { ModuleCheckHoldOffTimes.HoldOff15, "15 seconds" },
            { ModuleCheckHoldOffTimes.HoldOff20, "20 seconds" }
        };

    }
}
