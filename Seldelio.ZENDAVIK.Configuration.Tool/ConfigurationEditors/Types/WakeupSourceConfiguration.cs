namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types {
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using System;

    /// <summary>
    /// Contains the wakeup source configuration.
    /// </summary>
    public class WakeupSourceConfiguration {

        /// <summary>
        /// Wakeup source configuration
        /// </summary>
        public List<WakeupOption> WakeupConfig { get; set; }

        /// <summary>
        /// Gets or sets the wakeup timeout in milliseconds.
        /// </summary>
        /// <value>The wakeup timeout.</value>
        public uint WakeupTimeout { get; set; }

        /// <summary>
        /// Gets or sets the sleep power mode.
        /// </summary>
        /// <value>The sleep mode.</value>
        public SleepPowerMode SleepMode { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="WakeupSourceConfiguration"/> class.
        /// </summary>
        public WakeupSourceConfiguration() {
            // Starts empty, so a source with no entry here has no Enabled flag at all.
            this.WakeupConfig = new List<WakeupOption>();
        }

        /// <summary>
        /// Object that contains a wakeup source and enable property.
        /// </summary>
        public class WakeupOption {

            /// <summary>
            /// Gets or sets the wakeup source.
            /// </summary>
            /// <value>The source.</value>
            public WakeupSource Source { get; set; }

            /// <summary>
            /// Gets or sets a flag which defines if the wakeup source is enabled.
            /// </summary>
            /// <value><value>true</value> if enabled; otherwise <value>false</value>.</value>
            public bool Enabled { get; set; }

        }

        /// <summary>
        /// Wake up sources used to wake the VSG from sleep.
        /// </summary>
        public enum WakeupSource {
            /*
             * NOTE: This enumeration order is very important as it relates to the underlying permanent storage enumeration which cannot
             * change. Always add values to the end of the enumeration.
             */
            GPIO1,
            /// <summary>
            /// Each member's position is its stored number (GPIO1 = 0, Wireless = 8); inserting or
            /// reordering members changes how existing stored settings are read.
            /// </summary>
            GPIO2,
            CAN1,
            CAN2,
            CAN3,
            CAN4,
            CAN5,
            USB,
            Wireless
        }

        /// <summary>
        /// Sleep power modes. Determines what state the VSG is left in whilst sleeping.
        /// </summary>
        public enum SleepPowerMode {
            /*
             * NOTE: This enumeration order is very important as it relates to the underlying permanent storage enumeration which cannot
             * change. Always add values to the end of the enumeration.
             */
            Mode1,      // Processor Holds State
            /// <summary>
            /// Mode1 is stored as 0 and Mode2 as 1, so new modes must go after Mode2.
            /// </summary>
            Mode2      // Processor Holds State + DRAM in Self Refresh
        }

        /// <summary>
        /// Lookup dictionary that maps machine describable wake up sources to human describable strings.
        /// </summary>
        [XmlIgnore]
        public static Dictionary<WakeupSource, string> WakeupSourceLookup = new Dictionary<WakeupSource, string>() { 
            { WakeupSource.GPIO1, "Input 1"}, 
            { WakeupSource.GPIO2, "Input 2"},
            { WakeupSource.CAN1, "CAN 1"},
            { WakeupSource.CAN2, "CAN 2"},
            { WakeupSource.CAN3, "CAN 3"},
            { WakeupSource.CAN4, "CAN 4"},
            { WakeupSource.CAN5, "CAN 5"},
            { WakeupSource.USB, "USB"},
            { WakeupSource.Wireless, "Wireless"}
        };

        /// <summary>
        /// Lookup dictionary that maps machine describable sleep power states to human describable strings.
        /// </summary>
        [XmlIgnore]
        public static Dictionary<SleepPowerMode, string> SleepPowerModeLookup = new Dictionary<SleepPowerMode, string>() { 
            { SleepPowerMode.Mode1, "Sleep Mode 1"}, 
            { SleepPowerMode.Mode2, "Sleep Mode 2"}
        };

    }
}
