/*
 * Models one row of a CAN routing table: a message identifier on a source bus, plus one
 * DestinationRoute per physical bus saying whether the message is forwarded there. The entry is
 * bound to WPF views. It exposes computed brushes, visibilities and tooltips, and Edit and Delete
 * commands that either open an edit window or ask for confirmation and then raise the static
 * RoutingEntryDeleted event. Setting the identifier or source bus raises the static KeyDataChanged
 * unless suppressed, and toggling a route raises DestinationRoute's own static KeyDataChanged.
 * Each DestinationRoute calls back into its owning entry through two delegates: one reads the
 * current source bus and one reports that its Enabled state changed. The J1939 properties read
 * Identifier as an extended frame and write edits back through MessageId.
 */
using Seldelio.ZENDAVIK.Support;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using GenericProxyFunctionDelegate = Seldelio.ZENDAVIK.Support.Delegates.GenericProxyFunctionDelegate;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    /// <summary>
    /// Class representing a CAN Routing Table Entry
    /// </summary>
    public class CANRoutingTableEntry : System.ComponentModel.INotifyPropertyChanged
    {
        #region Delegates
        /// <summary>
        /// Set from outside this class; UpdateFrom carries it over to copies.
        /// </summary>
        public delegate bool CheckForDuplicateDelegate(CANRoutingTableEntry c, CANRoutingTableEntry copy = null);
        [XmlIgnore]
        public CheckForDuplicateDelegate CheckForDuplicate;
        #endregion
        #region Events
        /// <summary>
        /// Static, so it fires for any entry whose MessageId or SourceBus is set while not
        /// suppressed, without saying which entry changed.
        /// </summary>
        public static event GenericProxyFunctionDelegate KeyDataChanged;
        #region RoutingEntryEdited
        public delegate void RoutingEntryUIActionDelegate(CANRoutingTableEntry c);
        public static event RoutingEntryUIActionDelegate RoutingEntryEdited;
        public static event RoutingEntryUIActionDelegate RoutingEntryDeleted;
        #endregion
        /// <summary>
        /// Raised whenever one of this entry's routes has Enabled set, after RouteErrorVisibility
        /// has been refreshed.
        /// </summary>
        public event GenericProxyFunctionDelegate DestinationRoutesChanged;
        /// <summary>
        /// Raised only from the MessageId setter, which every J1939 setter also goes through.
        /// </summary>
        public event GenericProxyFunctionDelegate CoreIdChanged;
        #endregion
        #region Variables
        /// <summary>
        /// Raw identifier. MessageId wraps it with notifications; writing the field directly, as
        /// UpdateFrom does, raises nothing.
        /// </summary>
        public uint Identifier;
        public int SourceBusId;
        public List<DestinationRoute> Routes { get; set; }
        public string Comment { get; set; }
        #endregion

        /// <summary>
        /// Used to suppress KeyDataChanged Event.   Set true when we need to alter a routing entry without raising the flag.  (ie. when we load from file)
        /// </summary>
        private bool suppressKeyDataChangedEvents = false;
        /// <summary>
        /// undo=false turns suppression on and undo=true turns it off. It walks Routes, so Routes
        /// must exist at the time of the call. Routes created later, for example by UpdateFrom,
        /// start unsuppressed.
        /// </summary>
        public void SuppressKeyDataChangedEvents(bool undo = false)
        {
            suppressKeyDataChangedEvents = !undo;
            foreach (var r in Routes)
            {
                //Also suppress on sub objects
                r.SuppressKeyDataChangedEvents(undo);
            }
        }

        [XmlIgnore]
        public CANRoutingTable.CANRoutingTableType FilterType;

        /// <summary>
        /// Valid only when IsInError is false and Identifier fits the table's width: at most 0x7FF
        /// for 11-bit and at most 0x1FFFFFFF for 29-bit. For example, 0x800 passes as 29-bit but
        /// fails as 11-bit. Any other FilterType counts as invalid.
        /// </summary>
        public bool CheckRoutingEntry()
        {
            switch (FilterType)
            {
                case CANRoutingTable.CANRoutingTableType.x11Bit:
                    return ErrorStatus && !(Identifier > 0x7FF);
                case CANRoutingTable.CANRoutingTableType.x29Bit:
                    return ErrorStatus && !(Identifier > 0x1FFFFFFF);
                default:
                    return false;//This really shouldn't be hit.
            }
        }


        #region Readonly Properties
        [XmlIgnore]
        public string SelectionBorderName
        {
            get
            {
                return "brd_" + Uid.ToString();
            }
        }

        [XmlIgnore]
        public Brush ElementBackground
        {
            get
            {
                // A new brush is parsed on every read. The error colour is used when the
                // identifier is out of range or IsInError is set.
                if (CheckRoutingEntry())
                {
                    return (SolidColorBrush)new BrushConverter().ConvertFrom("#2c3135");
                }
                else
                {
                    return (SolidColorBrush)new BrushConverter().ConvertFrom("#ff4e50");
                }
            }
        }

        [XmlIgnore]
        public Brush SelectionBorderBackground
        {
            get
            {
                if (IsVisuallySelected)
                {
                    return (SolidColorBrush)new BrushConverter().ConvertFrom("#0081c6");
                }
                else
                {
                    return (SolidColorBrush)new BrushConverter().ConvertFrom("#14191e");
                }
            }
        }

        [XmlIgnore]
        public Visibility RouteErrorVisibility
        {
            get
            {
                // Shows the error marker when no destination is enabled, including when Routes is
                // null.
                if (!DoesRouteExist())
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }
        #endregion

        #region Non-Binding Properties
        [XmlIgnore]
        public bool SelectedInView { get; set; }
        [XmlIgnore]
        public bool IsVisuallySelected { get; set; }
        [XmlIgnore]
        public CANRoutingTableEntry Self
        {
            get
            {
                return this;
            }
        }
        #endregion
        [XmlIgnore]
        public bool ErrorStatus
        {
            get
            {
                return !IsInError;
            }
        }

        [XmlIgnore]
        public uint MessageId
        {
            get
            {
                return Identifier;
            }
            set
            {
                Identifier = value;
                // An empty property name tells WPF bindings that every property changed, so
                // computed values such as ElementBackground and the J1939 fields re-read the new
                // identifier. There is no equality check, so setting the same value still raises
                // all three notifications.
                OnPropertyChanged(string.Empty);
                RaiseKeyDataChanged();
                CoreIdChanged?.Invoke();
            }
        }

        [XmlIgnore]
        public int SourceBus
        {
            get { return SourceBusId; }
            set
            {
                SourceBusId = value;
                OnPropertyChanged("SourceBus");
                {
                    // Routes is null when this setter runs from the physical-bus constructor,
                    // which sets SourceBus before it creates the list.
                    if (Routes != null)
                    {
                        foreach (var route in Routes)
                        {
                            // Changing the source clears every destination. Each route raises
                            // DestinationRoute.KeyDataChanged and this entry's
                            // DestinationRoutesChanged, and InvalidateBinding refreshes Selectable
                            // so that the route matching the new source bus is hidden.
                            route.Enabled = false;
                            route.InvalidateBinding();
                        }
                    }
                }
                RaiseKeyDataChanged();
            }
        }

        [XmlIgnore]
        public string SourceBusDisplayString
        {
            get
            {
                return "CAN " + (SourceBus + 1).ToString();
            }
        }

        public bool IsFaulted
        {
            get
            {
                return !CheckRoutingEntry();
            }
        }

        /// <summary>
        /// Returns true at the first enabled destination. Any exception during the walk, such as
        /// Routes being null, gives false.
        /// </summary>
        public bool DoesRouteExist()
        {
            //Check for at least one destination
            try
            {
                foreach (var dest in Routes)
                {
                    if (dest.Enabled)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        public int GetSourceBus()
        {
            return SourceBus;
        }

        private void OnDestinationRoutesChanged()
        {
            OnPropertyChanged("RouteErrorVisibility");
            DestinationRoutesChanged?.Invoke();
        }

        /// <summary>
        /// Creates one route per physical bus, with a zero-based Id and a one-based Header: 3 buses
        /// give Ids 0, 1, 2 with headers "1", "2", "3". The route matching the source bus is
        /// included and is hidden through Selectable. SourceBus is set here while suppression is
        /// off, so constructing an entry raises KeyDataChanged once.
        /// </summary>
        public CANRoutingTableEntry(int physicalBusCount)
        {
            Uid = Guid.NewGuid();
            IsInError = false;
            SourceBus = 0;
            Routes = new List<DestinationRoute>();
            for (int i = 0; i < physicalBusCount; i++)
            {
                // Initializers run in order, so Enabled is set while AlertLocalChanged is still
                // null. For these initial values only the static DestinationRoute.KeyDataChanged
                // fires.
                Routes.Add(new DestinationRoute(GetSourceBus)
                {
                    Id = i,
                    Header = (i + 1).ToString(),
                    Enabled = false,
                    AlertLocalChanged = OnDestinationRoutesChanged
                });
            }
        }

        [XmlIgnore]
        public Guid Uid;
        [XmlIgnore]
        public bool IsInError;
        /// <summary>
        /// Assigns only Uid. Routes stays null until it is set, so DoesRouteExist returns false and
        /// SuppressKeyDataChangedEvents cannot walk the routes until then.
        /// </summary>
        public CANRoutingTableEntry()
        {
            Uid = Guid.NewGuid();

        }
        public CANRoutingTableEntry(CANRoutingTableEntry c)
        {
            UpdateFrom(c);
        }

        /// <summary>
        /// Copies the key fields and rebuilds Routes as new DestinationRoute objects bound to this
        /// entry's GetSourceBus and OnDestinationRoutesChanged, so toggling a copied route leaves
        /// the source entry's routes untouched. The fields are written directly, so no
        /// PropertyChanged or entry-level KeyDataChanged is raised. Uid and IsInError are not
        /// copied.
        /// </summary>
        public void UpdateFrom(CANRoutingTableEntry c)
        {
            this.Identifier = c.Identifier;
            this.SourceBusId = c.SourceBusId;
            this.FilterType = c.FilterType;
            this.CheckForDuplicate = c.CheckForDuplicate;
            this.Comment = c.Comment;
            Routes = new List<DestinationRoute>();
            foreach (DestinationRoute dr in c.Routes)
            {
                // The DestinationRoute copy constructor sets Enabled through its setter, and
                // suppression flags are not copied, so each copied route raises
                // DestinationRoute.KeyDataChanged once.
                Routes.Add(new DestinationRoute(dr, GetSourceBus)
                {
                    AlertLocalChanged = OnDestinationRoutesChanged
                });
            }
        }

        #region RoutingEntry
        /// <summary>
        /// True when the bus is the source or an enabled destination. Example: with source 0 and
        /// route 2 enabled, bus 0 and bus 2 give true and bus 1 gives false.
        /// </summary>
        public bool IsUsingCANBus(int bus)
        {
            if (SourceBus == bus)
            {
                return true;
            }

            foreach (var r in Routes)
            {
                if (r.Id == bus && r.IsEnabled)
                {
                    return true;
                }
            }
            return false;
        }

        private void RaiseKeyDataChanged()
        {
            if (!suppressKeyDataChangedEvents)
            {
                KeyDataChanged?.Invoke();
            }
        }

        /// <summary>
        /// Delete the Entry
        /// </summary>
        private void DeleteRoutingEntryDo()
        {
            // Only a Yes answer raises RoutingEntryDeleted; the entry changes nothing about
            // itself.
            if (WPF.Controls.PMsgBox.Show("Are you sure you wish to delete this entry?", "Delete Entry", WPF.Controls.PMsgBox.Icon.Question, WPF.Controls.PMsgBox.Buttons.YesNo) == WPF.Controls.PMsgBox.DialogResult.Yes)
            {
                RoutingEntryDeleted?.Invoke(this);
            }
        }

        /// <summary>
        /// Raise a routing entry edited event
        /// </summary>
        public void RaiseEntryEdited()
        {
            RoutingEntryEdited?.Invoke(this);
        }

        private void EditRoutingEntryDo()
        {
            // The window receives this entry and its FilterType, and ShowDialog blocks until the
            // window closes.
            Windows.EditMessageFilterEntryWindow editWindow = new Windows.EditMessageFilterEntryWindow(this, FilterType);
            editWindow.ShowDialog();
        }
        #endregion

        #region Command Properties
        #region Edit
        private System.Windows.Input.ICommand editRoutingEntry;

        [XmlIgnore]
        public System.Windows.Input.ICommand EditRoutingEntry
        {
            get
            {
                // Created on first read and reused afterwards; its can-execute check always
                // returns true.
                if (editRoutingEntry == null)
                {
                    editRoutingEntry = new WPF.Controls.RelayCommand(param => this.EditRoutingEntryDo(), param => true);
                }
                return editRoutingEntry;
            }
        }
        #endregion
        #region Delete
        private System.Windows.Input.ICommand deleteRoutingEntry;

        [XmlIgnore]
        public System.Windows.Input.ICommand DeleteRoutingEntry
        {
            get
            {
                // Same lazy pattern as EditRoutingEntry: one instance per entry, always
                // executable.
                if (deleteRoutingEntry == null)
                {
                    deleteRoutingEntry = new WPF.Controls.RelayCommand(param => this.DeleteRoutingEntryDo(), param => true);
                }
                return deleteRoutingEntry;
            }
        }
        #endregion
        #endregion

        #region Dependent Properties
        [XmlIgnore]
        public int J1939Priority
        {
            get
            {
                // Each J1939 getter decodes a fresh message from MessageId as an extended frame,
                // so reads always reflect the current identifier.
                J1939.Types.J1939Message msg = new J1939.Types.J1939Message(new CAN.Types.CANFrame() { Identifier = this.MessageId, FrameType = CAN.Types.CANFrameType.Extended });
                return msg.Priority;
            }
            set
            {
                J1939.Types.J1939Message msg = new J1939.Types.J1939Message(new CAN.Types.CANFrame() { Identifier = this.MessageId, FrameType = CAN.Types.CANFrameType.Extended });
                // The cast keeps only the low byte of the value. Writing back through MessageId
                // raises the full set of notifications plus KeyDataChanged and CoreIdChanged.
                msg.Priority = (byte)value;
                this.MessageId = msg.ToCANFrame().ExtendedIdentifier();
            }
        }
        [XmlIgnore]
        public int J1939Pgn
        {
            get
            {
                J1939.Types.J1939Message msg = new J1939.Types.J1939Message(new CAN.Types.CANFrame() { Identifier = this.MessageId, FrameType = CAN.Types.CANFrameType.Extended });
                uint output = msg.PGN;
                // For PDU1 the destination address byte is ORed into the low byte of the result.
                if (msg.Format == J1939.Types.J1939Message.MessageFormat.PDU1)
                {
                    output |= msg.DestinationAddress;
                }
                return (int)output;

            }
            set
            {
                J1939.Types.J1939Message msg = new J1939.Types.J1939Message(new CAN.Types.CANFrame() { Identifier = this.MessageId, FrameType = CAN.Types.CANFrameType.Extended });
                msg.PGN = (uint)value;
                // The PDU1 check runs after PGN is assigned. For PDU1 the low byte of the value
                // becomes the destination address.
                if (msg.Format == J1939.Types.J1939Message.MessageFormat.PDU1)
                {
                    // For example, a value of 0xEF12 in PDU1 format stores 0x12 as the destination
                    // address.
                    msg.DestinationAddress = (byte)(value & 0xff);
                }
                this.MessageId = msg.ToCANFrame().ExtendedIdentifier();
            }
        }
        [XmlIgnore]
        public int J1939SourceAddress
        {
            get
            {
                J1939.Types.J1939Message msg = new J1939.Types.J1939Message(new CAN.Types.CANFrame() { Identifier = this.MessageId, FrameType = CAN.Types.CANFrameType.Extended });
                return msg.SourceAddress;

            }
            set
            {
                J1939.Types.J1939Message msg = new J1939.Types.J1939Message(new CAN.Types.CANFrame() { Identifier = this.MessageId, FrameType = CAN.Types.CANFrameType.Extended });
                // The cast keeps only the low byte, so 0x1FF stores 0xFF.
                msg.SourceAddress = (byte)value;
                this.MessageId = msg.ToCANFrame().ExtendedIdentifier();
            }
        }
        #endregion

        #region Support Types
        #region DestinationRoute
        /// <summary>
        /// One destination column of an entry: Id is the zero-based bus and Header is its label.
        /// The owning entry supplies GetSourceBus and AlertLocalChanged, and the display properties
        /// depend on both.
        /// </summary>
        public class DestinationRoute : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Called by the Enabled setter. The owning entry assigns it after construction.
            /// </summary>
            [XmlIgnore]
            public GenericProxyFunctionDelegate AlertLocalChanged;
            /// <summary>
            /// Used to suppress KeyDataChanged Event.   Set true when we need to alter a routing entry without raising the flag.  (ie. when we load from file)
            /// </summary>
            private bool suppressKeyDataChangedEvents = false;
            /// <summary>
            /// Enabled is XmlIgnore, so this public field carries the serialized state. Assigning
            /// it directly, as XmlSerializer does, skips every notification in Enabled.
            /// </summary>
            public bool IsEnabled;

            public delegate int GetSourceBusDelegate();

            /// <summary>
            /// Null after the parameterless constructor. AttachDelegates must set it before
            /// Selectable, TextColour or Tooltip is read, because each of them calls it.
            /// </summary>
            private GetSourceBusDelegate GetSourceBus;
            /// <summary>
            /// Static and shared by every route of every entry.
            /// </summary>
            public static event GenericProxyFunctionDelegate KeyDataChanged;
            public int Id { get; set; }
            public string Header { get; set; }
            public void SuppressKeyDataChangedEvents(bool undo = false)
            {
                suppressKeyDataChangedEvents = !undo;
            }


            [XmlIgnore]
            #region Readobly Properties
            public bool Enabled
            {
                get
                {
                    return IsEnabled;
                }
                set
                {
                    // The order is: store the value, raise the static KeyDataChanged unless
                    // suppressed, refresh Tooltip and TextColour, then notify the owning entry.
                    IsEnabled = value;
                    RaiseKeyDataChanged();
                    OnPropertyChanged("Tooltip");
                    OnPropertyChanged("TextColour");
                    AlertLocalChanged?.Invoke();
                }
            }

            [XmlIgnore]
            public Visibility Selectable
            {
                get
                {
                    // Hidden rather than Collapsed, so the element still takes its layout space
                    // while the route to the entry's own source bus cannot be chosen.
                    if (this.Id != GetSourceBus())
                    {
                        return Visibility.Visible;
                    }
                    else
                        return Visibility.Hidden;
                }
            }

            [XmlIgnore]
            public Brush TextColour
            {
                get
                {
                    if (Enabled)
                    {
                        // A null from CheckRoute (no configured relationship) and a disabled route
                        // both use the NoRoute colour. TryFindResource returns null when the key
                        // is missing, and then no brush is returned.
                        bool? setting = Data.DataManager.DataStore.CANRouterOptions.CheckRoute(this.GetSourceBus(), this.Id);
                        if (setting != null)
                        {
                            if (setting == true)
                            {
                                return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "RouteDestPassColour" }) as Brush;
                            }
                            else
                            {
                                return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "RouteDestBlockColour" }) as Brush;
                            }
                        }
                        else
                        {
                            return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "RouteDestNoRouteColour" }) as Brush;
                        }
                    }
                    else
                    {
                        return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "RouteDestNoRouteColour" }) as Brush;
                    }
                }
            }

            [XmlIgnore]
            public string Tooltip
            {
                get
                {
                    if (Enabled)
                    {
                        bool? setting = Data.DataManager.DataStore.CANRouterOptions.CheckRoute(this.GetSourceBus(), this.Id);
                        if (setting != null)
                        {
                            if (setting == true)
                            {
                                // Bus numbers are shown one-based: source 0 and Id 2 read "from
                                // CAN 1 to CAN 3".
                                return "Message will be PASSED from CAN " + (this.GetSourceBus() + 1) + " to CAN " + (this.Id + 1);
                            }
                            else
                            {
                                return "Message will be BLOCKED from CAN " + (this.GetSourceBus() + 1) + " to CAN " + (this.Id + 1);
                            }
                        }
                        else
                        {
                            // Reached when the route is enabled but CheckRoute finds no configured
                            // relationship between the two buses.
                            return "An internal error occurred!";
                        }
                    }
                    else
                    {
                        return "No route to " + this.Header;
                    }
                }
            }
            #endregion




            public DestinationRoute(GetSourceBusDelegate getSourceBus)
            {
                GetSourceBus = getSourceBus;
            }
            public DestinationRoute()
            {

            }

            /// <summary>
            /// Enabled is assigned through its setter before GetSourceBus or any AlertLocalChanged
            /// exists, so only the static KeyDataChanged and PropertyChanged fire.
            /// </summary>
            public DestinationRoute(DestinationRoute d, GetSourceBusDelegate getSourceBus)
            {
                Id = d.Id;
                Header = d.Header;
                Enabled = d.Enabled;
                GetSourceBus = getSourceBus;
            }

            public void AttachDelegates(GetSourceBusDelegate getSourceBus)
            {
                GetSourceBus = getSourceBus;
            }

            public void InvalidateBinding()
            {
                // An empty name makes bindings re-read every property. The entry calls this after
                // its source bus changes so that Selectable is evaluated again.
                OnPropertyChanged(string.Empty);
            }

            #region RaiseKeyDataChanged
            private void RaiseKeyDataChanged()
            {
                if (!suppressKeyDataChangedEvents)
                {
                    KeyDataChanged?.Invoke();
                }
            }
            #endregion

            #region NotifyPropertyChanged Implementation
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                if (!EqualityComparer<T>.Default.Equals(field, value))
                {
                    field = value;
                    OnPropertyChanged(propertyName);
                    return true;
                }
                return false;
            }

            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string caller = null)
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

        #region INotifyPropertyChanged Implementation
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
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
        /// The handler is copied to a local before the null check, so an unsubscribe in between
        /// cannot cause a call through null.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(caller));
            }
        }
        #endregion
        #endregion
    }
}
