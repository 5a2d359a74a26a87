// Plain stand-in for ManagedWifi.NativeWifi.Wlan: the Native Wifi types and values that the
// Management Utility (022) uses, with the numeric values of the Windows API.
using System;

namespace ManagedWifi.NativeWifi
{
    /// <summary>
    /// Native Wifi types as the Windows API defines them.
    /// </summary>
    public static class Wlan
    {
        /// <summary>
        /// Notifications of the auto configuration module.
        /// </summary>
        public enum WlanNotificationCodeAcm
        {
            ConnectionComplete = 10,
            ConnectionAttemptFail = 11
        }

        /// <summary>
        /// Which module raised a notification.
        /// </summary>
        [Flags]
        public enum WlanNotificationSource
        {
            ACM = 0x08
        }

        /// <summary>
        /// Who a profile is written for.
        /// </summary>
        [Flags]
        public enum WlanProfileFlags
        {
            AllUser = 0
        }

        /// <summary>
        /// How a connection names its network.
        /// </summary>
        public enum WlanConnectionMode
        {
            Profile = 0
        }

        public enum Dot11BssType
        {
            Any = 3
        }

        public enum Dot11AuthAlgorithm : uint
        {
            IEEE80211_Open = 1,
            IEEE80211_SharedKey = 2,
            WPA_PSK = 4,
            RSNA_PSK = 7
        }

        [Flags]
        public enum WlanAvailableNetworkFlags
        {
            Connected = 1
        }

        [Flags]
        public enum WlanGetAvailableNetworkFlags
        {
            None = 0
        }

        public struct Dot11Ssid
        {
            public uint SSIDLength;
            public byte[] SSID;
        }

        /// <summary>
        /// One network as seen by one interface.
        /// </summary>
        public struct WlanAvailableNetwork
        {
            public Dot11Ssid dot11Ssid;
            public bool networkConnectable;
            public uint wlanSignalQuality;
            public Dot11AuthAlgorithm dot11DefaultAuthAlgorithm;
            public WlanAvailableNetworkFlags flags;
        }

        public struct WlanNotificationData
        {
            public WlanNotificationSource notificationSource;
            public int notificationCode;

            /// <summary>
            /// The code as the enum of its source, or the plain number for other sources.
            /// </summary>
            public object NotificationCode
            {
                get
                {
                    if (notificationSource == WlanNotificationSource.ACM)
                        return (WlanNotificationCodeAcm)notificationCode;
                    return notificationCode;
                }
            }
        }

        public struct WlanConnectionNotificationData
        {
        }
    }
}
