using System;
using System.Collections.Generic;
using System.Linq;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    /// <summary>
    /// Holds one core's monitored modules, the software images they share, and the policy for
    /// checking them. The policy enums are never assigned here, so they start at 0, which matches
    /// no named member.
    /// </summary>
    public class ModuleCoreManager
    {
        // The list of all modules that are monitored by this core
        public List<ModuleIdentity> Modules;

        // All module screens have a common set of software images for comparison
        public SoftwareArchive ModuleSoftware;

        // Bus load policy
        public ModuleIdentityTypes.ConcurrencyOptions ConcurrencyPolicy;

        // The actions taking place when a module is found to be missing from the network
        public ModuleIdentityTypes.MissingModuleActions MissingModuleAction;

        // The action taking pace when an incompatible module is found onm the network
        public ModuleIdentityTypes.UnknownModuleActions UnknownModuleAction;

        // The amount of time after the controller boots (command released by user) to begin testing for the absence of modules
        // it isn't always clear how long a product will need to properly initialize for this testing procedure, so there is some
        // time added to ensure it has
        public ModuleIdentityTypes.ModuleCheckHoldOffTimes ModuleCheckHoldOffTime;

        // The method by which the controller should test for the presence of the modules
        public ModuleIdentityTypes.ModuleCheckModes ModuleCheckMode;

        // System Integration Environment
        public bool EnableSystemStatusMessage = false;
        public uint SystemStatusMessagePGN;
        public bool EnableSystemCommandMessage = false;
        public uint SystemCommandMessagePGN;

        /// <summary>
        /// Starts with an empty list and archive so lookups on a new instance never hit null.
        /// </summary>
        public ModuleCoreManager()
        {
            Modules = new List<ModuleIdentity>();
            ModuleSoftware = new SoftwareArchive();
        }

        /// <summary>
        /// Swaps in a new list rather than clearing it, so holders of the old list keep their
        /// entries. A null list stays null. The archive keeps its identity and is emptied in place.
        /// </summary>
        public void ClearConfig()
        {
            if (Modules != null)
            {
                Modules = new List<ModuleIdentity>();
            }

            if(ModuleSoftware != null && ModuleSoftware.Software != null)
            {
                ModuleSoftware.Software.Clear();
            }
        }

        /// <summary>
        /// A module is keyed by address and bus together. The same address on two buses counts as
        /// two modules.
        /// </summary>
        public bool ContainsModule(int address, int bus)
        {
            return (Modules.Count(x => x.Address == address && x.BusId == bus) > 0);
        }

        public ModuleIdentity ModuleByCoreId(int address, int bus)
        {
            // Gives the first match, or null when none. Add does not block duplicates, so later
            // matches cannot be reached here.
            return Modules.FirstOrDefault(x => x.Address == address && x.BusId == bus);
        }

        /// <summary>
        /// True when the provided module already exists in the list
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        public bool ContainsModule(ModuleIdentity m)
        {
            // Matches through the type's Equals, not by address and bus as above.
            return Modules.Contains(m);
        }

        /// <summary>
        /// Add a module identity to the core's list of available modules
        /// </summary>
        /// <param name="m"></param>
        public void Add(ModuleIdentity m)
        {
            // No duplicate check is made, so the same address and bus pair can be added twice.
            Modules.Add(m);
        }

        /// <summary>
        /// Remove the provided module from the core's list of available modules
        /// </summary>
        /// <param name="m"></param>
        public void Delete(ModuleIdentity m)
        {
            if (ContainsModule(m))
            {
                // Takes out only the first equal entry.
                Modules.Remove(m);
            }
        }

        /// <summary>
        /// Going through all modules, count occurances of the uid provided for replacement
        /// Used by File Menu when deciding if software image is safe for removal
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        public int SoftwareUsedCount(Guid uid)
        {
            // Sums every reference. If module A uses the image twice and B uses it once, the
            // result is 3.
            int c = 0;
            foreach (ModuleIdentity m in Modules)
            {
                c += m.SoftwareItemUsed(uid);
            }

            return c;
        }

        /// <summary>
        /// Count the unique modules with the software image be referenced.
        /// Each module may ONLY reference it once, otherwise we want to increment the count
        /// by 1 and exit
        /// 
        /// Used by the file menu code when deciding if an item can be removed from the image list
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        public int SoftwareUsedCountUnique(Guid uid)
        {
            // Counts each referencing module once. For A using the image twice and B once, the
            // result is 2.
            int c = 0;
            foreach (ModuleIdentity m in Modules)
            {
                if (m.SoftwareItemUsed(uid) > 0)
                {
                    c++;
                }

            }

            return c;
        }

    }
}
