using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using Seldelio.ZENDAVIK.DriverClient;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using static Seldelio.ZENDAVIK.FeatureLicensing.Common.VariantFeature;
using Seldelio.ZENDAVIK.ModuleIdentification;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.Support.Types;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.DashboardApplets.ViewModels
{
  /// <summary>
  /// View model for the system applet.
  /// </summary>
  public class SystemAppletViewModel : INotifyPropertyChanged
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="SystemAppletViewModel"/> class.
    /// </summary>
    public SystemAppletViewModel(XAPIClient vsgClient)
    {
      this.vsgClient = vsgClient;
      canBusMetrics = new List<CANBusMetric>();
      canBusPeriodicMetrics = new List<CANBusPeriodicMetrics>();
      mapState = SystemMapState.Initial;

      this.vsgClient.ModuleIdentificationDataReceived += OnModuleIdentificationDataReceived;
      this.vsgClient.ModuleOperationStateChanged += OnModuleOperationStateChanged;

      systemModules = new List<SystemMapData>();

      // These are static events, so requests from any module's detail control or any programming
      // state entry reach this instance, which forwards them to the client.
      SystemMapData.Module.ModuleReprogramRequest += OnModuleReprogramRequest;
      SystemMapData.Module.ModuleReprogramCancel += OnModuleReprogramCancel;
      ModuleProgrammingState.ModuleReprogramCancel += OnModuleStateReprogramCancel;
      reprogrammingPopupVisible = false;
      this.vsgClient.MissingModuleSummaryReceived += OnMissingModuleSummaryDataReceived;
      IsSystemMapEnabled = false;
      IsSystemModuleUpdateEnabled = false;
      // Must come after systemModules is created, because the status timer started inside reads
      // and locks it.
      InitSystemProgrammingTracking();
      // The interval is set per request, and only RequestSystemMapDo and ProbeSystemMapDo start
      // this timer.
      liveDataTimer = new Timer();
      liveDataTimer.Elapsed += OnLiveUpdateTimerTick;

      // Polls bus metrics once a second for the life of this instance. Each tick adds one chart
      // point per bus.
      periodicUpdateTimer = new Timer(1000);
      periodicUpdateTimer.Elapsed += PeriodicUpdate;
      periodicUpdateTimer.Start();

      // Raises both pin properties once so bindings start from the unpinned state.
      ModifyModuleInformationPinState(false);
    }

    /// <summary>
    /// Stores per-bus CAN metrics for display on the dashboard.
    /// </summary>
    public class CANBusPeriodicMetrics : INotifyPropertyChanged
    {
      /// <summary>
      /// Gets or sets the (absolute) CAN bus these metrics are for.
      /// </summary>
      public TargetCANBus Bus { get; set; }

      /// <summary>
      /// Gets or sets the most recent bus load for the bus.
      /// </summary>
      public double BusLoad { get; set; }

      /// <summary>
      /// Gets or sets a value representing the highest recorded bus load recorded since connection.
      /// </summary>
      public double PeakBusLoad { get; set; }

      /// <summary>
      /// Gets or sets the historical messages/sec recording for the bus.
      /// </summary>
      public ObservableCollection<MetricPoint> MessagesPerSecond { get; set; }

      /// <summary>
      /// Gets a value representing the control height (for display purposes).
      /// </summary>
      public double ControlHeight
      {
        // Full-scale height, reached at 100% bus load in the chart.
        get
        {
          return 140;
        }
      }

      /// <summary>
      /// Gets a value representing the latest bus load metric (as a string).
      /// </summary>
      public string BusLoadText
      {
        get
        {
          return BusLoad.ToString("F1");
        }
      }

      /// <summary>
      /// Gets a value representing the peak  bus load metric (as a string).
      /// </summary>
      public string PeakBusLoadText
      {
        get
        {
          return PeakBusLoad.ToString("F1");
        }
      }

      /// <summary>
      /// Gets a value representing the general bus metric representation.
      /// </summary>
      public string MetricsText
      {
        get
        {
          // Index 99 is the newest sample. The constructor fills MAX_METRIC_COUNT (100) points and
          // UpdateMetrics writes the latest one at the last index, so this index must follow
          // MAX_METRIC_COUNT if that constant changes.
          return MessagesPerSecond[99].MessagesPerSecond.ToString() + " messages/sec @ " + BusLoadText + "% load (" + PeakBusLoadText + "% peak)";
        }
      }

      /// <summary>
      /// Gets a value representing the user consumable bus identification.
      /// </summary>
      public string TitleText
      {
        get
        {
          return "CAN " + Utils.TargetCANBusToBusNum(Bus).ToString();
        }
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="CANBusPeriodicMetrics"/> class.
      /// </summary>
      public CANBusPeriodicMetrics()
      {
        MessagesPerSecond = new ObservableCollection<MetricPoint>();
        for (int i = 0; i < MAX_METRIC_COUNT; i++)
        {
          MessagesPerSecond.Add(new MetricPoint()
          {
            ElementHeight = 0,
            MessagesPerSecond = 0,
          });
        }
      }

      /// <summary>
      /// Updates metrics.
      /// </summary>
      /// <param name="busLoad">The new bus load.</param>
      /// <param name="messagesPerSecond">The new messages per second.</param>
      public void UpdateMetrics(double busLoad, int messagesPerSecond)
      {
        BusLoad = busLoad;
        // The peak only rises; it holds the highest load seen by this instance.
        if (PeakBusLoad < BusLoad)
        {
          PeakBusLoad = BusLoad;
        }

        // Shifts every value one slot towards the start and drops the oldest value at index 0. The
        // MetricPoint objects stay where they are and only their values move, so bound chart
        // elements keep their identity. With the one-second periodic timer, the 100 points cover
        // roughly the last 100 seconds.
        for (int i = 1; i < MessagesPerSecond.Count; i++)
        {
          MessagesPerSecond[i - 1].ElementHeight = MessagesPerSecond[i].ElementHeight;
          MessagesPerSecond[i - 1].MessagesPerSecond = MessagesPerSecond[i].MessagesPerSecond;
          MessagesPerSecond[i - 1].InstantaneousBusLoad = MessagesPerSecond[i].InstantaneousBusLoad;
        }

        // Bar height maps the load onto the 140-unit control. For example, 35% load gives 140 *
        // 0.35 = 49, and 100% fills the full height.
        MessagesPerSecond[MAX_METRIC_COUNT - 1].ElementHeight = ControlHeight * (BusLoad / 100.0);
        MessagesPerSecond[MAX_METRIC_COUNT - 1].MessagesPerSecond = messagesPerSecond;
        // The cast truncates, so a load of 70.9% is stored as 70 and LineColour shows the caution
        // colour rather than the alert colour. Only loads of 71% and above reach the alert band.
        MessagesPerSecond[MAX_METRIC_COUNT - 1].InstantaneousBusLoad = (int)BusLoad;

        OnPropertyChanged("MessagesPerSecond");
        OnPropertyChanged("BusLoadText");
        OnPropertyChanged("PeakBusLoadText");
        OnPropertyChanged("MetricsText");

        metricCount++;
      }

      /// <summary>
      /// Occurs when a property changes value.
      /// </summary>
      public event PropertyChangedEventHandler PropertyChanged;

      private const int MAX_METRIC_COUNT = 100;
      private int metricCount = 0;

      /// <summary>
      /// Represents a single metric/data point in time.
      /// </summary>
      public class MetricPoint : INotifyPropertyChanged
      {
        /// <summary>
        /// Gets or sets the instantaneous bus load for this point.
        /// </summary>
        public int InstantaneousBusLoad { get; set; }

        /// <summary>
        /// Gets or sets the element height for the metric.
        /// </summary>
        public double ElementHeight
        {
          get { return elementHeight; }
          set
          {
            elementHeight = value;
            OnPropertyChanged("ElementHeight");
            // LineColour has no notifier of its own. The view re-reads it only when this
            // notification is raised.
            OnPropertyChanged("LineColour");
          }
        }

        private double elementHeight;

        /// <summary>
        /// Gets or sets the element messages per second.
        /// </summary>
        public int MessagesPerSecond
        {
          get { return messagesPerSecond; }
          set
          {
            messagesPerSecond = value;
            OnPropertyChanged("MessagesPerSecond");
          }
        }

        private int messagesPerSecond;

        /// <summary>
        /// Gets a value representing the line colour to use for the metric.
        /// </summary>
        public Brush LineColour
        {
          get
          {
            // The bands compare the truncated integer load: above 70 is alert, 41 to 70 is
            // caution, and 40 or below is okay. If the resource is missing, TryFindResource yields
            // null and the line gets no brush.
            if (InstantaneousBusLoad > 70)
            {
              return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioRedAlert" }) as Brush;
            }
            else if (InstantaneousBusLoad > 40)
            {
              return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioYellowCaution" }) as Brush;
            }

            return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioGreenOkay" }) as Brush;
          }
        }
        /// <summary>
        /// Stores a value representing a property change handler.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Sets the value of a backing field.
        /// </summary>
        /// <typeparam name="T">The type of the field.</typeparam>
        /// <param name="field">The backing field to update.</param>
        /// <param name="value">The value to commit.</param>
        /// <param name="propertyName">The name of the property, defaults to the caller member name based upon context.</param>
        /// <returns><c>true</c> when the property was updated; otherwise <c>false</c>.</returns>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName]string propertyName = null)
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
        /// Call this to indicate that the property changed (or to ask for it to be recalculated).
        /// </summary>
        /// <param name="caller">The caller/property name.</param>
        protected void OnPropertyChanged([CallerMemberName]string caller = null)
        {
          var changed = PropertyChanged;
          if (changed != null)
          {
            changed(this, new PropertyChangedEventArgs(caller));
          }
        }
      }

      /// <summary>
      /// Sets the value of a backing field.
      /// </summary>
      /// <typeparam name="T">The type of the field.</typeparam>
      /// <param name="field">The backing field to update.</param>
      /// <param name="value">The value to commit.</param>
      /// <param name="propertyName">The name of the property, defaults to the caller member name based upon context.</param>
      /// <returns><c>true</c> when the property was updated; otherwise <c>false</c>.</returns>
      protected bool SetProperty<T>(ref T field, T value, [CallerMemberName]string propertyName = null)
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
      /// Call this to indicate that the property changed (or to ask for it to be recalculated).
      /// </summary>
      /// <param name="caller">The caller/property name.</param>
      protected void OnPropertyChanged([CallerMemberName]string caller = null)
      {
        var changed = PropertyChanged;
        if (changed != null)
        {
          changed(this, new PropertyChangedEventArgs(caller));
        }
      }
    }

    /// <summary>
    /// Gets a live list of the CAN bus metric data, for binding purposes.
    /// </summary>
    public List<CANBusPeriodicMetrics> CANMetricData
    {
      get
      {
        return canBusPeriodicMetrics;
      }
    }

    /// <summary>
    /// Stores a value representing a (cached/authenticated) reference to the client used to communicate with VSG via XAPI.
    /// </summary>
    private XAPIClient vsgClient;

    /// <summary>
    /// Stores a collection of created CAN bus periodic metric containers.
    /// </summary>
    private List<CANBusPeriodicMetrics> canBusPeriodicMetrics;

    /// <summary>
    /// Gets an array of bus identities, for use when indicating which bus a module is programming tasks are for.
    /// </summary>
    public List<SystemReprogrammingBus> SystemReprogrammingAvailableCANBuses { get; set; }

    /// <summary>
    /// Gets a copy of the list of current module programming operations.
    /// </summary>
    public List<ModuleProgrammingState> SystemReprogrammingCurrentOperations
    {
      get
      {
        // A copy is returned so the view enumerates a snapshot while timer and client threads
        // change the underlying list.
        return new List<ModuleProgrammingState>(systemReprogrammingCurrentOperations);
      }
    }

    /// <summary>
    /// Gets a copy of the list of pending module programming operations.
    /// </summary>
    public List<ModuleProgrammingState> SystemReprogrammingPendingOperations
    {
      get
      {
        return new List<ModuleProgrammingState>(systemReprogrammingPendingOperations);
      }
    }

    /// <summary>
    /// Gets a copy of the list of programming operations which are currently available.
    /// </summary>
    public List<SystemMapData.Module> SystemReprogrammingAvailableOperations
    {
      get
      {
        return new List<SystemMapData.Module>(systemReprogrammingAvailableOperations);
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether or not the reprogramming popup should show the CAN bus selection information.
    /// </summary>
    public bool ShowReprogrammingPopupCANBusSelection { get; set; }

    /// <summary>
    /// Stores a value representing a (UI) time keeping tracker for module reprogramming.
    /// </summary>
    private Stopwatch systemProgrammingStatusTime;

    /// <summary>
    /// Stores a value representing communication timer limits during programming.
    /// </summary>
    private Timer systemProgrammingStatusTimer;

    /// <summary>
    /// Stores a list of current system (module) programming operations.
    /// </summary>
    private List<ModuleProgrammingState> systemReprogrammingCurrentOperations;

    /// <summary>
    /// Stores a list of pending system (module) programming operations.
    /// </summary>
    private List<ModuleProgrammingState> systemReprogrammingPendingOperations;

    /// <summary>
    /// Stores a collection of modules which are currently available for reprogramming.
    /// </summary>
    private List<SystemMapData.Module> systemReprogrammingAvailableOperations;

    /// <summary>
    /// Stores a collection of programming operations which just completed (or have not yet timed out) successfully.
    /// </summary>
    private List<ModuleProgrammingState> successList;

    /// <summary>
    /// Stores a collection of programming operations which just completed (or have not yet timed out) in a failed state.
    /// </summary>
    private List<ModuleProgrammingState> failList;

    /// <summary>
    /// Initializes the system programming state vector trackers.
    /// </summary>
    private void InitSystemProgrammingTracking()
    {
      ShowReprogrammingPopupCANBusSelection = false;

      systemProgrammingStatusTime = new Stopwatch();
      systemProgrammingStatusTime.Start();
      systemProgrammingStatusTimer = new Timer();
      systemProgrammingStatusTimer.Interval = 2000;
      systemProgrammingStatusTimer.Elapsed += OnSystemProgrammingStatusTimerTick;
      systemProgrammingStatusTimer.Start();

      vsgClient.RegisterInterest(XAPIInterestedIn.PendingModuleProgrammingOperations);
      vsgClient.PendingModuleProgrammingOperationsReceived += OnPendingModuleProgrammingOperationsReceived;
      systemReprogrammingCurrentOperations = new List<ModuleProgrammingState>();
      systemReprogrammingPendingOperations = new List<ModuleProgrammingState>();
      SystemReprogrammingAvailableCANBuses = new List<SystemReprogrammingBus>();
      systemReprogrammingAvailableOperations = new List<SystemMapData.Module>();
      successList = new List<ModuleProgrammingState>();
      failList = new List<ModuleProgrammingState>();
    }

    /// <summary>
    /// Called when the system programming status timer ticks.
    /// </summary>
    /// <param name="sender">The object which trigged the event.</param>
    /// <param name="e">Additional event information.</param>
    private void OnSystemProgrammingStatusTimerTick(object sender, ElapsedEventArgs e)
    {
      // System.Timers.Timer raises Elapsed on a thread-pool thread. Stopping here and restarting
      // at the end keeps passes from overlapping, so the effective period is 2 seconds plus the
      // time spent in this method.
      systemProgrammingStatusTimer.Stop();

      lock (systemReprogrammingCurrentOperations)
      {
        List<ModuleProgrammingState> timedOut = new List<ModuleProgrammingState>();
        foreach (ModuleProgrammingState state in systemReprogrammingCurrentOperations)
        {
          if (state.State == ModuleOperationState.ProgrammingCompleted
           || state.State == ModuleOperationState.ProgrammingError)
          {
            // LastUpdated and ElapsedMilliseconds both come from the stopwatch started in
            // InitSystemProgrammingTracking, so both are milliseconds since tracking began. For
            // example, an operation that finished at 10000 leaves on the first tick after 13000.
            // With the 2 second interval, it lingers for between 3 and about 5 seconds.
            if (systemProgrammingStatusTime.ElapsedMilliseconds > (state.LastUpdated + 3000))
            {
              // Remove after 3 seconds, since we've Completed or Failed.
              timedOut.Add(state);
              // The outcome is recorded in successList or failList so the map node keeps its
              // complete or failed colour after the entry leaves the current operations list.
              if (state.State == ModuleOperationState.ProgrammingCompleted)
              {
                if (!successList.Contains(state))
                {
                  successList.Add(state);
                }
              }
              else
              {
                if (!failList.Contains(state))
                {
                  failList.Add(state);
                }
              }
            }
          }
          else
          {
            // Every state other than Complete or Failed, including Unknown and InProgress, counts
            // as stale after 30 seconds without an update.
            if (systemProgrammingStatusTime.ElapsedMilliseconds > (state.LastUpdated + 30000))
            {
              // Remove after 30 seconds, since something went wrong.  This prevents only partially
              // updated operations from lingering around.  Furthermore, dismissing an operation (i.e.,
              // the operation was canceled) will leave the list in a clean state.
              timedOut.Add(state);
            }
          }
        }

        foreach (ModuleProgrammingState timeOutItem in timedOut)
        {
          systemReprogrammingCurrentOperations.Remove(timeOutItem);
        }
      }

      OnPropertyChanged("SystemReprogrammingCurrentOperations");

      // Locks in this method nest in the order available operations, then systemModules, then
      // pending operations. Any other code that takes more than one of these must keep the same
      // order.
      lock (systemReprogrammingAvailableOperations)
      {
        // The list is rebuilt from scratch on each tick. A module drops out once its operation
        // state leaves Unknown, once it loses CanReprogram, or once it appears in the pending
        // list.
        systemReprogrammingAvailableOperations.Clear();
        lock (systemModules)
        {
          foreach (SystemMapData map in systemModules)
          {
            foreach (SystemMapData.Module module in map.Modules.Where(x => x.CanReprogram == true))
            {
              if (module.OperationState == ModuleOperationState.Unknown)
              {
                lock (systemReprogrammingPendingOperations)
                {
                  ModuleProgrammingState alreadyInList = systemReprogrammingPendingOperations.FirstOrDefault(x => x.Address == module.Address && x.Bus == module.BusId);
                  bool successAlreadyNotified = successList.FirstOrDefault(x => x.Address == module.Address && x.Bus == module.BusId) != null;
                  bool failAlreadyNotified = failList.FirstOrDefault(x => x.Address == module.Address && x.Bus == module.BusId) != null;
                  // A module in the pending list is being updated by another client, so it is
                  // neither recoloured nor offered here.
                  if (alreadyInList == null)
                  {
                    // Only consider those which are not "currently" updating.
                    UpdateModuleStatus(module, successAlreadyNotified, failAlreadyNotified);
                    systemReprogrammingAvailableOperations.Add(module);
                  }
                }
              }
            }
          }
        }
      }

      OnPropertyChanged("SelectedSystemModule");
      OnPropertyChanged("SystemReprogrammingAvailableOperations");
      systemProgrammingStatusTimer.Start();
    }

    /// <summary>
    /// Called when the driver suite PendingModuleProgrammingOperationsReceived event has occurred.  This happens when the operator starts the
    /// client software (or this server application) and another client instance is currently performing module programming operations.
    /// </summary>
    /// <param name="pending">The pending module programming operations.</param>
    private void OnPendingModuleProgrammingOperationsReceived(List<PendingModuleProgrammingOperation> pending)
    {
      lock (systemReprogrammingPendingOperations)
      {
        // Each report replaces the whole list, so an operation missing from the latest report
        // disappears from the pending list.
        systemReprogrammingPendingOperations.Clear();
        foreach (PendingModuleProgrammingOperation module in pending)
        {
          var mod = new ModuleProgrammingState(module.Address, module.Bus, systemProgrammingStatusTime.ElapsedMilliseconds);
          // The title is looked up only when the bus is already mapped; otherwise ModuleTitle is
          // left null.
          SystemMapData data = systemModules.FirstOrDefault(x => x.BusId == module.Bus);
          if (data != null)
          {
            mod.ModuleTitle = data.GetModuleTitle(module.Address, module.Bus);
          }

          // Do the same for any module which is in the success/fail local list.
          ModuleProgrammingState itemSuccess = successList.FirstOrDefault(x => x.Address == module.Address && x.Bus == module.Bus);
          ModuleProgrammingState itemFail = failList.FirstOrDefault(x => x.Address == module.Address && x.Bus == module.Bus);
          // Another client now owns this module, so this client's earlier outcome is dropped. When
          // the pending operation ends, the node returns to the neutral colours instead of showing
          // that old result.
          if (itemSuccess != null)
          {
            successList.Remove(itemSuccess);
          }

          if (itemFail != null)
          {
            failList.Remove(itemFail);
          }

          systemReprogrammingPendingOperations.Add(mod);
        }
      }

      OnPropertyChanged("SystemReprogrammingPendingOperations");
    }

    /// <summary>
    /// Clears the notification (state) lists for success/fail operation notifications.
    /// </summary>
    private void clearSuccessFailLists()
    {
      successList.Clear();
      failList.Clear();
    }

    /// <summary>
    /// Updates the processing state and status of a system (module) programming operation.
    /// </summary>
    /// <param name="address">The module address to update.</param>
    /// <param name="bus">The bus on which the module resides.</param>
    /// <param name="name">The name of the module to reprogram (if known).</param>
    /// <param name="state">The module operation state.</param>
    /// <param name="percentageComplete">The percentage complete of the operation.</param>
    private void UpdateSystemProgrammingStatus(int address, TargetCANBus bus, string name, ModuleOperationState state, int percentageComplete)
    {
      lock (systemReprogrammingCurrentOperations)
      {
        // Entries are keyed by address and bus together, so the same address on two buses is
        // tracked as two operations.
        ModuleProgrammingState item = systemReprogrammingCurrentOperations.FirstOrDefault(x => x.Address == address && x.Bus == bus);
        if (item == null)
        {
          item = new ModuleProgrammingState(address, bus, systemProgrammingStatusTime.ElapsedMilliseconds)
          {
            ModuleTitle = name,
            State = state,
            OperationPercentageComplete = percentageComplete,
          };

          systemReprogrammingCurrentOperations.Add(item);

          // ...and clear success/fail if there is any.
          ModuleProgrammingState itemSuccess = successList.FirstOrDefault(x => x.Address == item.Address && x.Bus == item.Bus);
          ModuleProgrammingState itemFail = failList.FirstOrDefault(x => x.Address == item.Address && x.Bus == item.Bus);
          // List.Remove changes nothing and returns false for a null or absent item, so no check
          // is needed when no earlier outcome exists.
          successList.Remove(itemSuccess);
          failList.Remove(itemFail);
        }
        else
        {
          if (state != ModuleOperationState.Unknown)
          {
            // Refreshing LastUpdated restarts the 3 or 30 second expiry applied in the status
            // timer tick.
            item.Update(percentageComplete, state, systemProgrammingStatusTime.ElapsedMilliseconds);
          }
          else
          {
            // Cancellation should not emit a state change/update.
            systemReprogrammingCurrentOperations.Remove(item);
          }
        }
      }

      OnPropertyChanged("SystemReprogrammingCurrentOperations");
    }

    /// <summary>
    /// Performs the reprogram all on bus process, which brings up a dialog asking the operator to select a CAN bus to program.
    /// </summary>
    private void ReprogramAllOnBusSelectDo()
    {
      // The command toggles, so a second invocation while the bus selection is shown hides it.
      if (!ShowReprogrammingPopupCANBusSelection)
      {
        lock (systemModules)
        {
          SystemReprogrammingAvailableCANBuses = new List<SystemReprogrammingBus>();
          // Buses are listed in BusId order, and only when at least one of their modules has
          // CanReprogram set.
          foreach (SystemMapData map in systemModules.OrderBy(x => x.BusId))
          {
            bool busHasApplicableModules = false;
            foreach (SystemMapData.Module module in map.Modules)
            {
              if (module.CanReprogram)
              {
                busHasApplicableModules = true;
                break;
              }
            }

            if (busHasApplicableModules)
            {
              SystemReprogrammingAvailableCANBuses.Add(new SystemReprogrammingBus()
              {
                BusId = map.BusId,
                BusText = map.BusIdString,
              });
            }
          }
        }

        // With no eligible bus, the selection stays hidden and only a notice is shown.
        if (SystemReprogrammingAvailableCANBuses.Count == 0)
        {
          PMsgBox.Show("There are no modules available for update.", "No Modules", PMsgBox.Icon.Information, PMsgBox.Buttons.OKCancel);
        }
        else
        {
          ShowReprogrammingPopupCANBusSelection = true;
        }

        OnPropertyChanged("SystemReprogrammingAvailableCANBuses");
      }
      else
      {
        ShowReprogrammingPopupCANBusSelection = false;
      }

      OnPropertyChanged("ShowReprogrammingPopupCANBusSelection");
    }

    /// <summary>
    /// Performs the reprogram all on bus action, with the given bus identity.
    /// </summary>
    /// <param name="param">The CAN bus identity to address.</param>
    private void ReprogramAllOnBusDo(object param)
    {
      // A parameter that is not a TargetCANBus is ignored, and the selection stays open.
      if (param is TargetCANBus)
      {
        TargetCANBus bus = (TargetCANBus)param;
        int busNum = Utils.TargetCANBusToBusNum(bus);

        List<BasicModuleData> reprogramList = new List<BasicModuleData>();
        // The module list is copied under the lock and the modal dialogs run after the lock is
        // released, so the status timer is not blocked while the operator reads the prompt.
        lock (systemModules)
        {
          SystemMapData map = systemModules.FirstOrDefault(x => x.BusId == bus);
          if (map != null)
          {
            map.Modules.Where(x => x.CanReprogram).ToList().ForEach(y =>
            {
              reprogramList.Add(new BasicModuleData()
              {
                Address = y.Address,
                BusId = y.BusId,
                DisplayName = y.ModuleTitle,
              });
            });
          }
        }

        StringBuilder sb = new StringBuilder();
        foreach (BasicModuleData module in reprogramList)
        {
          // Addresses are shown as two-digit hex; for example, address 11 gives "0x0B".
          sb.AppendLine(module.DisplayName + " (0x" + module.Address.ToString("X2") + " on CAN " + busNum + ")");
        }

        if (PMsgBox.Show("All eligible modules on CAN " + busNum + " will be updated:\n\n" + sb.ToString() + "\nDuring this time, modules will be unavailable for some period. You should ensure that the system is in a safe state prior to continuing. Are you sure you wish to continue?", "Update Modules", PMsgBox.Icon.Warning, PMsgBox.Buttons.YesNo) == PMsgBox.DialogResult.Yes)
        {
          if (PMsgBox.Show("Module update is about to commence. Please do not turn off the power whilst the update is in progress. Doing so may render the module inoperable.", "Update Starting", PMsgBox.Icon.Information, PMsgBox.Buttons.OKCancel) == PMsgBox.DialogResult.OK)
          {
            reprogramList.ForEach(x =>
            {
              vsgClient?.RequestModuleReprogram((int)x.Address, x.BusId);
            });
          }
        }

        // The selection is closed whether or not the operator confirmed.
        ShowReprogrammingPopupCANBusSelection = false;
        OnPropertyChanged("ShowReprogrammingPopupCANBusSelection");
      }
    }

    /// <summary>
    /// Requests an update of every module with CanReprogram set across all buses, after the
    /// operator confirms. When there are none, it only shows a notice.
    /// </summary>
    private void ReprogramAllDo()
    {
      // The per-bus selection is closed first so it is not left open behind the dialogs.
      ShowReprogrammingPopupCANBusSelection = false;
      OnPropertyChanged("ShowReprogrammingPopupCANBusSelection");

      List<BasicModuleData> reprogramList = new List<BasicModuleData>();
      lock (systemModules)
      {
        foreach (var map in systemModules)
        {
          map.Modules.Where(x => x.CanReprogram).ToList().ForEach(y =>
          {
            reprogramList.Add(new BasicModuleData()
            {
              Address = y.Address,
              BusId = y.BusId,
              DisplayName = y.ModuleTitle,
            });
          });
        }
      }

      if (reprogramList.Count == 0)
      {
        PMsgBox.Show("There are no modules available for update.", "No Modules", PMsgBox.Icon.Information, PMsgBox.Buttons.OKCancel);
        return;
      }

      StringBuilder sb = new StringBuilder();
      foreach (BasicModuleData module in reprogramList)
      {
        sb.AppendLine(module.DisplayName + " (0x" + module.Address.ToString("X2") + " on CAN " + Utils.TargetCANBusToBusNum(module.BusId) + ")");
      }

      if (PMsgBox.Show("All eligible modules will be updated:\n\n" + sb.ToString() + "\nDuring this time, modules will be unavailable for some period. You should ensure that the system is in a safe state prior to continuing. Are you sure you wish to continue?", "Update Modules", PMsgBox.Icon.Warning, PMsgBox.Buttons.YesNo) == PMsgBox.DialogResult.Yes)
      {
        if (PMsgBox.Show("Module update is about to commence. Please do not turn off the power whilst the update is in progress. Doing so may render the module inoperable.", "Update Starting", PMsgBox.Icon.Information, PMsgBox.Buttons.OKCancel) == PMsgBox.DialogResult.OK)
        {
          reprogramList.ForEach(x =>
          {
            vsgClient?.RequestModuleReprogram((int)x.Address, x.BusId);
          });
        }
      }
    }

    public ICommand ReprogramAllOnBus
    {
      get
      {
        if (reprogramAllOnBus == null)
        {
          reprogramAllOnBus = new RelayCommand(param => ReprogramAllOnBusDo(param), param => true);
        }

        return reprogramAllOnBus;
      }
    }

    private ICommand reprogramAllOnBus;

    public ICommand ReprogramAllOnBusSelect
    {
      get
      {
        if (reprogramAllOnBusSelect == null)
        {
          reprogramAllOnBusSelect = new RelayCommand(param => ReprogramAllOnBusSelectDo(), param => true);
        }

        return reprogramAllOnBusSelect;
      }
    }

    private ICommand reprogramAllOnBusSelect;

    public ICommand ReprogramAll
    {
      get
      {
        if (reprogramAll == null)
        {
          reprogramAll = new RelayCommand(param => ReprogramAllDo(), param => true);
        }

        return reprogramAll;
      }
    }

    private ICommand reprogramAll;

    /// <summary>
    /// Updates the module status indicator and label colours.
    /// </summary>
    /// <param name="module">The module to update.</param>
    /// <param name="success">Indicates if the module update succeeded.</param>
    /// <param name="fail">Indicates if the module update failed.</param>
    private void UpdateModuleStatus(SystemMapData.Module module, bool success, bool fail)
    {
      if (success == true)
      {
        // Success is checked first, so a module found in both lists shows as complete.
        module.NodeColour = Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioGreenOkay" }) as SolidColorBrush;
        module.InformationScreenNodeColour = module.NodeColour;
        module.ModuleOperationStatusString = "System Update: Complete";
        module.moduleStatusVisibility = Visibility.Visible;
      }
      else if (fail == true)
      {
        module.NodeColour = Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioRedAlert" }) as SolidColorBrush;
        module.InformationScreenNodeColour = module.NodeColour;
        module.ModuleOperationStatusString = "System Update: Failed";
        module.moduleStatusVisibility = Visibility.Visible;
      }
      else
      {
        // Neutral colours. The status string is left unchanged and only hidden.
        module.NodeColour = Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioBlack" }) as SolidColorBrush;
        module.InformationScreenNodeColour = Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SystemMapNodeBlocktyleColour" }) as SolidColorBrush;
        module.moduleStatusVisibility = Visibility.Collapsed;
      }
    }

    /// <summary>
    /// Stores the current system map state.
    /// </summary>
    private SystemMapState mapState;

    /// <summary>
    /// Stores the timer which limits how long a system map request may take.
    /// </summary>
    private Timer liveDataTimer;

    /// <summary>
    /// Gets a value indicating whether or not the system map should be shown.
    /// </summary>
    public bool ShowSystemMap
    {
      get
      {
        return mapState == SystemMapState.Valid;
      }
    }

    /// <summary>
    /// Gets a value indicating whether or not the system map ifnormation panel should be shown.
    /// </summary>
    public bool ShowSystemMapInfoOverlay
    {
      get
      {
        return mapState != SystemMapState.Valid;
      }
    }

    /// <summary>
    /// Gets the system map information text.
    /// </summary>
    public string SystemMapInfoText
    {
      get
      {
        switch (mapState)
        {
          case SystemMapState.Initial:
            return "Request the system map data using the toolbar button to begin.";
          case SystemMapState.CachedRequested:
            return "Requesting cached system map data...";
          case SystemMapState.ProbeRequested:
            return "Requesting live system map data. This may take some time...";
          case SystemMapState.Valid:
            // In the Valid state the overlay is hidden and the map is shown, so no text is needed.
            return string.Empty;
          case SystemMapState.TimedOut:
            return "It was not possible to acquire the system map data at this time.";
          default:
            return "An unknown error occurred.";
        }
      }
    }

    private void UpdateSystemMapUI()
    {
      OnPropertyChanged("ShowSystemMapInfoOverlay");
      OnPropertyChanged("SystemMapInfoText");
      OnPropertyChanged("SystemModules");
      OnPropertyChanged("ShowSelectedModuleInfo");
      OnPropertyChanged("ShowSystemMap");
    }

    /// <summary>
    /// Stores a list of active system modules.
    /// </summary>
    private List<SystemMapData> systemModules;

    /// <summary>
    /// Gets a list of system module "bus" data.
    /// </summary>
    public ObservableCollection<SystemMapData> SystemModules
    {
      get
      {
        // A new collection sorted by BusId is built on every read, so the view refreshes only when
        // SystemModules is raised.
        return new ObservableCollection<SystemMapData>(systemModules.OrderBy(x => x.BusId).ToList());
      }
    }

    /// <summary>
    /// Stores the currently selected system module.
    /// </summary>
    private SystemMapData.Module selectedSystemModule;

    /// <summary>
    /// Gets or sets the selected system module (ends up on the flyout overlay).
    /// </summary>
    public SystemMapData.Module SelectedSystemModule
    {
      set
      {
        // Clearing and notifying first makes the binding see a change even when the same module is
        // selected again, so the flyout refreshes.
        selectedSystemModule = null;
        OnPropertyChanged("SelectedSystemModule");

        // Only modules with CoreModuleType 0 become selected. Any other value, like null, leaves
        // the selection empty.
        if (value != null && value.CoreModuleType == 0)
        {
          selectedSystemModule = value;
        }

        OnPropertyChanged("SelectedSystemModule");
        OnPropertyChanged("ShowSelectedModuleInfo");
      }
      get
      {
        return selectedSystemModule;
      }
    }

    /// <summary>
    /// Gets a value indicating whether or not the selected module control overlay should be shown.
    /// </summary>
    public bool ShowSelectedModuleInfo
    {
      get
      {
        return selectedSystemModule != null;
      }
    }

    /// <summary>
    /// Performs the request system map action.
    /// </summary>
    private void RequestSystemMapDo()
    {
      // The cached request gets 2 seconds and the live probe 10 seconds before
      // OnLiveUpdateTimerTick marks the map TimedOut.
      liveDataTimer.Interval = 2000;
      liveDataTimer.Start();
      mapState = SystemMapState.CachedRequested;
      UpdateSystemMapUI();
      vsgClient.RequestCachedModuleIdentificationData();
    }

    /// <summary>
    /// Performs the probe/request live system map action.
    /// </summary>
    private void ProbeSystemMapDo()
    {
      liveDataTimer.Interval = 10000;
      liveDataTimer.Start();
      mapState = SystemMapState.ProbeRequested;

      // A probe discards the current map and the recorded success and fail outcomes, so the fresh
      // map starts with neutral node colours. A cached request keeps both.
      lock (systemModules)
      {
        systemModules.Clear();
      }

      clearSuccessFailLists();
      UpdateSystemMapUI();
      vsgClient.ProbeModuleIdentificationData();
    }

    /// <summary>
    /// Performs the export system map action.
    /// </summary>
    private void ExportSystemMapDo()
    {
    }

    /// <summary>
    /// Clears the selected module reference (if the info panel is not "pinned").
    /// </summary>
    internal void ClearSelectedModule()
    {
      // A pinned panel keeps its module until it is unpinned.
      if (!moduleInfoPinned)
      {
        SelectedSystemModule = null;
      }
    }

    /// <summary>
    /// Called when the system map request timer ticks, indicating that the request has timed out.
    /// </summary>
    /// <param name="sender">The object which sent the event.</param>
    /// <param name="e">Additional timer event handling information.</param>
    private void OnLiveUpdateTimerTick(object sender, ElapsedEventArgs e)
    {
      // The timer repeats by default; stopping it means each request times out only once.
      liveDataTimer.Stop();
      mapState = SystemMapState.TimedOut;
      UpdateSystemMapUI();
    }

    /// <summary>
    /// Occurs when the system map module detail control has requested to programming on the
    /// indicated module.
    /// </summary>
    /// <param name="m">The module to reprogram.</param>
    private void OnModuleReprogramRequest(SystemMapData.Module m)
    {
      vsgClient?.RequestModuleReprogram((int)m.Address, m.BusId);
      OnPropertyChanged("SystemReprogrammingAvailableOperations");
    }

    /// <summary>
    /// Occures when the system map module detail control has requested a cancellation to the indicated module.
    /// </summary>
    /// <param name="m">The module to cancel.</param>
    private void OnModuleReprogramCancel(SystemMapData.Module m)
    {
      vsgClient?.CancelModuleReprogram((int)m.Address, m.BusId);
      OnPropertyChanged("SystemReprogrammingAvailableOperations");
    }

    /// <summary>
    /// Occures when the system reprogramming state control has requested a cancellation to the indicated module.
    /// </summary>
    /// <param name="state">The module programming state to cancel.</param>
    private void OnModuleStateReprogramCancel(ModuleProgrammingState state)
    {
      vsgClient?.CancelModuleReprogram(state.Address, state.Bus);
      OnPropertyChanged("SystemReprogrammingAvailableOperations");
    }

    /// <summary>
    /// Occurs when module identification data has been received.
    /// </summary>
    /// <param name="data">The module identification data.</param>
    private void OnModuleIdentificationDataReceived(List<ModuleIdentificationData> data)
    {
      // Stopped first so that a reply arriving in time does not also end in TimedOut.
      liveDataTimer.Stop();
      // The map is built on a worker task so the client's event thread is not held by the locking
      // and per-module updates. mapState becomes Valid even when the list is empty.
      Task.Factory.StartNew(() =>
      {
        mapState = SystemMapState.Valid;

        foreach (ModuleIdentificationData d in data)
        {
          lock (systemModules)
          {
            // There is one SystemMapData per bus, created the first time a module on that bus is
            // reported. Later reports merge into it through UpdateModules.
            SystemMapData map = systemModules.FirstOrDefault(x => x.BusId == d.J1939Fields.BusId);
            if (map == null)
            {
              map = new SystemMapData();
              map.BusId = d.J1939Fields.BusId;
              systemModules.Add(map);
            }

            map.UpdateModules(d);
          }
        }

        UpdateSystemMapUI();
        // The missing-module summary is requested only after the identification data has been
        // applied, so its reply lands in maps that already hold the reported modules.
        vsgClient.GetMissingModuleSummaryData();
      });
    }

    /// <summary>
    /// A callback to handle receipt of the missing system module event sourced from the VSG system.
    /// </summary>
    /// <param name="missing">The supposedly missing system modules.</param>
    private void OnMissingModuleSummaryDataReceived(List<MissingSystemModule> missing)
    {
      foreach (MissingSystemModule m in missing)
      {
        lock (systemModules)
        {
          // A bus known only from the missing summary still gets its own map entry.
          SystemMapData map = systemModules.FirstOrDefault(x => x.BusId == m.Bus);
          if (map == null)
          {
            map = new SystemMapData();
            map.BusId = m.Bus;
            systemModules.Add(map);
          }

          map.UpdateMissingModules(m);
        }
      }

      UpdateSystemMapUI();
    }

    /// <summary>
    /// Occurs when the operation state of a module has changed.
    /// </summary>
    /// <param name="address">The module address.</param>
    /// <param name="busId">The bus on which the module resides.</param>
    /// <param name="state">The module operation state.</param>
    /// <param name="percentageComplete">The percentage complete of the operation.</param>
    private void OnModuleOperationStateChanged(int address, TargetCANBus busId, ModuleOperationState state, int percentageComplete)
    {
      string title = string.Empty;
      lock (systemModules)
      {
        SystemMapData map = systemModules.FirstOrDefault(x => x.BusId == busId);
        if (map != null)
        {
          map.UpdateModuleOperationState(address, busId, state, percentageComplete);
          title = map.GetModuleTitle(address, busId);
        }
      }

      // This is called after the systemModules lock is released, so the two locks are never held
      // together here. If the bus is not mapped yet, the entry gets an empty title.
      UpdateSystemProgrammingStatus(address, busId, title, state, percentageComplete);
    }

    /// <summary>
    /// Stores a value representing per-module update state information.
    /// </summary>
    public class ModuleProgrammingState : INotifyPropertyChanged
    {
      /// <summary>
      /// Gets or sets the module title.
      /// </summary>
      public string ModuleTitle { get; set; }

      /// <summary>
      /// Gets or sets the module operation state.
      /// </summary>
      public ModuleOperationState State;

      /// <summary>
      /// Gets or sets the module address.
      /// </summary>
      public int Address;

      /// <summary>
      /// Gets or sets the bus identity.
      /// </summary>
      public TargetCANBus Bus;

      /// <summary>
      /// Gets or sets the UI only property representing the bus identity as a string.
      /// </summary>
      public string BusIdString
      {
        get
        {
          return "CAN " + Utils.TargetCANBusToBusNum(Bus).ToString();
        }
      }

      /// <summary>
      /// Gets or sets the UI only property representing the module address as a user consumable string.
      /// </summary>
      public string AddressString
      {
        get
        {
          // X2 pads to at least two hex digits: 11 gives "0x0B" and 300 gives "0x12C".
          return "0x" + Address.ToString("X2");
        }
      }

      /// <summary>
      /// Gets or sets the UI didplayed bus and address.
      /// </summary>
      public string BusAddressString
      {
        get
        {
          return AddressString + " on " + BusIdString;
        }
      }

      /// <summary>
      /// Gets or sets a value representing the last queueudpate time.
      /// </summary>
      public long LastUpdated;

      /// <summary>
      /// Gets or sets the progress bar percentage value.
      /// </summary>
      public double OperationPercentageComplete { get; set; }

      /// <summary>
      /// Gets a value indicating the operational status of this update (i.e., visual display aid).
      /// </summary>
      public Brush OperationStatusColour
      {
        get
        {
          // None, Programming and ProgrammingCompleted show the okay colour. ProgrammingError, Unknown and any other
          // state show the alert colour.
          switch (State)
          {
            case ModuleOperationState.None:
            case ModuleOperationState.Programming:
            case ModuleOperationState.ProgrammingCompleted:
              return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioGreenOkay" }) as SolidColorBrush;
            default:
              return Application.Current.TryFindResource(new ComponentResourceKey() { ResourceId = "SeldelioRedAlert" }) as SolidColorBrush;
          }
        }
      }

      public delegate void ModuleReprogramOperationDelegate(ModuleProgrammingState m);

      public static event ModuleReprogramOperationDelegate ModuleReprogramCancel;

      /// <summary>
      /// Initializes a new instance of the <see cref="ModuleProgrammingState"/> class.
      /// </summary>
      /// <param name="address">The address of the module being updated.</param>
      /// <param name="bus">The (absolute) bus on which the module resides.</param>
      /// <param name="lastUpdated">The last updated time.</param>
      public ModuleProgrammingState(int address, TargetCANBus bus, long lastUpdated)
      {
        // A new entry starts as Unknown at 0% until its first state report.
        State = ModuleOperationState.Unknown;
        OperationPercentageComplete = 0;
        Address = address;
        Bus = bus;
        LastUpdated = lastUpdated;
      }

      /// <summary>
      /// Updates the module programming state.
      /// </summary>
      /// <param name="percentageComplete">The percentage complete of the operation associated with the module.</param>
      /// <param name="state">The module operation state.</param>
      /// <param name="lastUpdated">The last updated time.</param>
      public void Update(int percentageComplete, ModuleOperationState state, long lastUpdated)
      {
        OperationPercentageComplete = percentageComplete;
        State = state;
        LastUpdated = lastUpdated;
        // An empty property name tells WPF bindings that every property has changed, so colour and
        // progress refresh together.
        OnPropertyChanged(string.Empty);
      }

      /// <summary>
      /// Perform the cancel programming action.
      /// </summary>
      private void CancelProgrammingDo()
      {
        if (PMsgBox.Show("Are you sure you wish to cancel this operation? If you cancel an update which is in progress, the module may be left in an inoperable state.", "Cancel Update Operation", PMsgBox.Icon.Warning, PMsgBox.Buttons.YesNo) == PMsgBox.DialogResult.Yes)
        {
          // The event is static. The view model subscribes to it and forwards the cancel to the
          // client using this entry's address and bus.
          ModuleReprogramCancel?.Invoke(this);
        }
      }

      public ICommand CancelProgramming
      {
        get
        {
          if (cancelProgramming == null)
          {
            cancelProgramming = new RelayCommand(param => CancelProgrammingDo(), param => true);
          }

          return cancelProgramming;
        }
      }

      private ICommand cancelProgramming;

      /// <summary>
      /// Occurs when a property changes value.
      /// </summary>
      public event PropertyChangedEventHandler PropertyChanged;

      /// <summary>
      /// Sets the value of a backing field.
      /// </summary>
      /// <typeparam name="T">The type of the field.</typeparam>
      /// <param name="field">The backing field to update.</param>
      /// <param name="value">The value to commit.</param>
      /// <param name="propertyName">The name of the property, defaults to the caller member name based upon context.</param>
      /// <returns><c>true</c> when the property was updated; otherwise <c>false</c>.</returns>
      protected bool SetProperty<T>(ref T field, T value, [CallerMemberName]string propertyName = null)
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
      /// Call this to indicate that the property changed (or to ask for it to be recalculated).
      /// </summary>
      /// <param name="caller">The caller/property name.</param>
      protected void OnPropertyChanged([CallerMemberName]string caller = null)
      {
        var changed = PropertyChanged;
        if (changed != null)
        {
          changed(this, new PropertyChangedEventArgs(caller));
        }
      }
    }

    /// <summary>
    /// Stores a value representing the a CAN bus (for system module reprogramming purposes).
    /// </summary>
    public class SystemReprogrammingBus
    {
      /// <summary>
      /// Gets or sets the bus text.
      /// </summary>
      public string BusText { get; set; }

      /// <summary>
      /// Gets or sets the bus identity.
      /// </summary>
      public TargetCANBus BusId { get; set; }
    }

    /// <summary>
    /// Stores module identifiers (for reprogrammign purposes).  Used by the reprogram all functions
    /// to cleanly present the list of modules which will be updated.
    /// </summary>
    private struct BasicModuleData
    {
      /// <summary>
      /// Module CAN address.
      /// </summary>
      public byte Address;

      /// <summary>
      /// Module CAN bus identifier.
      /// </summary>
      public TargetCANBus BusId;

      /// <summary>
      /// The UI displayable name.
      /// </summary>
      public string DisplayName;
    }

    /// <summary>
    /// Stores a value indicating whether the module update flyout panel (tooltip) is "pinned" open.
    /// </summary>
    private bool moduleInfoPinned;

    /// <summary>
    /// Gets or sets a value indicating if module information should be pinned or not.
    /// </summary>
    public bool ModuleInformationPinLeave
    {
      // This is always the inverse of ModuleInformationPinStay. ModifyModuleInformationPinState
      // raises both so paired controls stay opposite.
      get
      {
        return !moduleInfoPinned;
      }
    }

    /// <summary>
    /// Gets a value indicating if module information should be pinned or not.
    /// </summary>
    public bool ModuleInformationPinStay
    {
      get
      {
        return moduleInfoPinned;
      }
    }

    private void ModifyModuleInformationPinState(bool pinned)
    {
      moduleInfoPinned = pinned;
      OnPropertyChanged("ModuleInformationPinStay");
      OnPropertyChanged("ModuleInformationPinLeave");
    }

    /// <summary>
    /// Occurs when the module information pin command is executed UI wise.
    /// </summary>
    private void SelectedModuleInfoPinDo()
    {
      ModifyModuleInformationPinState(!moduleInfoPinned);
    }

    public ICommand SelectedModuleInfoPin
    {
      get
      {
        if (selectedModuleInfoPin == null)
        {
          selectedModuleInfoPin = new RelayCommand(param => SelectedModuleInfoPinDo(), param => true);
        }

        return selectedModuleInfoPin;
      }
    }

    private ICommand selectedModuleInfoPin;
    private bool reprogrammingPopupVisible;

    public ICommand RequestSystemMap
    {
      get
      {
        if (requestSystemMap == null)
        {
          requestSystemMap = new RelayCommand(param => RequestSystemMapDo(), param => true);
        }

        return requestSystemMap;
      }
    }

    private ICommand requestSystemMap;

    public ICommand ProbeSystemMap
    {
      get
      {
        if (probeSystemMap == null)
        {
          probeSystemMap = new RelayCommand(param => ProbeSystemMapDo(), param => true);
        }

        return probeSystemMap;
      }
    }

    private ICommand probeSystemMap;

    public ICommand ExportSystemMap
    {
      get
      {
        if (exportSystemMap == null)
        {
          exportSystemMap = new RelayCommand(param => ExportSystemMapDo(), param => true);
        }

        return exportSystemMap;
      }
    }

    private ICommand exportSystemMap;

    public bool ReprogrammingPopupVisible
    {
      get
      {
        return reprogrammingPopupVisible;
      }
    }

    private void ShowReprogrammingPopupDo()
    {
      // The popup opens on its main view rather than on the bus selection.
      ShowReprogrammingPopupCANBusSelection = false;
      reprogrammingPopupVisible = true;
      OnPropertyChanged("ReprogrammingPopupVisible");
      OnPropertyChanged("ShowReprogrammingPopupCANBusSelection");
    }

    public ICommand ShowReprogrammingPopup
    {
      get
      {
        if (showReprogrammingPopup == null)
        {
          showReprogrammingPopup = new RelayCommand(param => ShowReprogrammingPopupDo(), param => true);
        }

        return showReprogrammingPopup;
      }
    }

    private ICommand showReprogrammingPopup;

    private void CloseReprogrammingPopupDo()
    {
      reprogrammingPopupVisible = false;
      OnPropertyChanged("ReprogrammingPopupVisible");
    }

    /// <summary>
    /// Cancels the reprogram popup.
    /// </summary>
    /// <param name="isInternal">Indicates if the call to cancel originates from within.</param>
    public void CancelReprogrammingPopup(bool isInternal = false)
    {
      CloseReprogrammingPopupDo();
    }

    public ICommand CloseReprogrammingPopup
    {
      get
      {
        if (closeReprogrammingPopup == null)
        {
          closeReprogrammingPopup = new RelayCommand(param => CloseReprogrammingPopupDo(), param => true);
        }

        return closeReprogrammingPopup;
      }
    }

    private ICommand closeReprogrammingPopup;

    /// <summary>
    /// Occurs when a property changes value.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Sets the value of a backing field.
    /// </summary>
    /// <typeparam name="T">The type of the field.</typeparam>
    /// <param name="field">The backing field to update.</param>
    /// <param name="value">The value to commit.</param>
    /// <param name="propertyName">The name of the property, defaults to the caller member name based upon context.</param>
    /// <returns><c>true</c> when the property was updated; otherwise <c>false</c>.</returns>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName]string propertyName = null)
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
    /// Call this to indicate that the property changed (or to ask for it to be recalculated).
    /// </summary>
    /// <param name="caller">The caller/property name.</param>
    protected void OnPropertyChanged([CallerMemberName]string caller = null)
    {
      var changed = PropertyChanged;
      if (changed != null)
      {
        changed(this, new PropertyChangedEventArgs(caller));
      }
    }

    /// <summary>
    /// Stores a value indicating if the system map and system module update functionality is enabled.
    /// </summary>
    public bool IsSystemMapEnabled { get; set; }

    /// <summary>
    /// Stores a value indicating if system module update functionality is enabled.
    /// </summary>
    public bool IsSystemModuleUpdateEnabled { get; set; }

    /// <summary>
    /// Updates the feature states.
    /// </summary>
    /// <param name="summary">The variant feature summary object.</param>
    public void UpdateFeatureStates(SummaryData summary)
    {
      // Both flags are reset first, so a feature missing from the summary leaves its function
      // disabled.
      IsSystemMapEnabled = false;
      IsSystemModuleUpdateEnabled = false;

      SummaryData.SummaryItem systemMapItem = summary.Items.FirstOrDefault(x => x.Feature == FeatureType.ModuleManagement);
      if (systemMapItem != null)
      {
        IsSystemMapEnabled = systemMapItem.Enabled;
      }

      systemMapItem = summary.Items.FirstOrDefault(x => x.Feature == FeatureType.SystemModuleUpdate);
      if (systemMapItem != null)
      {
        IsSystemModuleUpdateEnabled = systemMapItem.Enabled;
      }

      // Raise changed events so that any user controls get notified.
      OnPropertyChanged("IsSystemMapEnabled");
      OnPropertyChanged("IsSystemModuleUpdateEnabled");
    }

    private List<CANBusMetric> canBusMetrics;

    /// <summary>
    /// Performs a periodic metric update.
    /// </summary>
    /// <param name="sender">The object which sent the event.</param>
    /// <param name="e">Additional timer event handling information.</param>
    private void PeriodicUpdate(object sender, EventArgs e)
    {
      canBusMetrics = vsgClient.GetCANBusMetrics();

      foreach (CANBusMetric metric in canBusMetrics)
      {
        // Metrics that have no resolved bus are skipped.
        if (metric.Bus == TargetCANBus.Unknown)
        {
          continue;
        }

        // A bus gets its chart container the first time it reports and keeps it afterwards. A bus
        // that stops reporting is not removed and keeps showing its last values.
        if (canBusPeriodicMetrics.Count(x => x.Bus == metric.Bus) == 0)
        {
          canBusPeriodicMetrics.Add(new CANBusPeriodicMetrics()
          {
            Bus = metric.Bus
          });
        }

        CANBusPeriodicMetrics periodic = canBusPeriodicMetrics.FirstOrDefault(x => x.Bus == metric.Bus);
        if (periodic != null)
        {
          periodic.UpdateMetrics(metric.BusLoad, metric.MessagesPerSecond);
        }
      }

      OnPropertyChanged("CANMetricData");
    }

    /// <summary>
    /// The (CAN) metric update timer.
    /// </summary>
    private Timer periodicUpdateTimer;

    /// <summary>
    /// Handles target connection/disconnection, close down any Module Programming Operations UI as required.
    /// </summary>
    /// <param name="connected">Connection status.</param>
    /// <param name="info">Target info.</param>
    /// <param name="mode">Target connection mode.</param>
    public void UpdateTargetInfo(bool connected, TargetInfo info, TargetConnectionMode mode)
    {
      // Only a disconnect is handled. On connect, the map stays in Initial until the operator
      // requests it.
      if (!connected)
      {
        CancelReprogrammingPopup(true);
        mapState = SystemMapState.Initial;
        // Set through the field, so no SelectedSystemModule notification is raised.
        // ShowSelectedModuleInfo is raised by UpdateSystemMapUI below.
        selectedSystemModule = null;
        lock (systemModules)
        {
          systemModules = new List<SystemMapData>();
        }

        lock (systemReprogrammingCurrentOperations)
        {
          systemReprogrammingCurrentOperations.Clear();
        }

        lock (systemReprogrammingPendingOperations)
        {
          systemReprogrammingPendingOperations.Clear();
        }

        OnPropertyChanged("SystemReprogrammingCurrentOperations");
        OnPropertyChanged("SystemReprogrammingPendingOperations");
        UpdateSystemMapUI();
      }
    }

    /// <summary>
    /// Enumerates current system map status.
    /// </summary>
    private enum SystemMapState
    {
      Initial,
      CachedRequested,
      ProbeRequested,
      Valid,
      TimedOut,
    }
  }
}
