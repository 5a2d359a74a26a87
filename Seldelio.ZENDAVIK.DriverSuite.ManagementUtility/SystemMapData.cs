/*
 * Keeps the modules found on one CAN bus for a system map view and raises change notifications so
 * bound views refresh. Identification results come in through UpdateModules and missing-module
 * entries through UpdateMissingModules; both look a module up by address, add a new Module if none
 * matches, then notify the split top and bottom lists. Each Module derives its display strings,
 * brushes and visibility flags from CoreModuleType, IsModuleKnown, CanReprogram and IsPVSG. It
 * also keeps a transient operation state that a timer resets to Unknown once updates stop
 * arriving. The reprogram and cancel commands ask the user to confirm and then raise static events
 * shared by all Module instances, so one subscriber handles requests for every module.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows;
using System.Windows.Input;
using Seldelio.ZENDAVIK.ModuleIdentification;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.Support.Types;
using Seldelio.ZENDAVIK.WPF.Controls;
using System.Timers;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility
{
    public class SystemMapData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public TargetCANBus BusId { get; set; }
        public string BusIdString { get { return "CAN " + Utils.TargetCANBusToBusNum(this.BusId); } }


        public List<Module> Modules { get; set; }

        /// <summary>
        /// BottomModules takes list indexes 0, 2, 4 and so on, and TopModules skips the first entry
        /// and takes every second one after it, giving indexes 1, 3, 5. With five modules, bottom
        /// gets 0, 2 and 4 and top gets 1 and 3. Both build new lists on every get, so after
        /// Modules changes, PropertyChanged must be raised for both, as UpdateModules does.
        /// </summary>
        public List<Module> BottomModules { get { return Modules.Where((x, i) => i % 2 == 0).ToList(); } }
        public List<Module> TopModules { get { return Modules.Skip(1).Where((x, i) => i % 2 == 0).ToList(); } }

        /// <summary>
        /// One node on the map. It is created either Present, from identification data, or Missing,
        /// with only an address and bus.
        /// </summary>
        public class Module : INotifyPropertyChanged
        {
            public enum CoreType
            {
                Present,
                Missing
            };

            /// <summary>
            /// A plain field with no change notification. BackgroundColour checks it before
            /// CoreModuleType, so it overrides the colour for any module type.
            /// </summary>
            public bool IsPVSG;

            public delegate void ModuleReprogramRequestDelegate(Module m);
            /// <summary>
            /// Both events are static and shared by every Module, and the handler receives the
            /// module that raised them. A subscriber stays referenced until it unsubscribes.
            /// </summary>
            public static event ModuleReprogramRequestDelegate ModuleReprogramRequest;
            public static event ModuleReprogramRequestDelegate ModuleReprogramCancel;

            public CoreType CoreModuleType { get; set; }
            public Brush NodeColour { get; set;  }

            /// <summary>
            /// Looked up once, when the Module is constructed, so Application.Current must exist by
            /// then. The value is null if the resource is missing or is not a SolidColorBrush.
            /// </summary>
            System.Windows.Media.Brush informationScreenNodeColour = Application.Current.TryFindResource(new System.Windows.ComponentResourceKey() { ResourceId = "SystemMapNodeBlocktyleColour" }) as System.Windows.Media.SolidColorBrush;
            public System.Windows.Media.Brush InformationScreenNodeColour 
            { 
                get => informationScreenNodeColour; 
                set => informationScreenNodeColour = value; 
            }

            public TargetCANBus BusId { get; set; }
            public string BusIdString { get { return "CAN " + Utils.TargetCANBusToBusNum(this.BusId); } }


            public byte Address { get; set; }
            /// <summary>
            /// Always two uppercase hex digits, e.g. address 5 gives "0x05" and 31 gives "0x1F".
            /// </summary>
            public string AddressString { get { return "0x" + this.Address.ToString("X2"); } }

            public string BusAddressString { get { return this.AddressString + " on " + this.BusIdString; } }

            public string ModuleOperationStatusString { get; set; }


            /// <summary>
            /// This System.Timers.Timer raises Elapsed on a thread-pool thread, so the reset to
            /// Unknown and its PropertyChanged notifications come from off the UI thread.
            /// </summary>
            Timer operationStateTimer;

            public Visibility moduleStatusVisibility
            {
                get;
                set;
            } = Visibility.Collapsed;

            public bool IsModuleKnown { get; set; }

            public bool CanReprogram { get; set; }
            public int MatchIndex { get; set; }

            public string ModuleTitle { get; set; }

            /// <summary>
            /// A plain field, so bound views learn of changes only through the notifications
            /// UpdateOperationState raises.
            /// </summary>
            public ModuleOperationState OperationState;

            public Dictionary<string, string> Details { get; set; }
            public Dictionary<string, string> DetailsSoftwareId { get; set; }
            public Dictionary<string, string> DetailsComponentId { get; set; }
            public Dictionary<string, string> DetailsJ1939Name { get; set; }

            public int OperationPercentageComplete { get; set; }

            /// <summary>
            /// External calls (isInternal false) restart the timer, so the state falls back to
            /// Unknown once the interval passes with no further update. Completed and error states
            /// set the interval to 3000 ms, down from the 30000 ms set in OperationStateSetup, so a
            /// finished or failed result clears sooner. The timer tick passes isInternal true,
            /// which keeps the reset from restarting the timer.
            /// </summary>
            public void UpdateOperationState(ModuleOperationState state, int percentageComplete, bool isInternal = false)
            {
                if (isInternal == false)
                {
                    this.operationStateTimer.Stop();

                    if (state == ModuleOperationState.ProgrammingCompleted ||
                        state == ModuleOperationState.ProgrammingError)
                    {
                        this.operationStateTimer.Interval = 3000;
                    }

                    this.operationStateTimer.Start();
                }

                OperationState = state;
                this.OperationPercentageComplete = percentageComplete;

                // Only these three dependent properties are notified. OperationState is a field
                // and raises no notification of its own.
                OnPropertyChanged(nameof(ShowOperationStateProgressBar));
                OnPropertyChanged(nameof(OperationPercentageComplete));
                OnPropertyChanged(nameof(OperationStatusColour));
            }

            /// <summary>
            /// Called from the constructor. The timer is created but not started, so it first runs
            /// after an external UpdateOperationState call.
            /// </summary>
            private void OperationStateSetup()
            {
                OperationState = ModuleOperationState.Unknown;
                OperationPercentageComplete = 0;

                this.operationStateTimer = new Timer();
                this.operationStateTimer.Interval = 30000;
                this.operationStateTimer.Elapsed += OnOperationStateTimerTick;
            }

            /// <summary>
            /// The timer is stopped first because System.Timers.Timer repeats by default. Without
            /// the stop, it would keep ticking after the reset.
            /// </summary>
            private void OnOperationStateTimerTick(object sender, ElapsedEventArgs e)
            {
                this.operationStateTimer.Stop();
                UpdateOperationState(ModuleOperationState.Unknown, 0, true);
            }

            public bool ShowOperationStateProgressBar
            {
                get => OperationState != ModuleOperationState.Unknown;
            }

            /// <summary>
            /// ReadingInformation, Programming and ProgrammingCompleted give green. Every other
            /// state, including Unknown and ProgrammingError, gives red. The resource is looked up
            /// again on each get.
            /// </summary>
            public System.Windows.Media.Brush OperationStatusColour
            {
                get
                {
                    switch (OperationState)
                    {
                        case ModuleOperationState.ReadingInformation:
                        case ModuleOperationState.Programming:
                        case ModuleOperationState.ProgrammingCompleted:
                            return Application.Current.TryFindResource(new System.Windows.ComponentResourceKey() { ResourceId = "SeldelioGreenOkay" }) as System.Windows.Media.SolidColorBrush;
                        default:
                            return Application.Current.TryFindResource(new System.Windows.ComponentResourceKey() { ResourceId = "SeldelioRedAlert" }) as System.Windows.Media.SolidColorBrush;
                    }
                }
            }

            /// <summary>
            /// Hidden only when the module is neither known nor reprogrammable; either flag alone
            /// shows it.
            /// </summary>
            public Visibility ToolboxVisibility
            {
                get
                {
                    if (IsModuleKnown == false && CanReprogram == false)
                        return Visibility.Collapsed;

                    return Visibility.Visible;
                }
            }

            /// <summary>
            /// This and the next two properties are mutually exclusive. Present and known shows the
            /// match marker, Present and unknown shows the unknown marker, and Missing shows the
            /// missing marker. Since CoreType has only these two values, exactly one of the three
            /// is visible.
            /// </summary>
            public Visibility ToolboxIdMatchVisibility
            {
                get
                {
                    if (IsModuleKnown == false || CoreModuleType != CoreType.Present)
                        return Visibility.Collapsed;

                    return Visibility.Visible;
                }
            }
            public Visibility ToolboxIdUnknownVisibility
            {
                get
                {
                    if(IsModuleKnown || CoreModuleType != CoreType.Present)
                        return Visibility.Collapsed;

                    return Visibility.Visible;
                }
            }
            public Visibility ToolboxIdMissingVisibility
            {
                get
                {
                    if (CoreModuleType != CoreType.Missing)
                        return Visibility.Collapsed;

                    return Visibility.Visible;
                }
            }
            public Visibility ToolboxCanReprogramVisibility
            {
                get
                {
                    if (CanReprogram == false)
                        return Visibility.Collapsed;

                    return Visibility.Visible;
                }
            }


            /// <summary>
            /// The order of checks is IsPVSG first (blue), then Present and known (green), Present
            /// and unknown (red), and Missing (yellow). The final blue return is reached only for a
            /// CoreType value outside the two named members.
            /// </summary>
            public Brush BackgroundColour
            {
                get
                {
                    if (IsPVSG)
                        return Application.Current.TryFindResource(new System.Windows.ComponentResourceKey() { ResourceId = "SeldelioBlueInfo" }) as System.Windows.Media.Brush;

                    switch(CoreModuleType)
                    {
                        case CoreType.Present:
                            if(IsModuleKnown)
                                return Application.Current.TryFindResource(new System.Windows.ComponentResourceKey() { ResourceId = "SeldelioGreenOkay" }) as System.Windows.Media.Brush;
                            else
                                return Application.Current.TryFindResource(new System.Windows.ComponentResourceKey() { ResourceId = "SeldelioRedAlert" }) as System.Windows.Media.Brush;
                        case CoreType.Missing:
                            return Application.Current.TryFindResource(new System.Windows.ComponentResourceKey() { ResourceId  = "SeldelioYellowCaution" }) as System.Windows.Media.Brush;
                    }

                    return Application.Current.TryFindResource(new System.Windows.ComponentResourceKey() { ResourceId = "SeldelioBlueInfo" }) as System.Windows.Media.Brush;
                }
            }

            /// <summary>
            /// Both Present branches return the same white resource, so only Missing changes the
            /// foreground, to light black.
            /// </summary>
            public Brush ForegroundColour
            {
                get
                {
                    switch (CoreModuleType)
                    {
                        case CoreType.Present:
                            if (IsModuleKnown)
                                return Application.Current.TryFindResource(new System.Windows.ComponentResourceKey() { ResourceId = "SeldelioWhite" }) as System.Windows.Media.Brush;
                            else
                                return Application.Current.TryFindResource(new System.Windows.ComponentResourceKey() { ResourceId = "SeldelioWhite" }) as System.Windows.Media.Brush;
                        case CoreType.Missing:
                            return Application.Current.TryFindResource(new System.Windows.ComponentResourceKey() { ResourceId = "SeldelioLightBlack" }) as System.Windows.Media.Brush;
                    }

                    return Application.Current.TryFindResource(new System.Windows.ComponentResourceKey() { ResourceId = "SeldelioWhite" }) as System.Windows.Media.Brush;
                }
            }

            /// <summary>
            /// The Details dictionaries stay null until UpdateDetailedInfo runs.
            /// UpdateMissingModules never calls it, so Missing modules keep null details and a null
            /// ModuleTitle.
            /// </summary>
            public Module(CoreType type)
            {
                this.CoreModuleType = type;
                OperationStateSetup();
            }

            /// <summary>
            /// Raises notifications for the overall toolbox, the ID-match marker and the reprogram
            /// visibility after the flags they depend on change.
            /// </summary>
            private void UpdateToolbox()
            {
                OnPropertyChanged(nameof(ToolboxVisibility));
                OnPropertyChanged(nameof(ToolboxIdMatchVisibility));
                OnPropertyChanged(nameof(ToolboxCanReprogramVisibility));
            }

            /// <summary>
            /// Does nothing when CanReprogram is false, even though the command's can-execute check
            /// always returns true. On Yes, an information box must be dismissed before the request
            /// event fires. On No, nothing is raised.
            /// </summary>
            private void StartProgrammingDo()
            {
                if (CanReprogram)
                {
                    if (PMsgBox.Show("The selected module will be updated with the software stored in the configuration. During this time the module will be unavailable. You should ensure that the system is in a safe state prior to continuing. Are you sure you wish to continue?",
                            "Update Module",
                            PMsgBox.Icon.Warning,
                            PMsgBox.Buttons.YesNo) == PMsgBox.DialogResult.Yes)
                    {
                        PMsgBox.Show("Module update is about to commence. Please do not turn off the power whilst the update is in progress. Doing so may render the module inoperable.",
                            "Update Starting",
                            PMsgBox.Icon.Information,
                            PMsgBox.Buttons.OK);

                        ModuleReprogramRequest?.Invoke(this);
                    }
                }
            }

            RelayCommand startProgramming;
            /// <summary>
            /// Created on first access and cached, so each module binds to a single command
            /// instance.
            /// </summary>
            public ICommand StartProgramming
            {
                get
                {
                    if (startProgramming == null)
                        startProgramming = new RelayCommand(param => this.StartProgrammingDo(), param => true);

                    return startProgramming;
                }
            }


            /// <summary>
            /// Has the same CanReprogram guard as StartProgrammingDo, with a single Yes/No
            /// confirmation before the cancel event fires.
            /// </summary>
            private void CancelProgrammingDo()
            {
                if (CanReprogram)
                {
                    if (PMsgBox.Show("Are you sure you wish to cancel this operation? If you cancel an update which is in progress, the module may be left in an inoperable state.",
                            "Cancel Update Operation",
                            PMsgBox.Icon.Warning,
                            PMsgBox.Buttons.YesNo) == PMsgBox.DialogResult.Yes)
                    {
                        ModuleReprogramCancel?.Invoke(this);
                    }
                }
            }

            RelayCommand cancelProgramming;
            public ICommand CancelProgramming
            {
                get
                {
                    if (cancelProgramming == null)
                        cancelProgramming = new RelayCommand(param => this.CancelProgrammingDo(), param => true);

                    return cancelProgramming;
                }
            }

            /// <summary>
            /// An empty property name tells WPF bindings that every property on this object may
            /// have changed.
            /// </summary>
            public void SignalUpdated()
            {
                OnPropertyChanged("");
            }

            /// <summary>
            /// All four dictionaries are replaced rather than cleared, so entries from an earlier
            /// call never linger. The two Process calls run before ComponentIdentification and
            /// SoftwareIdentification are read. Keys get a trailing colon. Details combines
            /// component, software and then J1939 NAME entries, and Dictionary.Add throws
            /// ArgumentException if the component and software sets share a key.
            /// </summary>
            public void UpdateDetailedInfo(ModuleIdentificationData d, CoreType type)
            {
                this.CoreModuleType = type;

                Details = new Dictionary<string, string>();
                DetailsSoftwareId = new Dictionary<string, string>();
                DetailsComponentId = new Dictionary<string, string>();
                DetailsJ1939Name = new Dictionary<string, string>();

                d.J1939Fields.ProcessComponentIdentification();
                d.J1939Fields.ProcessSoftwareIdentification();

                // Only the Yes value counts as true. Any other ModuleIdBoolType value sets the
                // flag false.
                this.IsModuleKnown = d.IsModuleKnown == ModuleIdentificationData.ModuleIdBoolType.Yes;
                this.CanReprogram = d.CanReprogram == ModuleIdentificationData.ModuleIdBoolType.Yes;
                this.MatchIndex = d.MatchIndex;
                this.ModuleTitle = d.Title;

                foreach (KeyValuePair<string, string> item in d.J1939Fields.ComponentIdentification)
                {
                    Details.Add(item.Key + ":", item.Value);
                    DetailsComponentId.Add(item.Key + ":", item.Value);
                }

                foreach (KeyValuePair<string, string> item in d.J1939Fields.SoftwareIdentification)
                {
                    Details.Add(item.Key + ":", item.Value);
                    DetailsSoftwareId.Add(item.Key + ":", item.Value);
                }

                // The nine NAME fields are stored as their ToString text under labels that already
                // end in a colon, so they are copied into Details unchanged.
                DetailsJ1939Name.Add("Arb Address Capable:", d.J1939Fields.Name.ArbAddressCapable.ToString());
                DetailsJ1939Name.Add("Industry Group:", d.J1939Fields.Name.IndustryGroup.ToString());
                DetailsJ1939Name.Add("Vehicle System:", d.J1939Fields.Name.VehicleSystem.ToString());
                DetailsJ1939Name.Add("Vehicle System Instance:", d.J1939Fields.Name.VehicleSystemInstance.ToString());
                DetailsJ1939Name.Add("Function:", d.J1939Fields.Name.Function.ToString());
                DetailsJ1939Name.Add("Function Instance:", d.J1939Fields.Name.FunctionInstance.ToString());
                DetailsJ1939Name.Add("ECU Instance:", d.J1939Fields.Name.EcuInstance.ToString());
                DetailsJ1939Name.Add("Manufacturer Code:", d.J1939Fields.Name.ManufacturerCode.ToString());
                DetailsJ1939Name.Add("Identity Number:", d.J1939Fields.Name.IdentityNumber.ToString());

                foreach (KeyValuePair<string, string> item in DetailsJ1939Name)
                {
                    Details.Add(item.Key, item.Value);
                }

                OnPropertyChanged(nameof(Details));
                OnPropertyChanged(nameof(DetailsComponentId));
                OnPropertyChanged(nameof(DetailsSoftwareId));
                OnPropertyChanged(nameof(DetailsJ1939Name));

                UpdateToolbox();
            }

            public event PropertyChangedEventHandler PropertyChanged;

            protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] String propertyName = null)
            {
                if (EqualityComparer<T>.Default.Equals(field, value) == false)
                {
                    field = value;
                    OnPropertyChanged(propertyName);
                    return true;
                }

                return false;
            }

            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string caller = null)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(caller));
            }
        }
        /// <summary>
        /// Matches on Address alone, whereas GetModuleTitle and UpdateModuleOperationState also
        /// compare BusId. For a new module, BusId and IsPVSG are set from the data once. An
        /// existing match keeps its original BusId and IsPVSG, and SignalUpdated refreshes all of
        /// its bindings.
        /// </summary>
        public void UpdateModules(ModuleIdentificationData data)
        {
            var m = this.Modules.FirstOrDefault(x => x.Address == data.J1939Fields.Address);

            if(m == null)
            {
                m = new Module(Module.CoreType.Present)
                {
                    Address = data.J1939Fields.Address,
                    BusId = data.J1939Fields.BusId,
                    IsPVSG = data.IsPVSG
                };

                // Details are filled before the module is added, so views notified below never see
                // it without details.
                m.UpdateDetailedInfo(data, Module.CoreType.Present);

                this.Modules.Add(m);
            }
            else
            {
                m.UpdateDetailedInfo(data, Module.CoreType.Present);
                m.SignalUpdated();
            }

            OnPropertyChanged(nameof(BottomModules));
            OnPropertyChanged(nameof(TopModules));
        }

        /// <summary>
        /// Adds an entry only when no module has that address. An existing entry, even a Present
        /// one, is left unchanged. Unlike UpdateModules, it never calls UpdateDetailedInfo.
        /// </summary>
        public void UpdateMissingModules(MissingSystemModule data)
        {
            var m = this.Modules.FirstOrDefault(x => x.Address == data.Address);

            if (m == null)
            {
                m = new Module(Module.CoreType.Missing)
                {
                    Address = (byte)data.Address,
                    BusId = data.Bus
                };

                this.Modules.Add(m);
            }

            OnPropertyChanged(nameof(BottomModules));
            OnPropertyChanged(nameof(TopModules));
        }

        /// <summary>
        /// Returns an empty string when no module matches, but returns null for a matched module
        /// whose title was never set, such as a Missing one.
        /// </summary>
        public string GetModuleTitle(int address, TargetCANBus busId)
        {
            var m = this.Modules.FirstOrDefault(x => x.Address == (byte)address && x.BusId == busId);

            if (m != null)
                return m.ModuleTitle;

            return string.Empty;
        }

        /// <summary>
        /// Does nothing if no module matches the address and bus. A match is treated as an external
        /// update, so its reset timer restarts.
        /// </summary>
        public void UpdateModuleOperationState(int address, TargetCANBus busId, ModuleOperationState state, int percentageComplete)
        {
            var m = this.Modules.FirstOrDefault(x => x.Address == (byte)address && x.BusId == busId);

            if (m != null)
                m.UpdateOperationState(state, percentageComplete);
        }

        /// <summary>
        /// Modules starts empty and BusId keeps its default value until set by the caller.
        /// </summary>
        public SystemMapData()
        {
            Modules = new List<Module>();
        }

        /// <summary>
        /// Assigns and notifies only when the default equality comparer reports a change, and
        /// returns whether it did.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] String propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value) == false)
            {
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }

            return false;
        }

        /// <summary>
        /// CallerMemberName fills in the calling member's name when none is passed. Nothing is
        /// raised if no handler is attached.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(caller));
        }
    }
}
