/*
 * Holds the fault logging part of the configuration: the faults to log, engine-hours metadata and
 * what to do when the log is full. Each LoggableFault is identified by source address, CAN bus,
 * SPN and FMI. It reports edits through static events that all instances share, so one subscriber
 * hears about every fault and gets the fault itself as the argument. Its CAN log trigger depends
 * on the CAN logging ports in the shared data store, which are read again each time
 * CANLoggingEnabled is evaluated. Edit and delete requests reach the subscriber through cached
 * commands that raise FaultEdited or FaultDeleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Xml.Serialization;

using CANLoggingPortSettings = Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types.CANLoggingConfiguration.CANLoggingPortSettings;
using ConfigDataMgr = Seldelio.ZENDAVIK.Configuration.Tool.Data.DataManager;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    public class FaultLoggingConfiguration : INotifyPropertyChanged
    {
        /* ENUMS */

        public enum FaultLogFullAction
        {
            /// <summary>
            /// FaultLogFullActionLookup gives the display text for each of these two values.
            /// </summary>
            StopLogging, OverwriteOldest
        }

        /* PUBLIC FIELDS */

        public static readonly Dictionary<FaultLogFullAction, string> FaultLogFullActionLookup
            = new Dictionary<FaultLogFullAction, string>
            {
                { FaultLogFullAction.StopLogging, "Stop logging" },
                { FaultLogFullAction.OverwriteOldest, "Overwrite oldest logs" }
            };

        /// <summary>
        /// The constructor creates this list and ClearConfig empties it, so a constructed instance
        /// never has a null list unless code assigns one.
        /// </summary>
        public List<LoggableFault> Faults;
        public FaultMetadata Metadata;
        /// <summary>
        /// The constructor does not set this, so it starts as StopLogging, the enum's zero value.
        /// </summary>
        public FaultLogFullAction LogFullAction;

        /* CONSTRUCTORS */
        public FaultLoggingConfiguration()
        {
            Faults = new List<LoggableFault>();
            Metadata = new FaultMetadata();
        }

        /* PUBLIC METHODS */

        public void ClearConfig()
        {
            // Only the fault list is emptied; Metadata and LogFullAction keep their values.
            Faults.Clear();
        }

        public bool Contains(LoggableFault f)
        {
            // Matches on the four identifying fields only, the same key LoggableFault.Equals uses.
            // Debounce time, description, code and trigger are ignored, so an edited copy of a
            // stored fault still counts as contained.
            return Faults.Count(x =>
                x.SourceAddress == f.SourceAddress && x.SourceBus == f.SourceBus && x.SPN == f.SPN && x.FMI == f.FMI) > 0;
        }

        /* INTERFACE IMPLEMENTATION */
        public event PropertyChangedEventHandler PropertyChanged;

        /* HELPER METHODS */
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Returns false and raises nothing when the new value equals the old one under the
            // default comparer; otherwise it stores the value and raises PropertyChanged with the
            // calling property's name.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(caller));
        }

        /* INNER CLASSES */

        public class LoggableFault : INotifyPropertyChanged
        {
            /* DELEGATES */
            public delegate void PropertiesChangedDelegate(LoggableFault f);
            public delegate void ExternalOperationRequestDelegate(LoggableFault f);

            /* EVENTS */
            public static event PropertiesChangedDelegate CorePropertiesChanged;

            /// <summary>
            /// Static, so handlers receive edit requests from every fault; the EditFault command
            /// raises it with the instance that was asked.
            /// </summary>
            public static event ExternalOperationRequestDelegate FaultEdited;

            /// <summary>
            /// Static like FaultEdited; raised by the DeleteFault command with the fault to remove.
            /// </summary>
            public static event ExternalOperationRequestDelegate FaultDeleted;

            /* PRIVATE FIELDS */
            private int sourceAddress;
            private int sourceBus;
            private uint spn;
            private byte fmi;
            /// <summary>
            /// Set to 2500 in the constructor and replaced by the setter or UpdateFrom.
            /// </summary>
            private int debounceTime;

            /* PUBLIC PROPERTIES */
            public int SourceAddress
            {
                // The setters of the identifying fields and DebounceTime raise the static
                // CorePropertiesChanged, not the instance PropertyChanged, so instance listeners
                // see no change from them.
                get => sourceAddress; set
                {
                    sourceAddress = value;
                    CorePropertiesChanged?.Invoke(this);
                }
            }

            public int SourceBus
            {
                get => sourceBus;
                set
                {
                    sourceBus = value;
                    CorePropertiesChanged?.Invoke(this);
                    // Raised after sourceBus is stored, so bindings re-read CANLoggingEnabled
                    // against the new bus.
                    OnPropertyChanged(nameof(CANLoggingEnabled));
                    // A fault moved to a bus with no enabled logging port loses its trigger. For
                    // example, moving to bus 1 when only port 0 is enabled clears CANLogTrigger.
                    if (!CANLoggingEnabled)
                    {
                        CANLogTrigger = false;
                        OnPropertyChanged(nameof(CANLogTrigger));
                    }
                }
            }

            public string Description { get; set; }
            public string Code { get; set; }

            /// <summary>
            /// An auto-property that raises nothing when set, which is why the SourceBus setter
            /// raises the notice itself after clearing it.
            /// </summary>
            public bool CANLogTrigger { get; set; }

            public bool CANLoggingEnabled
            {
                get
                {
                    // Read from the shared data store on every get: true when at least one enabled
                    // port has an Id equal to SourceBus.
                    return ConfigDataMgr.DataStore.LoggingConfig.CANLoggingConfig.PortProperties.Count(
                        c => c.Enabled && c.Id == this.SourceBus) > 0;
                }
            }

            public uint SPN
            {
                get => spn;
                set
                {
                    spn = value;
                    CorePropertiesChanged?.Invoke(this);
                }
            }

            public byte FMI
            {
                get => fmi;
                set
                {
                    fmi = value;
                    CorePropertiesChanged?.Invoke(this);
                }
            }

            public int DebounceTime
            {
                get => debounceTime;
                set
                {
                    debounceTime = value;
                    CorePropertiesChanged?.Invoke(this);
                }
            }

            /* PUBLIC READ-ONLY PROPERTIES */

            [XmlIgnore]
            public string SourceSummaryText => "0x" + sourceAddress.ToString("X2") + " on CAN " + (sourceBus + 1);

            /* COMMANDS */
            private ICommand editFault;
            private ICommand deleteFault;


            /* CONSTRUCTORS */
            public LoggableFault()
            {
                // Default debounce for a new fault.
                debounceTime = 2500;
            }

            /* PUBLIC METHODS */
            public void UpdateFrom(LoggableFault f)
            {
                // Copies backing fields directly, so copying raises neither CorePropertiesChanged
                // nor PropertyChanged. All eight stored values are copied, including those outside
                // the identifying key.
                sourceAddress = f.sourceAddress;
                sourceBus = f.sourceBus;
                Description = f.Description;
                Code = f.Code;
                spn = f.spn;
                fmi = f.fmi;
                debounceTime = f.debounceTime;
                CANLogTrigger = f.CANLogTrigger;
            }

            public bool Equals(LoggableFault f)
            {
                // Same four-field key as FaultLoggingConfiguration.Contains.
                return sourceAddress == f.sourceAddress && sourceBus == f.sourceBus && spn == f.spn && fmi == f.fmi;
            }

            /* PRIVATE METHODS */
            private void EditDo()
            {
                FaultEdited?.Invoke(this);
            }

            public ICommand EditFault
            {
                get
                {
                    // Created on the first read and cached, so later reads return the same
                    // command; CanExecute always returns true.
                    if (editFault == null)
                    {
                        editFault = new RelayCommand(param => this.EditDo(),
                            param => true);
                    }
                    return editFault;
                }
            }

            private void DeleteFaultDo()
            {
                FaultDeleted?.Invoke(this);
            }

            public ICommand DeleteFault
            {
                get
                {
                    // Created once and cached like EditFault, and always executable.
                    if (deleteFault == null)
                    {
                        deleteFault = new RelayCommand(param => this.DeleteFaultDo(),
                            param => true);
                    }
                    return deleteFault;
                }
            }

            /* INTERFACE IMPLEMENTATION */
            public event PropertyChangedEventHandler PropertyChanged;

            /* HELPER METHODS */
            protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
            {
                if (EqualityComparer<T>.Default.Equals(field, value)) return false;
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }

            protected void OnPropertyChanged([CallerMemberName] string caller = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(caller));
            }

        }

        /// <summary>
        /// Its auto-properties raise no PropertyChanged when set; only the summary text is
        /// computed, on each read.
        /// </summary>
        public class FaultMetadata : INotifyPropertyChanged
        {
            /* PUBLIC READ-ONLY PROPERTIES */
            [XmlIgnore]
            public string EngineHoursSourceSummaryText => "0x" + EngineHoursSourceAddress.ToString("X2") + " on CAN " + (EngineHoursSourceBus + 1);

            /* PUBLIC PROPERTIES */

            public bool LogEngineHours { get; set; }
            /// <summary>
            /// With EngineHoursSourceAddress 0 and EngineHoursSourceBus 0, the summary reads "0x00
            /// on CAN 1", because the bus is stored zero-based and shown one-based.
            /// </summary>
            public int EngineHoursSourceAddress { get; set; }
            public int EngineHoursSourceBus { get; set; }
            public bool EngineHoursRequest { get; set; }


            public FaultMetadata()
            {
                LogEngineHours = false;
                EngineHoursSourceAddress = 0;
                EngineHoursSourceBus = 0;
                EngineHoursRequest = false;
            }


            /* INTERFACE IMPLEMENTATION */
            public event PropertyChangedEventHandler PropertyChanged;

            /* HELPER METHODS */
            protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
            {
                if (EqualityComparer<T>.Default.Equals(field, value)) return false;
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }

            protected void OnPropertyChanged([CallerMemberName] string caller = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(caller));
            }

        }
    }
}
