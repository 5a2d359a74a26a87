/*
 * Holds the permissions being edited, each with an Allow or Deny level, and wraps every entry in
 * an object that exposes bindable helper properties. The constructor fills the list with one Deny
 * entry per user-configurable permission. UpdateFrom rebuilds that default list and then overlays
 * the levels from another table. Add sets the level of a single entry, creating it if it is
 * absent. Display text comes from a static lookup, and the properties marked XmlIgnore are all
 * derived from Level or Permission.
 */
using System;
using System.Collections.Generic;
using Seldelio.ZENDAVIK.Support.SystemSecurity;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Linq;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    public class PermissionTable : INotifyPropertyChanged
    {
        
        /// <summary>
        /// The Allowed setter raises a change notification naming StateText. Assigning Level
        /// directly, as UpdateFrom and Add do, raises none.
        /// </summary>
        public class PermissionObject : INotifyPropertyChanged
        {
            public Permission Permission { get; set; }
            public AccessLevel Level { get; set; }

            /// <summary>
            /// Helper to convert the Access Level into a bool (False when AccessLevel = Deny, True otherwise) - ignored by serializer
            /// </summary>
            [XmlIgnore]
            public bool Allowed
            {
                // False when AccessLevel = Deny, True otherwise
                get { return Level == AccessLevel.Allow; }
                // Any level other than Allow reads as false, and setting false always stores Deny.
                set
                {
                    // Set True when Check is TRUE, False otherwise
                    Level = (value) ? AccessLevel.Allow : AccessLevel.Deny;
                    // StateText is computed from Level, so a bound display of it refreshes when
                    // the checkbox toggles Allowed.
                    OnPropertyChanged("StateText");
                }
            }

            /// <summary>
            /// Display helper - ignored by serializer
            /// </summary>
            [XmlIgnore]
            public string StateText
            {
                get
                {
                    if (Allowed)
                        return "Allowed";
                    return "Denied";
                }
            }

            /// <summary>
            /// Permission description - ignored by serializer
            /// </summary>
            [XmlIgnore]
            public string PermissionText
            {
                get
                {
                    // Permissions copied in by UpdateFrom or Add may be absent from the lookup;
                    // this check makes them show as Unknown instead of throwing from the indexer.
                    if (!PermissionLookupTable.ContainsKey(Permission))
                        return "Unknown";

                    return PermissionLookupTable[Permission];
                }
            }

            #region Notifiers
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Assigns the value and raises a notification only when it differs under default
            /// equality, and returns whether a change happened.
            /// </summary>
            protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
            {
                if (!EqualityComparer<T>.Default.Equals(field, value))
                {
                    field = value;
                    OnPropertyChanged(propertyName);
                    return true;
                }
                return false;
            }

            protected void OnPropertyChanged([CallerMemberName] string caller = null)
            {
                // The handler is copied to a local first, so a subscriber detaching between the
                // null check and the call cannot lead to invoking null.
                var changed = this.PropertyChanged;
                if (changed != null)
                    changed(this, new PropertyChangedEventArgs(caller));
            }
            #endregion
        }

        public List<PermissionObject> Permissions { get; set; }

        public static readonly Dictionary<Permission, string> PermissionLookupTable = new Dictionary<Permission, string>
        {
            { Permission.ReadConfiguration, "Read Configuration" },
            { Permission.ModifyConfiguration, "Write Configuration" },
            { Permission.EraseFaultLogs, "Erase Fault Logs" },
            { Permission.EraseCanLogs, "Erase CAN Logs" }
        };

        /// <summary>
        /// Sets which entries a fresh table contains and the order they appear in.
        /// </summary>
        public static readonly List<Permission> UserConfigurablePermissions = new List<Permission>
        {
            Permission.ReadConfiguration,
            Permission.ModifyConfiguration,
            Permission.EraseFaultLogs,
            Permission.EraseCanLogs,
        };

        public PermissionTable()
        {
            GenerateDenyAllPermissionTable();
        }

        private void GenerateDenyAllPermissionTable()
        {
            // Replaces the list instance rather than clearing it, so a reference to the previous
            // list held elsewhere keeps its old entries.
            Permissions = new List<PermissionObject>();
            foreach (var p in UserConfigurablePermissions)
            {
                Permissions.Add(new PermissionObject { Permission = p, Level = AccessLevel.Deny});
            }
        }

        /// <summary>
        /// Update the current permissions table using the parameters provided in the already cached and configured table provided
        /// </summary>
        /// <param name="existing"></param>
        public void UpdateFrom(PermissionTable existing)
        {
            // Upgrade may need to add new features to the list - Deny them first
            GenerateDenyAllPermissionTable();

            //Now populate the cached configuration
            foreach (PermissionObject perm in existing.Permissions)
            {
                // For example, if the other table holds only ReadConfiguration set to Allow, the
                // result has all four configurable permissions, with that one allowed and the
                // other three denied. A permission missing from the configurable list is appended
                // with its saved level.
                var exists = Permissions.FirstOrDefault(x => x.Permission == perm.Permission);
                if(exists == null)
                {
                    exists = new PermissionObject { Permission = perm.Permission };
                    Permissions.Add(exists);
                }
                exists.Level = perm.Level;
            }
        }

        /// <summary>
        /// Applies the permission state to the table if it currently exists, otherwise a new element is added
        /// </summary>
        /// <param name="perm"></param>
        /// <param name="level"></param>
        public void Add(Permission perm, AccessLevel level)
        {
            // Adding the same permission twice leaves a single entry holding the last level given.
            var exists = Permissions.FirstOrDefault(x => x.Permission == perm);
            if (exists == null)
            {
                exists = new PermissionObject { Permission = perm };
                Permissions.Add(exists);
            }
            exists.Level = level;
        }

        #region Notifiers
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same copy-then-check pattern as in PermissionObject, raising the table's own event.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            var changed = this.PropertyChanged;
            if (changed != null)
                changed(this, new PropertyChangedEventArgs(caller));
        }
        #endregion

    }
}
