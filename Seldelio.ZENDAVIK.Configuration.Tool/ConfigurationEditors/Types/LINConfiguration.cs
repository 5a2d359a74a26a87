/*
 * Holds the LIN port settings and the shared lookup tables that the LIN editors bind to: J1939
 * filter modes, response sources, baud rates and the selectable LIN header identifiers. The outer
 * class keeps the list of ports. Each LINPortProperties reports every change to Enabled both to
 * DataManager and through its own PropertyChanged event.
 */
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{

    public class LINConfiguration : INotifyPropertyChanged
    {
        public enum FilterMode
        {
            J1939Pgn = 0,
            J1939PgnAndSa,
            /// <summary>
            /// A count sentinel rather than a real mode; it has no display text, and values at or
            /// above it are treated as invalid by the translation entry check.
            /// </summary>
            FilterModeCount
        }

        public enum ResponseOption
        {
            ResponseFromSlave = 0,
            ResponseFromMaster,
            ResponseOptionCount
        }

        /// <summary>
        /// LIN frame identifiers are six bits, so valid header IDs run from 0 to 63.
        /// </summary>
        public static readonly byte MAX_LIN_HEADER_ID = 63;

        [XmlIgnore]
        public static Dictionary<FilterMode, string> FilterModeLookup = new Dictionary<FilterMode, string>()
        {
            { FilterMode.J1939Pgn, "J1939 PGN" },
            { FilterMode.J1939PgnAndSa, "J1939 PGN and SA" }
        };

        [XmlIgnore]
        public static Dictionary<ResponseOption, string> ResponseOptionLookup = new Dictionary<ResponseOption, string>()
        {
            {ResponseOption.ResponseFromMaster, "Response from Master" },
            {ResponseOption.ResponseFromSlave, "Response from Slave" }
        };

        [XmlIgnore]
        public static Dictionary<byte, string> AllowableLINIdentifiers
        {
            get
            {
                // A new dictionary is built on each read, so callers that bind to this repeatedly
                // get separate copies.
                Dictionary<byte, string> dictionaryReturn = new Dictionary<byte, string>();

                // Uses the first value past the valid range, 64, as a "Select All..." key, so it
                // cannot collide with a real identifier; it is added first so it comes before the
                // IDs in insertion order.
                dictionaryReturn.Add((byte)(MAX_LIN_HEADER_ID + 1), "Select All...");

                for (byte i = 0; i <= MAX_LIN_HEADER_ID; i++)
                {
                    // Formats as two uppercase hex digits, so i = 10 gives "0x0A" and i = 63 gives
                    // "0x3F".
                    var value = "0x" + i.ToString("X2");

                    dictionaryReturn.Add(i, value);
                }

                return dictionaryReturn;
            }
        }



        /// <summary>
        /// One entry per LIN port; nothing here creates the list, so it stays null until it is
        /// assigned or deserialized.
        /// </summary>
        public List<LINPortProperties> LINProperties { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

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
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(caller));
            }
        }

        public class LINPortProperties : INotifyPropertyChanged
        {
            private bool enabled_;

            public int Id { get; set; }

            public int BaudRate { get; set; }

            public bool Enabled
            {
                get
                {
                    return this.enabled_;
                }
                set
                {
                    // Runs on every assignment, even when the value is unchanged, so each set
                    // marks the data as edited and raises "Enabled".
                    this.enabled_ = value;
                    Data.DataManager.OnDataItemEdited();
                    OnPropertyChanged("Enabled");
                }
            }

            [XmlIgnore]
            public string LINPortName => "LIN " + (this.Id + 1);

            public event PropertyChangedEventHandler PropertyChanged;

            [XmlIgnore]
            public static Dictionary<int, string> BaudRateLookup = new Dictionary<int, string>()
            {
                { 2400, "2400 bps" },
                { 4800, "4800 bps" },
                { 9600, "9600 bps" },
                { 19200, "19200 bps" }
            };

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
                var handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs(caller));
                }
            }
        }
    }
}
