using System;
using System.Collections.Generic;
using System.Net;
using System.Xml.Serialization;

using Seldelio.ZENDAVIK.Configuration;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    public class NetworkConfiguration
    {
        /// <summary>
        /// Item1 is the lower and Item2 the upper bound on the WPA key length. Applying the bounds
        /// is left to the caller.
        /// </summary>
        public static readonly Tuple<int, int> WPA_KEY_LEN = new Tuple<int, int>(8, 63);
        /// <summary>
        /// Byte bounds for each character of a WPA key, held as Item1 and Item2 like the length
        /// range above.
        /// </summary>
        public static readonly Tuple<byte, byte> WPA_KEY_CHAR_RANGE = new Tuple<byte, byte>(32, 126);
        public const int SSID_MAX_LEN = 32;
        /// <summary>
        /// WEP key lengths in bytes. For example, 5 bytes × 8 = 40 key bits, and the 24-bit WEP
        /// initialisation vector brings this to the 64 in the name. Likewise 13 bytes gives 104 +
        /// 24 = 128, and 16 bytes gives 128 + 24 = 152.
        /// </summary>
        public const int WEP64_KEY_LEN = 5;
        public const int WEP128_KEY_LEN = 13;
        public const int WEP152_KEY_LEN = 16;
        /// <summary>
        /// The three port ranges are contiguous and together cover 0 to 65535, so any valid port
        /// falls in exactly one of them.
        /// </summary>
        public static readonly Tuple<int, int> SYSTEM_PORT_RANGE = new Tuple<int, int>(0, 1023);
        public static readonly Tuple<int, int> USER_PORT_RANGE = new Tuple<int, int>(1024, 49151);
        public static readonly Tuple<int, int> DYNAMIC_PORT_RANGE = new Tuple<int, int>(49152, 65535);

        /// <summary>
        /// Maps each address mode to its display text. The table is static and mutable, so every
        /// instance shares it, and any change made through one instance is seen by all.
        /// </summary>
        [XmlIgnore]
        public static Dictionary<AddressMode, string> AddressModeLookup = new Dictionary<AddressMode, string>()
        {
            { AddressMode.DHCPClient, "DHCP Client"},
            { AddressMode.DHCPServer, "DHCP Server"},
            { AddressMode.Static, "Static"}
        };

        [XmlIgnore]
        public static Dictionary<WirelessMode, string> WirelessModeLookup = new Dictionary<WirelessMode, string>()
        {
            { WirelessMode.AccessPoint, "Access Point"},
            { WirelessMode.Infrastructure, "Connect to Existing"}
        };

        /// <summary>
        /// Invalid and PCBASerialNumber have no entry, so indexing this table with either throws
        /// KeyNotFoundException; TryGetValue returns false instead.
        /// </summary>
        [XmlIgnore]
        public static Dictionary<WirelessSSIDSuffixType, string> WirelessSSIDTypeLookup = new Dictionary<WirelessSSIDSuffixType, string>()
        {
            { WirelessSSIDSuffixType.None, "None"},
            { WirelessSSIDSuffixType.FinalSerialNumber, "Final Serial Number"},
            { WirelessSSIDSuffixType.FinalVariantId, "Final Variant Id"}
        };

        /// <summary>
        /// Pairs a radio band with a channel number, and provides static tables for turning a
        /// centre frequency in MHz into that pair and a band into its display text.
        /// </summary>
        public class BandChannelConfig
        {
            public class ChannelData
            {
                public int Channel { get; set; }
                public Bands Band { get; set; }
            }

            public enum Bands
            {
                Band2_4,
                Band5_0
            }

            /// <summary>
            /// Keys are centre frequencies in MHz. On 2.4 GHz the channels are 5 MHz apart from
            /// 2412, so channel 6 is 2412 + 5 × 5 = 2437. On 5 GHz the frequency is 5000 + 5 ×
            /// channel, so channel 36 is 5180 and channel 149 is 5745. A frequency that is not
            /// listed throws with the indexer.
            /// </summary>
            [XmlIgnore]
            public static Dictionary<int, ChannelData> FrequencyLookupTable = new Dictionary<int, ChannelData>()
            { // based on http://en.wikipedia.org/wiki/List_of_WLAN_channels
                // 2.4 GHz
                { 2412, new ChannelData() { Band = Bands.Band2_4, Channel = 1 } },
                { 2417, new ChannelData() { Band = Bands.Band2_4, Channel = 2 } },
                { 2422, new ChannelData() { Band = Bands.Band2_4, Channel = 3 } },
                { 2427, new ChannelData() { Band = Bands.Band2_4, Channel = 4 } },
                { 2432, new ChannelData() { Band = Bands.Band2_4, Channel = 5 } },
                { 2437, new ChannelData() { Band = Bands.Band2_4, Channel = 6 } },
                { 2442, new ChannelData() { Band = Bands.Band2_4, Channel = 7 } },
                { 2447, new ChannelData() { Band = Bands.Band2_4, Channel = 8 } },
                { 2452, new ChannelData() { Band = Bands.Band2_4, Channel = 9 } },
                { 2457, new ChannelData() { Band = Bands.Band2_4, Channel = 10 } },
                { 2462, new ChannelData() { Band = Bands.Band2_4, Channel = 11 } },
                { 2467, new ChannelData() { Band = Bands.Band2_4, Channel = 12 } },
                { 2472, new ChannelData() { Band = Bands.Band2_4, Channel = 13 } },

                // 5 GHz
                { 5180, new ChannelData() { Band = Bands.Band5_0, Channel = 36 } },
                { 5200, new ChannelData() { Band = Bands.Band5_0, Channel = 40 } },
                { 5220, new ChannelData() { Band = Bands.Band5_0, Channel = 44 } },
                { 5240, new ChannelData() { Band = Bands.Band5_0, Channel = 48 } },
                { 5260, new ChannelData() { Band = Bands.Band5_0, Channel = 52 } },
                { 5280, new ChannelData() { Band = Bands.Band5_0, Channel = 56 } },
                { 5300, new ChannelData() { Band = Bands.Band5_0, Channel = 60 } },
                { 5320, new ChannelData() { Band = Bands.Band5_0, Channel = 64 } },
                { 5340, new ChannelData() { Band = Bands.Band5_0, Channel = 68 } },
                { 5360, new ChannelData() { Band = Bands.Band5_0, Channel = 72 } },
                { 5380, new ChannelData() { Band = Bands.Band5_0, Channel = 76 } },
                { 5400, new ChannelData() { Band = Bands.Band5_0, Channel = 80 } },
                { 5420, new ChannelData() { Band = Bands.Band5_0, Channel = 84 } },
                { 5440, new ChannelData() { Band = Bands.Band5_0, Channel = 88 } },
                { 5460, new ChannelData() { Band = Bands.Band5_0, Channel = 92 } },
                { 5480, new ChannelData() { Band = Bands.Band5_0, Channel = 96 } },
                { 5500, new ChannelData() { Band = Bands.Band5_0, Channel = 100 } },
                { 5520, new ChannelData() { Band = Bands.Band5_0, Channel = 104 } },
                { 5540, new ChannelData() { Band = Bands.Band5_0, Channel = 108 } },
                { 5560, new ChannelData() { Band = Bands.Band5_0, Channel = 112 } },
                { 5580, new ChannelData() { Band = Bands.Band5_0, Channel = 116 } },
                { 5600, new ChannelData() { Band = Bands.Band5_0, Channel = 120 } },
                { 5620, new ChannelData() { Band = Bands.Band5_0, Channel = 124 } },
                { 5640, new ChannelData() { Band = Bands.Band5_0, Channel = 128 } },
                { 5660, new ChannelData() { Band = Bands.Band5_0, Channel = 132 } },
                { 5680, new ChannelData() { Band = Bands.Band5_0, Channel = 136 } },
                { 5700, new ChannelData() { Band = Bands.Band5_0, Channel = 140 } },
                { 5745, new ChannelData() { Band = Bands.Band5_0, Channel = 149 } },
                { 5765, new ChannelData() { Band = Bands.Band5_0, Channel = 153 } },
                { 5785, new ChannelData() { Band = Bands.Band5_0, Channel = 157 } },
                { 5805, new ChannelData() { Band = Bands.Band5_0, Channel = 161 } },
                { 5825, new ChannelData() { Band = Bands.Band5_0, Channel = 165 } }
            };

            [XmlIgnore]
            public static Dictionary<Bands, string> BandLookup = new Dictionary<Bands, string>()
            {
                { Bands.Band2_4, "2.4 GHz" },
                { Bands.Band5_0, "5.0 GHz" }        
            };

            /// <summary>
            /// Band and Channel are set independently, and nothing here checks that the pair
            /// matches an entry in FrequencyLookupTable.
            /// </summary>
            public Bands Band { get; set; }
            public int Channel { get; set; }
            public BandChannelConfig()
            {
            }
        }

        /// <summary>
        /// Numbering starts at 1, so default(AddressMode) is 0, which is no member. Both
        /// address-mode properties hold that value until they are assigned.
        /// </summary>
        public enum AddressMode
        {
            DHCPServer = 1,
            DHCPClient = 2,
            Static = 3
        }

        public enum BoolEnumerable
        {
            No = 0,
            Yes = 1
        }

        public enum ConnectionType
        {
            Ethernet,
            Wireless
        }

        /// <summary>
        /// IPAddress has no public parameterless constructor, so XmlSerializer cannot create one
        /// directly. This wrapper serialises the address as a string and rebuilds it on load.
        /// </summary>
        public class SerialisableIPAddress
        {
            [XmlIgnore]
            public IPAddress IP { get; set; }
            /// <summary>
            /// The getter relies on IP being non-null. The constructors always set it, but
            /// assigning null through IP makes this getter throw.
            /// </summary>
            public string SerialisableIP
            {
                get
                {
                    return IP.ToString();
                }
                set
                {
                    try
                    {
                        IP = IPAddress.Parse(value);
                    }
                    catch
                    {
                        IP = IPAddress.Parse("0.0.0.0");
                    }
                }
            }
            public SerialisableIPAddress() { IP = IPAddress.Parse("0.0.0.0"); }
            public SerialisableIPAddress(string ip)
            {
                try
                {
                    IP = IPAddress.Parse(ip);
                }
                catch
                {
                    IP = IPAddress.Parse("0.0.0.0");
                }
            }

            public override string ToString()
            {
                return IP.ToString();
            }
        }

        public enum WirelessAntennaMode
        {
            Internal,
            External,
            Auto
        }

        public enum WirelessMode
        {
            AccessPoint = 1,
            Infrastructure = 2
        }

        /// <summary>
        /// The numbers do not follow key strength (WEP128 is 5, after WPA2 at 4), so code should
        /// test for each member by name, as IsSecurityWEPBased does, and not compare numbers.
        /// </summary>
        public enum WirelessSecurityMode
        {
            Open = 1,
            WEP64 = 2,
            WPA = 3,
            WPA2 = 4,
            WEP128 = 5,
            WEP152 = 6
        };

        /// <summary>
        /// Invalid takes 0, so an unset or zero-initialised value is Invalid, and the members after
        /// it count up from 1.
        /// </summary>
        public enum WirelessSSIDSuffixType
        {
            Invalid = 0,
            None,
            FinalSerialNumber,
            FinalVariantId,
            PCBASerialNumber
        }

        public enum WirelessWEPKeyIndex
        {
            Zero,
            One,
            Two,
            Three
        }

        /// <summary>
        /// These flags are public fields, not properties, and XmlSerializer serialises them as
        /// well. The YN properties below wrap them.
        /// </summary>
        public bool EthernetEnabled;
        public bool EthernetManagementEnabled;
        public bool WirelessEnabled;
        public bool DiscoveryEnabled;
        public AddressMode EthernetAddressMode { get; set; }
        public AddressMode WirelessAddressMode { get; set; }

        /// <summary>
        /// The constructor does not create these address objects, so each stays null until it is
        /// assigned or filled in by deserialisation.
        /// </summary>
        public SerialisableIPAddress EthernetStaticAddress { get; set; }
        public SerialisableIPAddress EthernetStaticNetmask { get; set; }
        public SerialisableIPAddress EthernetDHCPStartAddress { get; set; }
        public SerialisableIPAddress EthernetDHCPEndAddress { get; set; }

        public SerialisableIPAddress WirelessStaticAddress { get; set; }
        public SerialisableIPAddress WirelessStaticNetmask { get; set; }

        public SerialisableIPAddress WirelessDHCPStartAddress { get; set; }
        public SerialisableIPAddress WirelessDHCPEndAddress { get; set; }
        public WirelessMode WirelessOpMode { get; set; }
        public string WirelessSSID { get; set; }
        public WirelessSSIDSuffixType WirelessSSIDSuffix { get; set; }
        public WirelessSecurityMode WirelessSecurity { get; set; }
        public string WirelessSecurityKey { get; set; }
        /// <summary>
        /// The constructor creates this with Band2_4 and channel 0, a pair that has no entry in
        /// FrequencyLookupTable.
        /// </summary>
        public BandChannelConfig WirelessFrequency { get; set; }
        public WirelessAntennaMode AntennaMode { get; set; }
        public WirelessWEPKeyIndex WEPKeyIndex { get; set; }
        public int DiscoveryPort { get; set; }
        public int CommsPort { get; set; }

        [XmlIgnore]
        public BoolEnumerable DiscoveryEnabledYN
        {
            get { return !DiscoveryEnabled ? BoolEnumerable.No : BoolEnumerable.Yes; }
            set { DiscoveryEnabled = (value == BoolEnumerable.Yes); }
        }
        [XmlIgnore]
        public BoolEnumerable EthernetEnabledYN
        {
            get { return !EthernetEnabled ? BoolEnumerable.No : BoolEnumerable.Yes; }
            set { EthernetEnabled = (value == BoolEnumerable.Yes); }
        }
        [XmlIgnore]
        public BoolEnumerable EthernetManagementEnabledYN
        {
            get { return !EthernetManagementEnabled ? BoolEnumerable.No : BoolEnumerable.Yes; }
            set { EthernetManagementEnabled = (value == BoolEnumerable.Yes); }
        }
        [XmlIgnore]
        public BoolEnumerable WirelessEnabledYN
        {
            get { return !WirelessEnabled ? BoolEnumerable.No : BoolEnumerable.Yes; }
            set { WirelessEnabled = (value == BoolEnumerable.Yes); }
        }

        /// <summary>
        /// True for WEP64, WEP128 and WEP152; false for Open, WPA, WPA2 and any value outside the
        /// enum.
        /// </summary>
        public bool IsSecurityWEPBased()
        {
            return ((WirelessSecurity == WirelessSecurityMode.WEP128) || 
                (WirelessSecurity == WirelessSecurityMode.WEP152) ||
                (WirelessSecurity == WirelessSecurityMode.WEP64));
        }

        /// <summary>
        /// Only WirelessFrequency is created here. The enums start at 0 and the strings and
        /// addresses start as null until they are set or deserialised.
        /// </summary>
        public NetworkConfiguration()
        {
            WirelessFrequency = new BandChannelConfig();
        }
    }
}
