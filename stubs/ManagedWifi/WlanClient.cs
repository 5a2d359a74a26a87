// Plain stand-in for ManagedWifi.NativeWifi.WlanClient: the client of the Native Wifi service and
// its interfaces, with the members the Management Utility (022) calls. This machine has no wireless
// adapter, so the client holds no interfaces.
using System;
using System.Collections.Generic;

namespace ManagedWifi.NativeWifi
{
    /// <summary>
    /// The wireless interfaces of this machine.
    /// </summary>
    public class WlanClient
    {
        private readonly List<WlanInterface> interfaces = new List<WlanInterface>();

        public WlanClient()
        {
        }

        /// <summary>
        /// The wireless interfaces found; none here.
        /// </summary>
        public WlanInterface[] Interfaces
        {
            get { return interfaces.ToArray(); }
        }

        /// <summary>
        /// One wireless interface: the networks it sees and the profiles written to it.
        /// </summary>
        public class WlanInterface
        {
            private readonly List<Wlan.WlanAvailableNetwork> networks = new List<Wlan.WlanAvailableNetwork>();
            private readonly Dictionary<string, string> profiles = new Dictionary<string, string>();

            public delegate void WlanConnectionNotificationEventHandler(Wlan.WlanNotificationData notifyData, Wlan.WlanConnectionNotificationData connNotifyData);

            public event WlanConnectionNotificationEventHandler WlanConnectionNotification;

            /// <summary>
            /// Asks for a new scan; the list holds what the interface sees.
            /// </summary>
            public void Scan()
            {
            }

            public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList(Wlan.WlanGetAvailableNetworkFlags flags)
            {
                return networks.ToArray();
            }

            /// <summary>
            /// Stores a profile under the name given in its XML; an existing one is replaced only
            /// when overwrite is set.
            /// </summary>
            public void SetProfile(Wlan.WlanProfileFlags flags, string profileXml, bool overwrite)
            {
                string name = System.Xml.Linq.XDocument.Parse(profileXml).Root.Element(System.Xml.Linq.XName.Get("name", "http://www.microsoft.com/networking/WLAN/profile/v1")).Value;
                if (overwrite || !profiles.ContainsKey(name))
                {
                    profiles[name] = profileXml;
                }
            }

            /// <summary>
            /// Connects with a stored profile. The result comes through WlanConnectionNotification:
            /// the attempt fails when no profile of that name is stored or no listed network carries
            /// its name.
            /// </summary>
            public void Connect(Wlan.WlanConnectionMode mode, Wlan.Dot11BssType bssType, string profile)
            {
                bool found = profiles.ContainsKey(profile) && networks.Exists(n => n.dot11Ssid.SSID != null
                    && System.Text.Encoding.ASCII.GetString(n.dot11Ssid.SSID, 0, (int)n.dot11Ssid.SSIDLength) == profile);

                WlanConnectionNotification?.Invoke(
                    new Wlan.WlanNotificationData
                    {
                        notificationSource = Wlan.WlanNotificationSource.ACM,
                        notificationCode = (int)(found ? Wlan.WlanNotificationCodeAcm.ConnectionComplete : Wlan.WlanNotificationCodeAcm.ConnectionAttemptFail)
                    },
                    new Wlan.WlanConnectionNotificationData());
            }
        }
    }
}
