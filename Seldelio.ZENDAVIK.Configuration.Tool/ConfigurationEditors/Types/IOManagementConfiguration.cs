/*
 * Describes which digital inputs feed the output, Wifi and CAN log trigger lists, with display
 * text for the input sources and trigger edges. Each InputOption pairs a source with an enabled
 * flag. Setting that flag on a GPIO1 or GPIO2 entry counts, through the shared data store, the
 * enabled entries for the same input in the CAN log trigger and Wifi lists, and shows a warning
 * when the total is more than one.
 */
using System.Collections.Generic;
using System.Linq;

using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    public class IOManagementConfiguration
    {
        public enum InputSource
        {
            GPIO1, GPIO2, Awake, Programming, CustomApp
        }

        public enum CANLogInputTriggerDirection
        {
            RisingEdge, FallingEdge
        }

        public static readonly Dictionary<CANLogInputTriggerDirection, string> CANLogInputTriggerOptionsLookup
            = new Dictionary<CANLogInputTriggerDirection, string>
            {
                { CANLogInputTriggerDirection.RisingEdge, "Rising Edge" },
                { CANLogInputTriggerDirection.FallingEdge, "Falling Edge" }
            };

        /// <summary>
        /// Display text for each of the five input sources.
        /// </summary>
        public static Dictionary<InputSource, string> InputSourceLookup
            = new Dictionary<InputSource, string>
            {
                { InputSource.GPIO1, "Input 1" },
                { InputSource.GPIO2, "Input 2" },
                { InputSource.Awake, "PVSG Awake" },
                { InputSource.Programming, "Programming in Progress" },
                { InputSource.CustomApp, "Custom Application Controlled" }
            };

        public class InputOption
        {
            /// <summary>
            /// Other entries' setters read this field directly when they count enabled entries.
            /// </summary>
            private bool enabled;

            public InputSource Source { get; set; }

            // Kept out of the Enabled setter so the setter runs where WPF does not.
            private void WarnInputUsedTwice()
            {
                PMsgBox.Show("Please be aware that Digital Input: " + Source.ToString() + " is now being used as a source for both keeping the PVSG awake and for triggering CAN logs.",
                            "Digital Input warning",
                            PMsgBox.Icon.Warning,
                            PMsgBox.Buttons.OK);
            }

            public bool Enabled
            {
                get => enabled;
                set
                {
                    // Stored before counting, so this entry is included in the totals if it
                    // already sits in one of the lists.
                    enabled = value;
                    // if gpio1 or 2 are used for keep awake triggerring and log triggerting, warn the use if both are enabled for same gpio pin
                    if (Source == InputSource.GPIO1 || Source == InputSource.GPIO2)
                    {
                        // With no DataStore, both counts are null, so Z is null and the comparison
                        // is false: no warning. Example: GPIO1 already enabled in WifiIOConfig and
                        // then enabled in CANLogTriggerIOConfig gives X=1, Y=1, Z=2 and a warning.
                        // OutputIOConfig entries are not counted.
                        int? X = DataManager.DataStore?.IOManagementConfig.CANLogTriggerIOConfig.Count(
                            t => t.enabled && t.Source == Source);
                        int? Y = DataManager.DataStore?.IOManagementConfig.WifiIOConfig.Count(
                            t => t.enabled && t.Source == Source);
                        int? Z = X + Y;
                        // The check also runs when disabling, so turning one entry off still warns
                        // if two others for the same input stay enabled.
                        if (Z > 1)
                        {
                            WarnInputUsedTwice();
                        }
                    }
                }
            }
        }

        public class CANLogInputTriggerOption : InputOption
        {
            /// <summary>
            /// Display text comes from CANLogInputTriggerOptionsLookup.
            /// </summary>
            public CANLogInputTriggerDirection TriggerDirection { get; set; }
        }

        public List<InputOption> OutputIOConfig { get; set; }

        public List<InputOption> WifiIOConfig { get; set; }

        public List<CANLogInputTriggerOption> CANLogTriggerIOConfig { get; set; }

        public IOManagementConfiguration()
        {
            // All three lists start empty rather than null on a new instance.
            OutputIOConfig = new List<InputOption>();
            WifiIOConfig = new List<InputOption>();
            CANLogTriggerIOConfig = new List<CANLogInputTriggerOption>();
        }
    }
}
