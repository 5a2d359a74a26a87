/*
 * Holds per-CAN-bus J1939 settings: whether J1939 is on, whether management is on, a name, a
 * management source address and the bus id. Turning J1939 off forces management off. Turning
 * either flag off checks the shared fault logging configuration and warns when any logged fault
 * comes from that bus. EnableManagementControls turns the two flags into a WPF visibility, and a
 * static lookup supplies the source address choices with their hex text.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Xml.Serialization;

using Seldelio.ZENDAVIK.WPF.Controls;
using Seldelio.ZENDAVIK.J1939.Types;
using ConfigDataMgr = Seldelio.ZENDAVIK.Configuration.Tool.Data.DataManager;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    public class J1939ManagementConfiguration : INotifyPropertyChanged
    {
        /* INNER CLASSES */

        public class J1939Config : INotifyPropertyChanged
        {
            private bool managementEnabled;

            private bool j1939Enabled;

            public bool IsJ1939Enabled
            {
                get { return j1939Enabled; }
                set
                {
                    j1939Enabled = value;

                    if (!j1939Enabled)
                    {
                        // Sets the field directly, bypassing the ManagementEnabled setter, so the
                        // fault check below runs once rather than twice; the change notice is
                        // therefore raised by hand.
                        managementEnabled = false;
                        OnPropertyChanged("ManagementEnabled");
                    }

                    OnPropertyChanged(nameof(IsJ1939Enabled));
                    // EnableManagementControls depends on both flags, so a change to either raises
                    // it.
                    OnPropertyChanged("EnableManagementControls");

                    // Runs after all notifications. Turning a flag on never triggers the check,
                    // and turning it off warns even when it was already off.
                    if (!j1939Enabled)
                    {
                        ValidateFaultLogging();
                    }
                }
            }

            public bool ManagementEnabled
            {
                get { return managementEnabled; }
                set
                {
                    managementEnabled = value;
                    OnPropertyChanged("ManagementEnabled");
                    OnPropertyChanged("EnableManagementControls");

                    if (!managementEnabled)
                    {
                        ValidateFaultLogging();
                    }
                }
            }

            private void ValidateFaultLogging()
            {
                // The empty catch swallows any exception, including one from the message box, so a
                // failed check shows nothing.
                try
                {
                    // Warns when at least one fault's SourceBus equals CANBusId. For example,
                    // CANBusId 1 with a fault on SourceBus 1 warns; a fault only on SourceBus 0
                    // does not.
                    if (ConfigDataMgr.DataStore != null && ConfigDataMgr.DataStore.LoggingConfig.FaultLoggingConfig.Faults != null
                                && ConfigDataMgr.DataStore.LoggingConfig.FaultLoggingConfig.Faults.Count > 0 &&
                        ConfigDataMgr.DataStore.LoggingConfig.FaultLoggingConfig.Faults.FirstOrDefault(f => f.SourceBus == CANBusId) != null)
                    {
                        WarnFaultLoggingNeedsManagement();
                    }
                }
                catch
                {

                }
            }

            // Kept apart so ValidateFaultLogging runs where WPF does not.
            private static void WarnFaultLoggingNeedsManagement()
            {
                PMsgBox.Show("J1939 Management must be enabled on the CAN ports that are receiving Fault Logging messages",
                    "ManagementEnabled: Fault Logging",
                            PMsgBox.Icon.Warning, PMsgBox.Buttons.OK);
            }

            public J1939Name Name { get; set; }

            public byte ManagementSourceAddress { get; set; }

            /// <summary>
            /// Zero-based and compared with fault SourceBus values; CANBusName shows 0 as "CAN 1".
            /// </summary>
            public int CANBusId { get; set; }

            [XmlIgnore]
            public string CANBusName => "CAN " + (CANBusId + 1);

            /// <summary>
            /// Visible only when both flags are true; otherwise Collapsed, so the controls take no
            /// layout space.
            /// </summary>
            [XmlIgnore]
            public Visibility EnableManagementControls => j1939Enabled && managementEnabled ? Visibility.Visible : Visibility.Collapsed;
            

            /* CONSTRUCTOR */
            public J1939Config()
            {
                // Created here, so Name is never null after construction.
                Name = new J1939Name();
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

        public List<J1939Config> J1939Configurations { get; set; }

        [XmlIgnore]
        public static Dictionary<byte, string> AllowableJ1939SourceAddresses
        {
            get
            {
                // A new dictionary is built on every read, with 254 entries: keys 0 through 253
                // with text from "0x00" to "0xFD".
                Dictionary<byte, string> lookup = new Dictionary<byte, string>();
                // The byte counter reaches 254 when it passes the bound, so the loop ends without
                // the counter wrapping around.
                for (byte i = 0; i <= 253; i++)
                {
                    lookup.Add(i, "0x" + i.ToString("X2"));
                }
                return lookup;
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
}
