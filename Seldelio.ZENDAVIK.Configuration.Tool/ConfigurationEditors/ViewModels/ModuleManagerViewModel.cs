/*
 * Backs a WPF module manager view: it lists configured modules, asks the client for module
 * identification data from the CAN network, and sorts the reply into configured modules marked
 * with a connection state and unknown modules that can be added with one command. A request starts
 * liveDataTimer and then calls the client. The reply callback stops that timer, closes the
 * unknown-module popup and does the matching on a background task, while a timeout tick shows an
 * error in the status bar instead. Status bar state is a single field whose change raises
 * notifications for every derived status property, and a second timer hides the bar again after
 * three seconds. Module edit and delete events, wired in the constructor, trigger a full view
 * refresh.
 */
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.Configuration.Tool.ViewModel;
using Seldelio.ZENDAVIK.Configuration.Tool.Windows;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.ModuleIdentification;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.WPF.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
    /// <summary>
    /// Most bound properties are computed on each get, so the view re-reads them only when a named
    /// change is raised; the empty name sent by UpdateView refreshes them all at once.
    /// </summary>
    public class ModuleManagerViewModel : INotifyPropertyChanged
    {

        // Events
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Wraps identification data for a responding module that has no configured match by
        /// address and bus, and can turn it into a new ModuleIdentity. Its add command does not add
        /// anything itself; it raises the static AddUnknownModuleToKnown event, and each subscribed
        /// view model handles it.
        /// </summary>
        public class UnknownModule
        {
            // Private Properties/Services
            private ModuleIdentificationData id;
            private ICommand addToKnownModules;
            public delegate void AddUnknownModuleToKnownDelegate(UnknownModule m);
            /// <summary>
            /// Static, so handlers stay attached for the life of the process unless removed; each
            /// ModuleManagerViewModel constructor attaches one more handler.
            /// </summary>
            public static event AddUnknownModuleToKnownDelegate AddUnknownModuleToKnown;
            public String DisplayString
            {
                get
                {
                    // Two-digit hex address plus the bus number as TargetCANBusToBusNum returns
                    // it; for example, address 11 gives "0x0B on CAN " followed by that number.
                    return "0x" + id.J1939Fields.Address.ToString("X2") + " on CAN " + Utils.TargetCANBusToBusNum(id.J1939Fields.BusId).ToString();
                }
                
            }

            public int Address { get { return id.J1939Fields.Address; } }
            /// <summary>
            /// Subtracts one from the bus number shown in DisplayString, giving the zero-based form
            /// compared against ModuleIdentity.BusId; the same subtraction appears in the matching
            /// loop of OnModuleIdentificationDataReceived, and the two must stay in step.
            /// </summary>
            public int BusId { get { return Utils.TargetCANBusToBusNum(id.J1939Fields.BusId) - 1; } }

            public UnknownModule(ModuleIdentificationData id)
            {
                this.id = id;
            }

            /// <summary>
            /// Builds a configured module preset to recognise this responder: address and bus, a
            /// primary identity titled with DisplayString, a J1939 name match and, where
            /// quick-match entries exist, software and component id matches.
            /// </summary>
            public ModuleIdentity ToModule()
            {
                var m = new ModuleIdentity();

                m.Address = Address;
                m.BusId = BusId;

                m.CreatePrimaryIdentity();
                m.TitleCurrent = DisplayString;

                m.MatchJ1939Name = true;
                // Because MatchJ1939Name is set just above, the J1939 name copied here becomes
                // part of what the new module matches on.
                m.J1939NameFieldCurrent.FromBasic(id.J1939Fields.Name.ToLong(), 511);

                // Quick-match entries switch the module to the Seldelio software id format, with
                // one field per entry. Each entry gets the abbreviation looked up for its field.
                if (id.J1939Fields.SoftwareIdentificationQuickMatch.Count > 0)
                {
                    m.MatchSoftwareId = true;
                    m.SoftwareIdFormat = ModuleIdentity.SoftwareIdentificationFormat.Seldelio;
                    foreach (ModuleIdentificationData.J1939Data.QuickMatch qm in id.J1939Fields.SoftwareIdentificationQuickMatch)
                    {
                        string abbr;
                        ModuleIdentificationData.J1939Data.SoftwareIdFieldToAbbr(qm.SoftwareIdField, out abbr);
                        m.SoftwareIdCurrent.Add(new ModuleIdentity.ExtendedField()
                        {
                            SoftwareIdField = qm.SoftwareIdField,
                            Instance = qm.Instance,
                            ParameterIndex = qm.ParameterIndex,
                            Value = qm.Value,
                            Abbreviation = abbr,
                            CoreType = ModuleIdentity.ExtendedField.CoreTypeOptions.Software,
                            SoftwareIdFormat = ModuleIdentity.SoftwareIdentificationFormat.Seldelio
                        });
                    }
                }
                else
                {
                    // Otherwise, use raw strings
                    m.SoftwareIdFormat = ModuleIdentity.SoftwareIdentificationFormat.Raw;
                }

                // Component entries are built the same way but carry no abbreviation or format,
                // and when there are none MatchComponentId is left as the new object has it.
                if (id.J1939Fields.ComponentIdentificationQuickMatch.Count > 0)
                {
                    m.MatchComponentId = true;
                    
                    foreach(ModuleIdentificationData.J1939Data.QuickMatch qm in id.J1939Fields.ComponentIdentificationQuickMatch)
                    {
                        m.ComponentIdCurrent.Add(new ModuleIdentity.ExtendedField()
                        {
                            ComponentIdField = qm.ComponentIdField,
                            Instance = qm.Instance,
                            ParameterIndex = qm.ParameterIndex,
                            Value = qm.Value,
                            CoreType = ModuleIdentity.ExtendedField.CoreTypeOptions.Component
                        });
                    }
                }

                return m;
            }

            private void AddToKnownModulesDo()
            {
                AddUnknownModuleToKnown?.Invoke(this);
            }

            /// <summary>
            /// Created on first get and then reused; its can-execute always returns true, so the
            /// command never disables its button.
            /// </summary>
            public ICommand AddToKnownModules
            {
                get
                {
                    if (this.addToKnownModules == null)
                    {
                        this.addToKnownModules = new RelayCommand(
                            param => AddToKnownModulesDo(),
                            param => true);

                    }
                    return addToKnownModules;
                }
            }

        }

        /// <summary>
        /// Returns a fresh collection copied from the private list on every get, so the view sees
        /// changes only after UnknownModules is raised, and edits to the returned collection do not
        /// reach the list.
        /// </summary>
        public ObservableCollection<UnknownModule> UnknownModules
        {
            get
            {
                return new ObservableCollection<UnknownModule>(unknownModules);
            }
        }

        

        /// <summary>
        /// True only after a reply has been processed since the last probe or configuration load,
        /// while the target is connected and at least one unknown module remains.
        /// </summary>
        public bool ShowUnknownModulesButton
        {
            get
            {
                return systemQueried && targetConnected && unknownModules.Count > 0;
            }
        }

        /// <summary>
        /// Rebuilt from the data store and sorted by TitleCurrent on every get; the matching code
        /// reads it inside loops, so each read there builds and sorts a new copy.
        /// </summary>
        public ObservableCollection<ModuleIdentity> SystemModules
        {
            get
            {
                return new ObservableCollection<ModuleIdentity>(
                    DataManager.DataStore.ModuleManager.Modules.OrderBy(x => x.TitleCurrent)
                );
            }
        }

        /// <summary>
        /// Editing is allowed only when the store's resultant unlock level is exactly Edit.
        /// </summary>
        public Boolean IsEditEnabled
        {
            get
            {
                return DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit;
            }
        }

        public delegate void UnknownModulePopupChangedDelegate();
        /// <summary>
        /// Raised when the popup is shown, so the view can activate its control.
        /// </summary>
        public event UnknownModulePopupChangedDelegate UnknownModulePopupActive;
        /// <summary>
        /// Raised only by cancels with isInternal set, which the view uses to hide the popup.
        /// </summary>
        public event UnknownModulePopupChangedDelegate UnknownModulePopupDeactivatedFromContext;
        public event UnknownModulePopupChangedDelegate UnknownModulePopupRecaptureMouse; // Need to rebase after adding new module to popup so the width changes do not cause an off-location click

        // Properties
        public bool IsTargetConnected { get { return targetConnected; } }

        // Public Methods
        public void TargetConnectionStateChanged(Boolean connected)
        {
            // Both notifications are needed because ShowUnknownModulesButton is computed from
            // targetConnected.
            targetConnected = connected;
            OnPropertyChanged("IsTargetConnected");
            OnPropertyChanged("ShowUnknownModulesButton");
            if(!targetConnected)
            {
                CancelUnknownModulesPopup(true); // This will raise the deactivated event, which will hide the popup
            }
        }
        
        // Private Data
        private XAPIClient vsgClient;
        private bool targetConnected;
        /// <summary>
        /// Times one outstanding request for identification data and is stopped by either the reply
        /// or its own tick; its interval is set per request, 2 seconds for cached data and 10 for a
        /// probe.
        /// </summary>
        private Timer liveDataTimer;
        /// <summary>
        /// Mirrors the popup state only; the view learns of changes through
        /// UnknownModulesPopupVisible and the popup events.
        /// </summary>
        private bool unknownModulesPopupVisible;
        /// <summary>
        /// Cleared by probes and configuration loads and set once a reply is processed; it gates
        /// ShowUnknownModulesButton.
        /// </summary>
        private bool systemQueried;
        /// <summary>
        /// Cleared and refilled by each reply on a background task and shrunk by
        /// OnAddUnknownModuleToKnown; UnknownModules hands out copies of it.
        /// </summary>
        private List<UnknownModule> unknownModules;
        
        // Private Methods
        private void OnModuleIdentificationDataReceived(List<ModuleIdentificationData> data)
        {
            // Cancel the data timer and make sure we received something appropriate (to validate message arriving when we close ModuleManagerView)
            liveDataTimer.Stop();

            // Close the unknown module dialog no matter what
            CancelUnknownModulesPopup(true);

            // This is called from a different thread!
            Task.Factory.StartNew(() =>
            {
                // We want to maintain references to the available configuration modules
                // So we cannot just clear and repopulate the module manager store
                // Compare and update each configured module. Show fields and current status to indicate the module is connected
                // Then, show unknown modules with an option to add them to the list
                unknownModules.Clear();

                // Add any unknown modules
                foreach (ModuleIdentificationData m in data)
                {
                    // Process fields that require re-arrangement from XAPI
                    m.J1939Fields.ProcessSoftwareIdentification();
                    m.J1939Fields.ProcessComponentIdentification();

                    // A reply counts as unknown when no configured module has the same address and
                    // the same zero-based bus. For example, a reply at address 0x0B on the bus
                    // that TargetCANBusToBusNum maps to 1 is compared against modules with Address
                    // 11 and BusId 0.
                    if (SystemModules.FirstOrDefault(x => ((x.Address == m.J1939Fields.Address) && (x.BusId == (Utils.TargetCANBusToBusNum(m.J1939Fields.BusId) - 1)))) == null)
                    {
                        // Replies at a configured address and bus never become unknown, and
                        // replies with IsPVSG set are skipped even when unmatched.
                        if(!m.IsPVSG)
                            unknownModules.Add(new UnknownModule(m));
                    }
                }

                // Each configured module is first reset to NotConnected and then takes the state
                // of the first reply that matches it, so a module that no reply matches stays
                // NotConnected.
                foreach (ModuleIdentity mi in SystemModules)
                {
                    mi.UpdateConnectionState(ModuleIdentity.ConnectedState.NotConnected);

                    foreach (ModuleIdentificationData m in data)
                    {    
                        // Full Match is tried before MatchBasic on each reply, and the loop stops
                        // at the first success of either. A later reply that would fully match is
                        // therefore not seen when an earlier one only basic-matches.
                        if (mi.Match(m))
                        {
                            mi.UpdateConnectionState(ModuleIdentity.ConnectedState.ConnectedMatch);
                            mi.SelectAlternateIdentity(m.MatchIndex);
                            break;
                        }
                        else if (mi.MatchBasic(m))
                        {
                            mi.UpdateConnectionState(ModuleIdentity.ConnectedState.ConnectedNoMatch);
                            mi.SelectAlternateIdentity(m.MatchIndex);
                            break;
                        }
                    }
                }
                
                // Only required to make tick icon visible
                UpdateStatusBar(StatusBarState.ModuleDataReceived);
                // Raised after the loop so the view rebinds to a new sorted copy that carries the
                // updated connection states.
                OnPropertyChanged("SystemModules");

                ShowModuleStatusIcons = true; // Will now show the touchup stuff that was hidden during refresh
                OnPropertyChanged("ShowModuleStatusIcons");

                // Set only at the end, so ShowUnknownModulesButton stays false while the unknown
                // list is being rebuilt.
                systemQueried = true;
                OnPropertyChanged("ShowUnknownModulesButton");
                OnPropertyChanged("UnknownModules");
            });
        }

        /// <summary>
        /// Runs on a timer thread when no reply has arrived within the interval; stopping first
        /// keeps it from firing again, since System.Timers.Timer repeats by default. A reply that
        /// arrives later is still processed by OnModuleIdentificationDataReceived.
        /// </summary>
        private void OnLiveUpdateTimerTick(object sender, ElapsedEventArgs e)
        {
            liveDataTimer.Stop();

            UpdateStatusBar(StatusBarState.ModuleDataTimeout);
        }

        /// <summary>
        /// Always Visible; any assigned value is ignored.
        /// </summary>
        public Visibility ShowConfigurationProperties
        {
            get
            {
                return Visibility.Visible;
            }
            set
            {
                
            }
            
        }

        /// <summary>
        /// Hidden while a request is outstanding and set back to true when a reply is processed; a
        /// timeout does not restore it.
        /// </summary>
        public bool ShowModuleStatusIcons
        {
            get;
            set;
        }

        public bool ShowStatusBar
        {
            get
            {
                return statusBarState != StatusBarState.Hidden;
            }
        }

        /// <summary>
        /// Looks up a brush by ComponentResourceKey in the application resources. TryFindResource
        /// returns null for a missing key, and the bar then has no background; the Hidden state
        /// falls to the default branch.
        /// </summary>
        public Brush StatusBarBackground
        {
            get
            {
                switch (statusBarState)
                {
                    case StatusBarState.ModuleDataReceived:
                        return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioGreenOkay" }) as Brush;
                    case StatusBarState.ModuleDataTimeout:
                        return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioRedAlert" }) as Brush;
                    case StatusBarState.ModuleDataWaiting:
                        return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioBlueInfo" }) as Brush;
                    default:
                        return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioWhite" }) as Brush;
                }
            }
        }

        /// <summary>
        /// The Hidden state yields an empty string through the default branch.
        /// </summary>
        public String StatusBarText
        {
            get
            {
                switch (statusBarState)
                {
                    case StatusBarState.ModuleDataReceived:
                        return "Module data was received from the network successfully";
                    case StatusBarState.ModuleDataTimeout:
                        return "The request for module data from the network timed out.";
                    case StatusBarState.ModuleDataWaiting:
                        return "Requesting module data from the network. This may take some time. Please wait...";
                    default:
                        return String.Empty;
                }
            }
        }

        /// <summary>
        /// Each of the three icon properties is visible for exactly one state, so at most one icon
        /// shows, and none shows while Hidden.
        /// </summary>
        public Visibility StatusBarTickIconVisibility
        {
            get
            {
                StatusBarState state = statusBarState;
                if (state == StatusBarState.ModuleDataReceived)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        public Visibility StatusBarErrorIconVisibility
        {
            get
            {
                StatusBarState state = statusBarState;
                if (state == StatusBarState.ModuleDataTimeout)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        public Visibility StatusBarInfoIconVisibility
        {
            get
            {
                StatusBarState state = statusBarState;
                if (state == StatusBarState.ModuleDataWaiting)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Written only by UpdateStatusBar, which raises notifications for every property derived
        /// from it.
        /// </summary>
        private StatusBarState statusBarState;
        public enum StatusBarState { Hidden, ModuleDataReceived, ModuleDataTimeout, ModuleDataWaiting };
        private Timer statusBarTimer;
        /// <summary>
        /// In milliseconds, the unit System.Timers.Timer takes for its interval.
        /// </summary>
        private const int StatusBarDefaultTimeout = 3000;

        private void StatusBarSetup()
        {
            // Created but not started; UpdateStatusBar starts it.
            statusBarTimer = new Timer(StatusBarDefaultTimeout);
            statusBarTimer.Elapsed += OnStatusBarTimerTick;
        }

        /// <summary>
        /// Stop followed by Start restarts the countdown, so each new state stays visible for the
        /// full three seconds from its own update rather than from an earlier one.
        /// OnStatusBarTimerTick passes false, so hiding the bar does not start another countdown.
        /// </summary>
        private void UpdateStatusBar(StatusBarState state, bool setTimer = true)
        {
            statusBarState = state;
            // Only bind the Status Bar properties
            OnPropertyChanged("ShowStatusBar");
            OnPropertyChanged("StatusBarText");
            OnPropertyChanged("StatusBarBackground");
            OnPropertyChanged("StatusBarTickIconVisibility");
            OnPropertyChanged("StatusBarErrorIconVisibility");
            OnPropertyChanged("StatusBarInfoIconVisibility");

            if(setTimer)
            {
                statusBarTimer.Stop();
                statusBarTimer.Start();
            }
        }

        private void OnStatusBarTimerTick(object sender, ElapsedEventArgs e)
        {
            statusBarTimer.Stop();
            UpdateStatusBar(StatusBarState.Hidden, false);
        }

        public bool UnknownModulesPopupVisible { get { return unknownModulesPopupVisible; } }
        
        /// <summary>
        /// Opened only through the ShowUnknownModulesPopup command; every close goes through
        /// CancelUnknownModulesPopup.
        /// </summary>
        private void ShowUnknownModulesPopupDo()
        {
            unknownModulesPopupVisible = true;
            OnPropertyChanged("UnknownModulesPopupVisible");

            UnknownModulePopupActive?.Invoke(); // Activate the control to start the Deactivated event setup needed to work properly
        }

        /// <summary>
        /// All handlers are attached here, five of them to static events reached through type
        /// names, so those event sources keep this instance reachable while the handlers remain
        /// attached.
        /// </summary>
        public ModuleManagerViewModel(XAPIClient vsgClient)
        {
            this.vsgClient = vsgClient;
            this.vsgClient.ModuleIdentificationDataReceived += OnModuleIdentificationDataReceived;
            ModuleIdentity.ModuleEdited += OnModuleEdited;
            ModuleIdentity.ModuleDeleted += OnModuleDeleted;
            SoftwareArchive.SoftwareItem.ItemEdited += OnSoftwareItemEdited;
            MainWindowViewModel.ConfigurationLoaded += OnConfigurationLoaded;
            UnknownModule.AddUnknownModuleToKnown += OnAddUnknownModuleToKnown;
            this.ShowModuleStatusIcons = true;
            this.systemQueried = false;

            this.unknownModules = new List<UnknownModule>();

            StatusBarSetup();

            // No interval is set here; RequestSystemMapDo and ProbeSystemMapDo set it before each
            // Start.
            liveDataTimer = new Timer();
            liveDataTimer.Elapsed += OnLiveUpdateTimerTick;
        }

        /// <summary>
        /// Clearing systemQueried hides the unknown-modules button until the next reply is
        /// processed; the unknownModules list itself is left as it is.
        /// </summary>
        private void OnConfigurationLoaded()
        {
            CancelUnknownModulesPopup(true); // This will raise the deactivated event, which will hide the popup
            this.systemQueried = false;
            OnPropertyChanged("ShowUnknownModulesButton");
        }

        private void OnSoftwareItemEdited(SoftwareArchive.SoftwareItem s)
        {
            UpdateView();
        }

        private void OnModuleEdited(ModuleIdentity m)
        {
            UpdateView();
        }

        private void OnModuleDeleted(ModuleIdentity m)
        {
            // The store removes the module first, so the re-read of SystemModules in UpdateView no
            // longer includes it; only then is completion reported back to the module.
            DataManager.DataStore.ModuleManager.Delete(m);
            UpdateView();
            m.RaiseModuleDeletedComplete(); // Tell the delete has finished, in case we are using the inline delete feature
        }

        /// <summary>
        /// Adds only when no configured module shares the address and zero-based bus, so the
        /// command for an already configured position just drops the entry from the unknown list.
        /// </summary>
        private void OnAddUnknownModuleToKnown(UnknownModule m)
        {
            // Check to see if we match any existing module configurations
            if (SystemModules.FirstOrDefault(x => ((x.Address == m.Address) && (x.BusId == m.BusId))) == null)
            {
                DataManager.DataStore.ModuleManager.Add(m.ToModule());
            }

            // We need to remove it from the list of unknowns
            unknownModules.Remove(m);

            // We might also need to dismiss the dialog
            if (unknownModules.Count == 0)
            {
                CancelUnknownModulesPopup(true);
                // Raised here because ShowUnknownModulesButton depends on the count that has just
                // reached zero.
                OnPropertyChanged("ShowUnknownModulesButton");
            }

            // Update the visible elements
            OnPropertyChanged("UnknownModules");
            OnPropertyChanged("SystemModules");

            // Adding had a size change to the popup that required recapture to appear in the right spot
            UnknownModulePopupRecaptureMouse?.Invoke();

        }

        /// <summary>
        /// Only ever sets IsInError to true and never resets it, so the result reflects flags left
        /// by earlier passes as well as by this one.
        /// </summary>
        public bool ValidateAll()
        {
            foreach (ModuleIdentity m in DataManager.DataStore.ModuleManager.Modules)
            {
                foreach(ModuleIdentity.ModuleSoftwareSettings s in m.ModuleSoftware)
                {
                    // The stored-software check applies only when StoreModuleSoftware is on, and
                    // it runs once for each software setting of the module.
                    if (m.StoreModuleSoftware)
                    {
                        // If the setting was never picked (first past after module add, when we listed all the currently available system artifacts)
                        if (!DataManager.DataStore.ModuleManager.ModuleSoftware.Contains(s.ModuleSoftwareUid))
                            m.IsInError = true;
                    }

                    // A custom download mechanism counts as valid only when exactly one
                    // programming-plugin custom app has the provider's Uid; both zero and
                    // duplicate matches mark the module.
                    if (s.ModuleSoftwareDownloadMechanism == ModuleIdentity.SoftwareDownloadMechanism.Custom)
                    {
                        if(DataManager.DataStore.CustomAppManager.CustomApps.Count(x => x.Type == CustomApplicationManager.CustomApplication.CoreType.ProgrammingPlugin && x.Uid == s.CustomDownloadMechanismProvider) != 1)
                            m.IsInError = true;
                        
                    }
                }
            }

            // The refresh runs before the result is computed, so the view shows the new error
            // flags whichever value is returned.
            UpdateView();
            foreach (ModuleIdentity m in DataManager.DataStore.ModuleManager.Modules)
            {
                if(m.IsInError)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// An empty property name tells WPF bindings that every property changed, so all computed
        /// getters, including the collection copies, are re-read.
        /// </summary>
        public void UpdateView()
        {
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Both paths clear the visible flag, and only isInternal also raises
        /// UnknownModulePopupDeactivatedFromContext; every caller in this class passes true.
        /// </summary>
        public void CancelUnknownModulesPopup(bool isInternal = false) // isInternal = cancel when the popup is dismissed
        {
            if(isInternal)
            {
                UnknownModulePopupDeactivatedFromContext?.Invoke();
            }
            unknownModulesPopupVisible = false;
            OnPropertyChanged("UnknownModulesPopupVisible");
        }

        /// <summary>
        /// CallerMemberName supplies the calling member's name when no name is passed, but this
        /// class mostly passes explicit names because it raises changes for other properties.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName]String caller = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(caller));
            }
        }

        
        /// <summary>
        /// ShowDialog blocks until the window closes; only an edited result notifies the data
        /// manager, while the view is refreshed either way.
        /// </summary>
        private void AddModuleDo()
        {
            AddSystemModuleWindow modWindow = new AddSystemModuleWindow();
            modWindow.ShowDialog();

            if (modWindow.IsEdited == true)
            {
                DataManager.OnDataItemEdited();
            }

            UpdateView();
        }

        /// <summary>
        /// Asks for already cached identification data with a 2 second timeout; unlike a probe, it
        /// neither shows the waiting status bar nor resets systemQueried.
        /// </summary>
        private void RequestSystemMapDo()
        {
            this.ShowModuleStatusIcons = false;
            OnPropertyChanged("ShowModuleStatusIcons");
            
            liveDataTimer.Interval = 2 * 1000; ; // If data is not delivered within 2s, we stop waiting for it
            liveDataTimer.Start();
            vsgClient.RequestCachedModuleIdentificationData();
        }

        /// <summary>
        /// Asks for a fresh probe of the network and allows 10 seconds. It shows the waiting bar
        /// and hides the unknown-modules button until the reply is processed.
        /// </summary>
        private void ProbeSystemMapDo()
        {
            this.ShowModuleStatusIcons = false;
            OnPropertyChanged("ShowModuleStatusIcons");

            liveDataTimer.Interval = 10 * 1000; ; // If data is not delivered within 10s, we stop waiting for it
            // The timer is started before the request, so even a quick reply finds it running and
            // stops it.
            liveDataTimer.Start();
            vsgClient.ProbeModuleIdentificationData();
            UpdateStatusBar(StatusBarState.ModuleDataWaiting);
            this.systemQueried = false;
            OnPropertyChanged("ShowUnknownModulesButton");
        }

        private ICommand addModule;
        /// <summary>
        /// The commands below follow the same pattern as AddToKnownModules: built on first get,
        /// cached in a field and always executable.
        /// </summary>
        public ICommand AddModule
        {
            get
            {
                if (this.addModule == null)
                {
                    this.addModule = new RelayCommand(
                        param => AddModuleDo(),
                        param => true);

                }
                return addModule;
            }
        }

        private ICommand requestSystemMap;
        public ICommand RequestSystemMap
        {
            get
            {
                if (this.requestSystemMap == null)
                {
                    this.requestSystemMap = new RelayCommand(
                        param => RequestSystemMapDo(),
                        param => true);

                }
                return requestSystemMap;
            }
        }

        private ICommand probeSystemMap;
        public ICommand ProbeSystemMap
        {
            get
            {
                if (this.probeSystemMap == null)
                {
                    this.probeSystemMap = new RelayCommand(
                        param => ProbeSystemMapDo(),
                        param => true);

                }
                return probeSystemMap;
            }
        }

        private ICommand showUnknownModulesPopup;
        public ICommand ShowUnknownModulesPopup
        {
            get
            {
                if (this.showUnknownModulesPopup == null)
                {
                    this.showUnknownModulesPopup = new RelayCommand(
                        param => ShowUnknownModulesPopupDo(),
                        param => true);

                }
                return showUnknownModulesPopup;
            }
        }
        
        /// <summary>
        /// Assigns and raises a change only when the value differs under the default equality
        /// comparer, and returns whether it did; for example, writing 5 over 5 returns false and
        /// raises nothing.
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
    }
}
