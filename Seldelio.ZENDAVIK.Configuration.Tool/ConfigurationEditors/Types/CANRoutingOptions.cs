/*
 * Holds the bus-to-bus routing policy for the CAN routing editor: a routing mode plus, for each
 * source bus, a list of destination buses each marked Pass or Block. CheckRoute gives true when
 * traffic from one bus to another is passed, false when it is blocked and null when no
 * relationship is configured; the destination-route display in CANRoutingTableEntry uses this to
 * choose colours and tooltips. Static helpers convert RoutingMode to and from a one-based index
 * and to display text. PortPair raises a static event on every Mode assignment, so listeners hear
 * about changes from any pair.
 */
using Seldelio.ZENDAVIK.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using GenericProxyFunctionDelegate = Seldelio.ZENDAVIK.Support.Delegates.GenericProxyFunctionDelegate;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    public class CANRoutingOptions : System.ComponentModel.INotifyPropertyChanged
    {
        #region Variables
        /// <summary>
        /// Starts as an empty list from the constructor. Entries are matched by their Bus number,
        /// and CheckRoute consults only the first match for a bus.
        /// </summary>
        public List<BusRoutingConfiguration> BusRoutingConfigurations { get; set; }
        public RoutingMode RouteMode { get; set; }
        /// <summary>
        /// Maps a one-based index to a mode, 1 to J1939Pgn through 4 to MessageId. Any other index,
        /// including 0 or a negative value, falls back to MessageId.
        /// </summary>
        public static RoutingMode IndexToRoutingMode(int index)
        {
            switch (index)
            {
                case 1:
                    return RoutingMode.J1939Pgn;
                case 2:
                    return RoutingMode.J1939PgnAndSa;
                case 3:
                    return RoutingMode.J1939PriPgnAndSa;
                case 4:
                    return RoutingMode.MessageId;
                default:
                    return RoutingMode.MessageId;
            }
        }

        /// <summary>
        /// Inverse of IndexToRoutingMode for the four named modes, so J1939PgnAndSa gives 2, and 2
        /// maps back to J1939PgnAndSa. A value outside the enum gives 0, which IndexToRoutingMode
        /// turns into MessageId. The index is not the enum's numeric value: J1939Pgn is 0 in the
        /// enum but 1 here.
        /// </summary>
        public static int RoutingModeToIndex(RoutingMode mode)
        {
            switch (mode)
            {
                case RoutingMode.J1939Pgn:
                    return 1;
                case RoutingMode.J1939PgnAndSa:
                    return 2;
                case RoutingMode.J1939PriPgnAndSa:
                    return 3;
                case RoutingMode.MessageId:
                    return 4;
                default:
                    return 0;
            }
        }
        #endregion

        #region Routing Mode Container and Mappings
        /// <summary>
        /// Display text for each mode. Looking up a value that is not one of these four keys throws
        /// KeyNotFoundException.
        /// </summary>
        public static Dictionary<RoutingMode, string> RoutingModeLookup = new Dictionary<RoutingMode, string>()
        {
            { RoutingMode.J1939Pgn, "J1939 PGN" },
            { RoutingMode.J1939PgnAndSa, "J1939 PGN and Source Address" },
            { RoutingMode.J1939PriPgnAndSa, "J1939 PGN, Source Address and Priority" },
            { RoutingMode.MessageId, "CAN Message Identifier" },
        };
        #endregion

        #region ctors

        public CANRoutingOptions()
        {
            BusRoutingConfigurations = new List<BusRoutingConfiguration>();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns null when no configuration exists for the source bus or it has no pair for the
        /// destination, true when that pair's Mode is Pass and false when it is Block. Example: if
        /// bus 0 holds a pair for bus 2 set to Block, CheckRoute(0, 2) is false and CheckRoute(0,
        /// 1) is null.
        /// </summary>
        public bool? CheckRoute(int from, int to)
        {
            var cb = BusRoutingConfigurations.FirstOrDefault(x => x.Bus == from);
            if (cb != null)
            {
                var cb_port = cb.BusRelationships.FirstOrDefault(x => x.Bus == to);
                if (cb_port != null)
                {
                    //its a valid route, and one with settings...
                    var setting = cb.BusRelationships.FirstOrDefault(x => x.Bus == to).Mode == BusRoutingConfiguration.FilterMode.Pass ? true : false;
                    return setting;
                }
                return null;
            }
            return null;
        }

        #endregion
        #region NotifyPropertyChanged Implementation
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigns the value and raises PropertyChanged only when it differs under the type's
        /// default equality; the return value tells the caller whether anything changed.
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

        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe between the null check and the
        /// call cannot leave a null delegate being invoked.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(caller));
            }
        }
        #endregion

        #region Support Types
        public enum RoutingMode
        {
            J1939Pgn = 0,
            J1939PgnAndSa = 1,
            J1939PriPgnAndSa = 2,
            MessageId = 3
        }

        /// <summary>
        /// One source bus and the destinations it relates to. Bus is zero-based and BusName shows
        /// it one-based, so Bus 0 reads "CAN 1". BusName is computed and XmlIgnore, so only Bus and
        /// BusRelationships are stored.
        /// </summary>
        public class BusRoutingConfiguration : System.ComponentModel.INotifyPropertyChanged
        {
            [XmlIgnore]
            public string BusName
            {
                get { return "CAN " + (Bus + 1).ToString(); }
            }
            public int Bus { get; set; }
            /// <summary>
            /// Must be assigned before CheckRoute matches this bus, because CheckRoute reads it
            /// directly.
            /// </summary>
            public List<PortPair> BusRelationships { get; set; }

            #region Support Types
            [XmlIgnore]
            public static Dictionary<FilterMode, string> FilterModeLookup = new Dictionary<FilterMode, string>()
        {
            { FilterMode.Pass, "Pass" },
            { FilterMode.Block, "Block" }
        };

            public enum FilterMode
            {
                Pass,
                Block
            }

            public class PortPair : System.ComponentModel.INotifyPropertyChanged
            {
                private FilterMode filterMode;

                public string BusName
                {
                    get { return "CAN " + (Bus + 1).ToString(); }
                }
                public int Bus { get; set; }


                /// <summary>
                /// The setter has no equality check: every assignment, even of the same value,
                /// fires the static CANRoutingPortPairChanged and then a ModeAsString change
                /// notification.
                /// </summary>
                public FilterMode Mode
                {
                    get
                    {
                        return filterMode;
                    }
                    set
                    {
                        filterMode = value;
                        if (CANRoutingPortPairChanged != null)
                        {
                            CANRoutingPortPairChanged();
                        }
                        OnPropertyChanged("ModeAsString");
                    }
                }
                [XmlIgnore]
                public string ModeAsString
                {
                    get
                    {
                        // Both FilterMode values are keys in FilterModeLookup, so this lookup
                        // succeeds for either.
                        return FilterModeLookup[Mode];
                    }
                }
                #region Events
                /// <summary>
                /// Static, so one subscription hears Mode changes from every PortPair instance,
                /// with no indication of which one changed.
                /// </summary>
                public static event GenericProxyFunctionDelegate CANRoutingPortPairChanged;
                #endregion
                #region NotifyPropertyChanged Implementation
                public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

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
                    var handler = this.PropertyChanged;
                    if (handler != null)
                    {
                        handler(this, new System.ComponentModel.PropertyChangedEventArgs(caller));
                    }
                }
                #endregion
            }
            #endregion
            #region NotifyPropertyChanged Implementation
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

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
                var handler = this.PropertyChanged;
                if (handler != null)
                {
                    handler(this, new System.ComponentModel.PropertyChangedEventArgs(caller));
                }
            }
            #endregion
        }
        #endregion
    }
}
