/*
 * Holds the CAN logging settings: an action for when the log is full, pre- and post-trigger
 * amounts, a continuous-logging flag and one settings object per CAN port. Each port's Enabled
 * setter reads the shared DataManager.DataStore before turning a port off. It looks at fault-log
 * triggers on that bus, at how many ports are still enabled and at the enabled DIN log triggers,
 * and it may ask the user to confirm. If the user declines, the port stays enabled.
 */
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.WPF.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    public class CANLoggingConfiguration : INotifyPropertyChanged
    {
        public enum CANLogFullAction
        {
            StopLogging = 0,
            OverwriteOldest
        }

        /// <summary>
        /// Maps each full-log action to the text shown for it, so both enum members need an entry
        /// here or a lookup by that action throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<CANLogFullAction, string> CANLogFullActionLookup = new Dictionary<CANLogFullAction, string>()
        {
            { CANLogFullAction.StopLogging, "Stop logging" },
            { CANLogFullAction.OverwriteOldest, "Overwrite oldest logs" }
        };

        /// <summary>
        /// A public field rather than a property, so changing it raises no PropertyChanged even
        /// though the class implements INotifyPropertyChanged.
        /// </summary>
        public CANLogFullAction LogFullAction;

        public List<CANLoggingPortSettings> PortProperties { get; set; }

        public CANLoggingConfiguration()
        {
            // Created here so ClearConfig and the LINQ counts in the port Enabled setter never
            // meet a null list on a freshly built object.
            PortProperties = new List<CANLoggingPortSettings>();
        }

        public int numPreTriggerMessages { get; set; }

        public int numPostTriggerSeconds { get; set; }

        public bool continuousCanLog { get; set; }

        public class CANLoggingPortSettings
        {
            /// <summary>
            /// Backing store for Enabled; the setter raises no change notification, so a UI bound
            /// to it is not told when a declined prompt leaves it true.
            /// </summary>
            private bool enabled;

            public int Id { get; set; }

            // The prompts are kept out of the Enabled setter so the setter runs where WPF does
            // not (the message box is only loaded when a prompt is shown).
            private bool ConfirmFaultLogTriggers()
            {
                // Id is zero-based, so port Id 0 is called CAN bus 1 in the prompt, matching
                // BusName.
                var result = PMsgBox.Show("CAN bus " + (Id + 1) + " has at least one CAN Log Trigger defined in the Fault Logging section. " +
                    "If CAN Logging is disabled, the CAN Log Triggers will not be operational. \nDo you wish to continue?",
                        "CAN Log Trigger Warning", PMsgBox.Icon.Warning, PMsgBox.Buttons.YesNo);
                return result == PMsgBox.DialogResult.Yes;
            }

            private bool ConfirmDINTriggers()
            {
                var result = PMsgBox.Show("If CAN Logging is disabled, the CAN Log DIN Triggers will not be operational. " +
                    "\nDo you wish to continue?",
                    "CAN Log Trigger Warning", PMsgBox.Icon.Warning, PMsgBox.Buttons.YesNo);
                return result == PMsgBox.DialogResult.Yes;
            }

            public bool Enabled
            {
                get => this.enabled;

                // Enabling is always accepted. Disabling checks up to two things in order: first
                // whether any fault has a CAN log trigger on this bus, then whether this is the
                // last enabled port while DIN log triggers are enabled. Only the first matching
                // case prompts, and a No answer leaves the field unchanged.
                set
                {
                    if (!value)
                    {
                        // If DataStore is null the whole chain yields a null count, and null > 0
                        // is false, so the code falls through and the port is disabled without a
                        // prompt.
                        if (DataManager.DataStore?.LoggingConfig.FaultLoggingConfig.Faults.Count(f => f.CANLogTrigger && f.SourceBus == Id) > 0)
                        {
                            if (ConfirmFaultLogTriggers())
                            {
                                this.enabled = value;
                            }
                        }
                        else if (DataManager.DataStore?.LoggingConfig.CANLoggingConfig.PortProperties.Count(c => c.Enabled) <= 1 &&    //  We are disabling the last bus
                            DataManager.DataStore?.LoggingConfig.CANLoggingConfig.PortProperties.Count(c => c.Enabled && c.Id == Id) > 0)   //  and the bus is enabled before the settings change
                        {
                            // Reached when no more than one port is enabled and the port with this
                            // Id is one of them. For example, with ports 0 and 1 and only port 0
                            // enabled, turning port 0 off counts 1 enabled port and finds Id 0
                            // enabled, so any enabled DIN trigger brings up the prompt.
                            if (DataManager.DataStore?.IOManagementConfig.CANLogTriggerIOConfig.Count(t => t.Enabled) > 0)
                            {
                                //  Yes/No dialog if DIN Log Trigger Enabled
                                if (ConfirmDINTriggers())
                                {
                                    this.enabled = value;
                                }
                            }
                            else
                            {
                                this.enabled = value;
                            }
                        }
                        else
                        {
                            this.enabled = value;
                        }


                    }
                    else
                    {
                        this.enabled = value;
                    }
                }
            }

            /// <summary>
            /// Display name is one-based, so Id 2 gives "CAN 3".
            /// </summary>
            public string BusName => "CAN " + (Id + 1);
        }

        public void ClearConfig()
        {
            // Removes only the port entries; LogFullAction, the trigger counts and
            // continuousCanLog keep their values.
            this.PortProperties.Clear();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Assigns and notifies only when the value differs under the type's default equality,
            // and returns whether it did, so setting the same value twice raises one event.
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
            // The handler is copied to a local so that a subscriber leaving between the null check
            // and the call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(caller));
            }
        }
    }
}
