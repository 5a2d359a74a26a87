/*
 * Backs a WPF editor for network settings. Its properties read and write the shared configuration
 * in Data.DataManager.DataStore.NetConfig, so the view model keeps no copy of the settings. Mode
 * and band setters store the new value and then raise change notifications for the visibility and
 * help properties, which recompute from the store on every get. CheckConfig runs the address,
 * wireless and management-port validators. Each validator writes its messages into private string
 * fields, sets error flags and raises notifications so the error and warning panels refresh.
 * Whether the wireless panel and each antenna option are available is read from the selected
 * variant in the variant manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
    /// <summary>
    /// Computed properties are announced by string name in OnPropertyChanged calls. Renaming a
    /// property means updating every literal that names it, or its binding silently stops
    /// refreshing.
    /// </summary>
    public class NetworkConfigurationEditorViewModel : System.ComponentModel.INotifyPropertyChanged
    {

        #region Error Flags for checking inputs
        /// <summary>
        /// Set only by ValidateAddressInputs and read by EthernetAddressErrorVisibility. It stays
        /// false until the first validation, so no address error panel appears before CheckConfig
        /// has run.
        /// </summary>
        bool ethernetAddressError = false;
        /// <summary>
        /// Wireless counterpart of the Ethernet flag. ValidateAddressInputs sets it and
        /// WirelessAddressErrorVisibility reads it.
        /// </summary>
        bool wirelessAddressError = false;
        #endregion

        #region View Model properties

        #region Configuration

        /// <summary>
        /// Editing is allowed only at the Edit unlock level. The value is read from the data store
        /// on each get, so a change of unlock level reaches the view only after a notification such
        /// as UpdateView.
        /// </summary>
        public bool IsEditEnabled { get { return Data.DataManager.DataStore.ResultantUnlockLevel == Data.DataManager.UnlockLevel.Edit; } }
        /// <summary>
        /// The empty setters on these message properties discard anything a binding writes. The
        /// text changes only when a validator rewrites the backing field and raises a notification
        /// for it.
        /// </summary>
        public string EthernetAddressErrorInfo { get { return ethernetAddressErrorInfo; } set { } }
        public string WirelessAddressErrorInfo { get { return wirelessAddressErrorInfo; } set { } }
        public string WirelessConfigWarningInfo { get { return wirelessConfigWarningInfo; } set { } }
        public string WirelessConfigErrorInfo { get { return wirelessConfigErrorInfo; } set { } }
        public string ManagementSettingsErrorInfo { get { return managementSettingsErrorInfo; } set { } }
        public string ManagementSettingsWarningInfo { get { return managementSettingsWarningInfo; } set { } }

        /// <summary>
        /// Returns the store's configuration object itself, so bindings into its members edit the
        /// shared settings directly. Assignments to this property are discarded.
        /// </summary>
        public ConfigurationEditors.Types.NetworkConfiguration NetConfig { get { return Data.DataManager.DataStore.NetConfig; } set { } }
        public ConfigurationEditors.Types.NetworkConfiguration.WirelessMode WirelessOpMode
        {
            get { return Data.DataManager.DataStore.NetConfig.WirelessOpMode; }
            set
            {
                Data.DataManager.DataStore.NetConfig.WirelessOpMode = value;
                // The operating mode decides whether the SSID suffix, frequency and WEP key index
                // panels appear. The derived visibilities are therefore re-announced after the
                // value is stored.
                UpdateVariableViewUIElements();
            }
        }
        public ConfigurationEditors.Types.NetworkConfiguration.WirelessSecurityMode WirelessSecurityMode
        {
            get { return Data.DataManager.DataStore.NetConfig.WirelessSecurity; }
            set
            {
                Data.DataManager.DataStore.NetConfig.WirelessSecurity = value;
                // The security mode drives the key help text, the key field visibility and the WEP
                // key index visibility. All of them are re-announced through the shared helper.
                UpdateVariableViewUIElements();
            }
        }
        /// <summary>
        /// The required lengths quoted here for WEP (5, 13 and 16 characters) mirror those enforced
        /// in ValidateWirelessConfig. The WPA/WPA2 text states 8 to 63 literally, while the
        /// validator uses WPA_KEY_LEN, so the text and the check must be changed together. Open and
        /// any unlisted mode fall to the default text.
        /// </summary>
        public string WirelessSecurityKeyHelp
        {
            get
            {
                switch (Data.DataManager.DataStore.NetConfig.WirelessSecurity)
                {
                    case ConfigurationEditors.Types.NetworkConfiguration.WirelessSecurityMode.WEP64:
                        return "Enter 5 ASCII characters";
                    case ConfigurationEditors.Types.NetworkConfiguration.WirelessSecurityMode.WEP128:
                        return "Enter 13 ASCII characters";
                    case ConfigurationEditors.Types.NetworkConfiguration.WirelessSecurityMode.WEP152:
                        return "Enter 16 ASCII characters";
                    case ConfigurationEditors.Types.NetworkConfiguration.WirelessSecurityMode.WPA:
                    case ConfigurationEditors.Types.NetworkConfiguration.WirelessSecurityMode.WPA2:
                        return "Enter between 8 and 63 ASCII characters";
                    default:
                        return "No security key is required in this mode.";
                }
            }
            set { }
        }
        public ConfigurationEditors.Types.NetworkConfiguration.BandChannelConfig.Bands WirelessBand
        {
            get { return Data.DataManager.DataStore.NetConfig.WirelessFrequency.Band; }
            set
            {
                // The channel is reset only when the band actually changes. Reselecting the
                // current band keeps the chosen channel. Any band other than Band2_4 gets
                // channel 124.
                if (Data.DataManager.DataStore.NetConfig.WirelessFrequency.Band != value) // If we actually change the band, we need to update the channel appropriately
                {
                    // Since we default the unit to 2.4GHz to start with, if a user switches to 5.8 then switches back to 2.4,
                    // then 2.4 will be using 5GHz channel 184 (cast as channel 11 due to rollover bug)
                    switch (value)
                    {
                        // 2.4GHz
                        case ConfigurationEditors.Types.NetworkConfiguration.BandChannelConfig.Bands.Band2_4:
                            Data.DataManager.DataStore.NetConfig.WirelessFrequency.Channel = 11;
                            break;
                        // 5GHz
                        default:
                            Data.DataManager.DataStore.NetConfig.WirelessFrequency.Channel = 124;
                            break;
                    }
                }

                // The band is stored after the channel is reset. That way WirelessChannelLookup,
                // which filters by the stored band, already sees the new band when the
                // notifications below fire.
                Data.DataManager.DataStore.NetConfig.WirelessFrequency.Band = value;

                // Update the channel lookup based on the new selected band...
                OnPropertyChanged("WirelessChannelLookup");
                // An empty property name tells WPF bindings that every property changed. All
                // bindings on this view model re-read, including the channel value just reset
                // above.
                OnPropertyChanged(string.Empty);
                UpdateVariableViewUIElements();
            }
        }
        public ConfigurationEditors.Types.NetworkConfiguration.AddressMode EthernetAddressMode
        {
            get { return Data.DataManager.DataStore.NetConfig.EthernetAddressMode; }
            set
            {
                Data.DataManager.DataStore.NetConfig.EthernetAddressMode = value;
                // Only visibility is re-announced here. EthernetAddressErrorVisibility keeps its
                // last validated state until ValidateAddressInputs runs again, even though the
                // relevant panel may have changed.
                UpdateVariableViewUIElements();
            }
        }
        public ConfigurationEditors.Types.NetworkConfiguration.AddressMode WirelessAddressMode
        {
            get { return Data.DataManager.DataStore.NetConfig.WirelessAddressMode; }
            set
            {
                Data.DataManager.DataStore.NetConfig.WirelessAddressMode = value;
                // Same pattern as the Ethernet mode setter. The wireless error flag is not
                // recomputed on a mode change.
                UpdateVariableViewUIElements();
            }
        }
        public Dictionary<int, ConfigurationEditors.Types.NetworkConfiguration.BandChannelConfig.ChannelData> WirelessChannelLookup
        {
            get
            {
                // Builds a new dictionary on every get. It filters the static FrequencyLookupTable
                // to entries whose band equals the stored band and keeps the table's own keys. The
                // result depends on the band, so it must be re-announced whenever the band
                // changes, as the WirelessBand setter does.
                return ConfigurationEditors.Types.NetworkConfiguration.BandChannelConfig.FrequencyLookupTable.Where(x => x.Value.Band == Data.DataManager.DataStore.NetConfig.WirelessFrequency.Band).ToDictionary(y => y.Key, y => y.Value);
            }
        }
        public Dictionary<ConfigurationEditors.Types.NetworkConfiguration.WirelessSSIDSuffixType, string> WirelessSSIDSuffixLookup
        {
            get
            {
                return ConfigurationEditors.Types.NetworkConfiguration.WirelessSSIDTypeLookup;
            }
        }

        #endregion

        #region Panel visibility
        public System.Windows.Visibility ShowNetworkConfigurationProperties
        {
            set { }
            get
            {
                // The wireless properties panel is shown only when a variant is selected and that
                // variant reports wireless as available. With no variant selected, the panel is
                // collapsed.
                if ((Data.DataManager.VariantManager.SelectedVariant != null))
                {
                    if (!Data.DataManager.VariantManager.SelectedVariant.NetworkConfig.WirelessAvailable)
                        return System.Windows.Visibility.Collapsed;

                    return System.Windows.Visibility.Visible;
                }
                return System.Windows.Visibility.Collapsed;
            }
        }
        public bool AntennaSelectionEnabledInternal
        {
            set
            {
            }
            get
            {
                // An antenna option is enabled only when a variant is selected and its network
                // configuration reports that antenna mode as available. The && short-circuits, so
                // IsAntennaAvailable is never reached without a variant. The External and Auto
                // properties below follow the same rule.
                return ((Data.DataManager.VariantManager.SelectedVariant != null) && (Data.DataManager.VariantManager.SelectedVariant.NetworkConfig.IsAntennaAvailable(ConfigurationEditors.Types.NetworkConfiguration.WirelessAntennaMode.Internal)));
            }
        }
        public bool AntennaSelectionEnabledExternal
        {
            set
            {
            }
            get
            {
                return ((Data.DataManager.VariantManager.SelectedVariant != null) && (Data.DataManager.VariantManager.SelectedVariant.NetworkConfig.IsAntennaAvailable(ConfigurationEditors.Types.NetworkConfiguration.WirelessAntennaMode.External)));
            }
        }
        public bool AntennaSelectionEnabledAuto
        {
            set
            {
            }
            get
            {
                return ((Data.DataManager.VariantManager.SelectedVariant != null) && (Data.DataManager.VariantManager.SelectedVariant.NetworkConfig.IsAntennaAvailable(ConfigurationEditors.Types.NetworkConfiguration.WirelessAntennaMode.Auto)));
            }
        }
        /// <summary>
        /// For Ethernet, DHCPServer shows the DHCP panel and Static shows the static panel. Any
        /// other mode, such as DHCPClient, shows neither, so at most one of the two is visible.
        /// </summary>
        public System.Windows.Visibility EthernetDHCPConfigVisibility
        {
            set { }
            get
            {
                if (Data.DataManager.DataStore.NetConfig.EthernetAddressMode == ConfigurationEditors.Types.NetworkConfiguration.AddressMode.DHCPServer)
                    return System.Windows.Visibility.Visible;
                return System.Windows.Visibility.Collapsed;
            }
        }
        public System.Windows.Visibility EthernetStaticAddressConfigVisibility
        {
            set { }
            get
            {
                if (Data.DataManager.DataStore.NetConfig.EthernetAddressMode == ConfigurationEditors.Types.NetworkConfiguration.AddressMode.Static)
                    return System.Windows.Visibility.Visible;
                return System.Windows.Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Wireless counterpart of the Ethernet pair. DHCPServer shows this panel, Static shows
        /// WirelessStaticAddressConfigVisibility, and any other mode shows neither.
        /// </summary>
        public System.Windows.Visibility WirelessDHCPConfigVisibility
        {
            set { }
            get
            {
                if (Data.DataManager.DataStore.NetConfig.WirelessAddressMode == ConfigurationEditors.Types.NetworkConfiguration.AddressMode.DHCPServer)
                    return System.Windows.Visibility.Visible;
                return System.Windows.Visibility.Collapsed;
            }
        }
        /// <summary>
        /// The SSID suffix and the frequency selection both appear only in AccessPoint mode. In any
        /// other operating mode they are collapsed.
        /// </summary>
        public System.Windows.Visibility WirelessSSIDSuffixVisibility
        {
            set { }
            get
            {
                if (Data.DataManager.DataStore.NetConfig.WirelessOpMode == ConfigurationEditors.Types.NetworkConfiguration.WirelessMode.AccessPoint)
                    return System.Windows.Visibility.Visible;
                return System.Windows.Visibility.Collapsed;
            }
        }
        public System.Windows.Visibility WirelessStaticAddressConfigVisibility
        {
            set { }
            get
            {
                if (Data.DataManager.DataStore.NetConfig.WirelessAddressMode == ConfigurationEditors.Types.NetworkConfiguration.AddressMode.Static)
                    return System.Windows.Visibility.Visible;
                return System.Windows.Visibility.Collapsed;
            }
        }
        public System.Windows.Visibility WirelessFrequencyConfigVisibility
        {
            set { }
            get
            {
                if (Data.DataManager.DataStore.NetConfig.WirelessOpMode == ConfigurationEditors.Types.NetworkConfiguration.WirelessMode.AccessPoint)
                    return System.Windows.Visibility.Visible;
                return System.Windows.Visibility.Collapsed;
            }
        }
        public System.Windows.Visibility WirelessWEPKeyIndexVisibility
        {
            set { }
            get
            {
                // The WEP key index is shown only in Infrastructure mode combined with one of the
                // three WEP modes. AccessPoint mode, or WPA, WPA2 or Open security, keeps it
                // collapsed.
                if ((Data.DataManager.DataStore.NetConfig.WirelessOpMode == ConfigurationEditors.Types.NetworkConfiguration.WirelessMode.Infrastructure) &&
                    (
                        (Data.DataManager.DataStore.NetConfig.WirelessSecurity == ConfigurationEditors.Types.NetworkConfiguration.WirelessSecurityMode.WEP64) ||
                        (Data.DataManager.DataStore.NetConfig.WirelessSecurity == ConfigurationEditors.Types.NetworkConfiguration.WirelessSecurityMode.WEP128) ||
                        (Data.DataManager.DataStore.NetConfig.WirelessSecurity == ConfigurationEditors.Types.NetworkConfiguration.WirelessSecurityMode.WEP152)
                    )
                   )
                    return System.Windows.Visibility.Visible;
                return System.Windows.Visibility.Collapsed;
            }
        }
        public System.Windows.Visibility WirelessSecurityKeyVisibility
        {
            set { }
            get
            {
                // Only Open hides the key field. Any other security mode shows it, whether or not
                // ValidateWirelessConfig checks a key for that mode.
                if ((Data.DataManager.DataStore.NetConfig.WirelessSecurity == ConfigurationEditors.Types.NetworkConfiguration.WirelessSecurityMode.Open))
                    return System.Windows.Visibility.Collapsed;
                return System.Windows.Visibility.Visible;
            }
        }

        #endregion

        #region Input error visibility
        public System.Windows.Visibility EthernetAddressErrorVisibility
        {
            set { }
            get
            {
                // Visibility follows the flag, not the message text. The stored message may be
                // non-empty while the panel is hidden, for example after switching to DHCPClient.
                if (ethernetAddressError)
                    return System.Windows.Visibility.Visible;
                return System.Windows.Visibility.Collapsed;
            }
        }
        public System.Windows.Visibility WirelessAddressErrorVisibility
        {
            set { }
            get
            {
                if (wirelessAddressError)
                    return System.Windows.Visibility.Visible;
                return System.Windows.Visibility.Collapsed;
            }
        }
        public System.Windows.Visibility WirelessConfigWarningVisibility
        {
            set { }
            get
            {
                // A warning shows only while there is no error, so the two panels never appear
                // together. Example: a WEP key of the wrong length sets both an error and the WEP
                // warning. Only the error is visible until the key length is corrected, and then
                // the warning appears.
                if ((wirelessConfigWarningInfo != string.Empty) && (WirelessConfigErrorVisibility == System.Windows.Visibility.Collapsed))
                    return System.Windows.Visibility.Visible;

                return System.Windows.Visibility.Collapsed;
            }
        }
        public System.Windows.Visibility WirelessConfigErrorVisibility
        {
            set { }
            get
            {
                // Any non-empty error text makes the error panel visible. This also makes
                // WirelessConfigWarningVisibility collapse.
                if (wirelessConfigErrorInfo != string.Empty)
                    return System.Windows.Visibility.Visible;
                return System.Windows.Visibility.Collapsed;
            }
        }
        public System.Windows.Visibility ManagementSettingsWarningVisibility
        {
            set { }
            get
            {
                // Same precedence as the wireless panel. Example: a discovery port in the user
                // range with a comms port in the system range produces both texts, but only the
                // comms error is shown.
                if ((managementSettingsWarningInfo != string.Empty) && (ManagementSettingsErrorVisibility == System.Windows.Visibility.Collapsed))
                    return System.Windows.Visibility.Visible;

                return System.Windows.Visibility.Collapsed;
            }
        }
        public System.Windows.Visibility ManagementSettingsErrorVisibility
        {
            set { }
            get
            {
                if (managementSettingsErrorInfo != string.Empty)
                    return System.Windows.Visibility.Visible;
                return System.Windows.Visibility.Collapsed;
            }
        }
        #endregion

        #region Error Info TextBox
        /// <summary>
        /// Message texts start empty. The visibility getters treat string.Empty as no message and
        /// compare with it directly rather than testing for null.
        /// </summary>
        string ethernetAddressErrorInfo = string.Empty;
        string wirelessAddressErrorInfo = string.Empty;
        string wirelessConfigWarningInfo = string.Empty;
        string wirelessConfigErrorInfo = string.Empty;
        string managementSettingsErrorInfo = string.Empty;
        string managementSettingsWarningInfo = string.Empty;
        #endregion
        #endregion

        /// <summary>
        /// Re-announces every property derived from the address modes, the wireless operating mode
        /// or the security mode. A new property of that kind must be added here, or its binding
        /// will not refresh when a mode setter runs. The error visibilities are not included,
        /// because only the validators change them.
        /// </summary>
        private void UpdateVariableViewUIElements()
        {
            OnPropertyChanged("EthernetDHCPConfigVisibility"); 
            OnPropertyChanged("EthernetStaticAddressConfigVisibility");

            OnPropertyChanged("WirelessDHCPConfigVisibility");
            OnPropertyChanged("WirelessStaticAddressConfigVisibility");
            OnPropertyChanged("WirelessFrequencyConfigVisibility");
            OnPropertyChanged("WirelessWEPKeyIndexVisibility");
            OnPropertyChanged("WirelessSecurityKeyVisibility");
            OnPropertyChanged("WirelessSecurityKeyHelp");
            OnPropertyChanged("WirelessSSIDSuffixVisibility");
        }

        /// <summary>
        /// Holds no settings of its own. Every value comes from the static data store or the
        /// variant manager, so construction needs no arguments.
        /// </summary>
        public NetworkConfigurationEditorViewModel()
        {

        }

        /// <summary>
        /// Checks the validity of the management port settings provided by the users.
        /// </summary>
        /// <returns>Returns true if the settings are acceptable, false if they are not.</returns>
        private bool ValidateManagementSettings()
        {
            // Starts false and becomes true only when both ports check as Valid or UserRange.
            bool returnValue = false;

            // Both messages are cleared first, so a previously reported problem disappears once
            // the ports are fixed.
            managementSettingsErrorInfo = string.Empty;
            managementSettingsWarningInfo = string.Empty;

            string discoveryError, discoveryWarning, commsError, commsWarning;
            discoveryError = discoveryWarning = commsError = commsWarning = string.Empty;

            PortCheckResult discoveryCounterCheck = CheckPortNumber(Data.DataManager.DataStore.NetConfig.DiscoveryPort, "discovery", out discoveryError, out discoveryWarning);

            // A user-range port is accepted with only a warning. The comms port is checked only
            // when the discovery port passes. Since passing results carry no error, at most one
            // port's error text is ever produced.
            if ((discoveryCounterCheck == PortCheckResult.Valid) || (discoveryCounterCheck == PortCheckResult.UserRange))
            {
                PortCheckResult commsCounterCheck = CheckPortNumber(Data.DataManager.DataStore.NetConfig.CommsPort, "comms", out commsError, out commsWarning);

                if ((commsCounterCheck == PortCheckResult.Valid) || (commsCounterCheck == PortCheckResult.UserRange))
                    returnValue = true;
            }
            else
            {
                // Discovery failed, so comms was never checked. Its messages stay empty and only
                // the discovery error is reported.
                commsError = commsWarning = string.Empty;
            }

            // Discovery messages take precedence over comms messages. Example: discovery in the
            // user range and comms in the system range gives the comms text as the error and the
            // discovery text as the warning, and the method returns false.
            if ((!string.IsNullOrEmpty(discoveryError)))
            {
                managementSettingsErrorInfo = discoveryError;
            }
            else
            {
                managementSettingsErrorInfo = commsError;
            }

            if ((!string.IsNullOrEmpty(discoveryWarning)))
            {
                managementSettingsWarningInfo = discoveryWarning;
            }
            else
            {
                managementSettingsWarningInfo = commsWarning;
            }

            // The visibility properties are raised alongside the texts because they are computed
            // from the same fields.
            OnPropertyChanged("ManagementSettingsErrorVisibility");
            OnPropertyChanged("ManagementSettingsErrorInfo");
            OnPropertyChanged("ManagementSettingsWarningVisibility");
            OnPropertyChanged("ManagementSettingsWarningInfo");

            return returnValue;
        }

        /// <summary>
        /// ValidateManagementSettings accepts only Valid and UserRange. Unknown is only the
        /// starting value inside CheckPortNumber, and every branch there overwrites it.
        /// </summary>
        private enum PortCheckResult
        {
            Valid,
            UserRange,
            SystemRange,
            OutOfRange,
            Unknown
        }

        /// <summary>
        /// Checks the validity of a single port number.
        /// </summary>
        /// <param name="port">Port to check.</param>
        /// <param name="portName">Name of the port to briefly describe it.</param>
        /// <param name="error">Error messages for an invalid port.</param>
        /// <param name="warning">Warning messages for a port choice which is not desirable.</param>
        /// <returns>Result describing the validity of the port.</returns>
        private PortCheckResult CheckPortNumber(int port, string portName, out string error, out string warning)
        {
            PortCheckResult returnValue = PortCheckResult.Unknown;

            // Both outputs start empty, so each result carries at most one message: an error for
            // SystemRange and OutOfRange, a warning for UserRange, and nothing for Valid.
            error = warning = string.Empty;

            // The outer bounds run from the start of the system range to the end of the dynamic
            // range. A port outside them on either side takes the out-of-range branch.
            if ((port >= ConfigurationEditors.Types.NetworkConfiguration.SYSTEM_PORT_RANGE.Item1) && (port <= ConfigurationEditors.Types.NetworkConfiguration.DYNAMIC_PORT_RANGE.Item2))
            {
                // Sub-ranges are tested in order, system first, then user. A port inside the outer
                // bounds but in neither sub-range, such as one in the dynamic range, ends as
                // Valid.
                if ((port >= ConfigurationEditors.Types.NetworkConfiguration.SYSTEM_PORT_RANGE.Item1) && (port <= ConfigurationEditors.Types.NetworkConfiguration.SYSTEM_PORT_RANGE.Item2))
                {
                    error = "The " + portName + " port is within the IANA system port range. You may not use a port in this range; instead you " +
                            "should select a port in the dynamic range of " + ConfigurationEditors.Types.NetworkConfiguration.DYNAMIC_PORT_RANGE.Item1 + "-" +
                            ConfigurationEditors.Types.NetworkConfiguration.DYNAMIC_PORT_RANGE.Item2
                        ;
                    returnValue = PortCheckResult.SystemRange;
                }
                else if ((port >= ConfigurationEditors.Types.NetworkConfiguration.USER_PORT_RANGE.Item1) && (port <= ConfigurationEditors.Types.NetworkConfiguration.USER_PORT_RANGE.Item2))
                {
                    warning = "The " + portName + " port is within the IANA user port range. Ideally, port usage in this range should " +
                            "be allocated by IANA. You may wish to select a port in the dynamic range of " +
                            ConfigurationEditors.Types.NetworkConfiguration.DYNAMIC_PORT_RANGE.Item1 + "-" +
                            ConfigurationEditors.Types.NetworkConfiguration.DYNAMIC_PORT_RANGE.Item2
                        ;
                    returnValue = PortCheckResult.UserRange;
                }
                else
                {
                    returnValue = PortCheckResult.Valid;
                }
            }
            else
            {
                // The text always quotes DYNAMIC_PORT_RANGE.Item2 as the limit.
                error = "The " + portName + " port is out of range. The maximum allowable port number is " +
                        ConfigurationEditors.Types.NetworkConfiguration.DYNAMIC_PORT_RANGE.Item2;

                returnValue = PortCheckResult.OutOfRange;
            }

            return returnValue;
        }

        /// <summary>
        /// Checks if the address settings provided by the user could be used without a device fault.
        /// </summary>
        /// <returns>Returns true if the settings are acceptable, false if they are not.</returns>
        private bool ValidateAddressInputs()
        {
            // Starts true and is ANDed with each checked interface's result, so a failure on
            // either interface makes the whole check fail. DHCPClient contributes nothing to the
            // result.
            bool allReturn = true;

            switch (Data.DataManager.DataStore.NetConfig.EthernetAddressMode)
            {
                case ConfigurationEditors.Types.NetworkConfiguration.AddressMode.DHCPServer:
                    // The out parameter writes the message straight into the backing field. The
                    // flag is the inverse of the validator's result, so a true flag means the
                    // panel shows that message.
                    ethernetAddressError = !ValidateDHCPServerConfig(ConfigurationEditors.Types.NetworkConfiguration.ConnectionType.Ethernet, out ethernetAddressErrorInfo);
                    allReturn &= !ethernetAddressError;
                    break;
                case ConfigurationEditors.Types.NetworkConfiguration.AddressMode.Static:
                    ethernetAddressError = !ValidateStaticAddressConfig(ConfigurationEditors.Types.NetworkConfiguration.ConnectionType.Ethernet, out ethernetAddressErrorInfo);
                    allReturn &= !ethernetAddressError;
                    break;
                case ConfigurationEditors.Types.NetworkConfiguration.AddressMode.DHCPClient:
                    // DHCPClient clears the flag but leaves the earlier message in the field. The
                    // message stays hidden because visibility follows the flag.
                    ethernetAddressError = false;
                    break;
            }

            OnPropertyChanged("EthernetAddressErrorVisibility");
            OnPropertyChanged("EthernetAddressErrorInfo");

            switch (Data.DataManager.DataStore.NetConfig.WirelessAddressMode)
            {
                case ConfigurationEditors.Types.NetworkConfiguration.AddressMode.DHCPServer:
                    wirelessAddressError = !ValidateDHCPServerConfig(ConfigurationEditors.Types.NetworkConfiguration.ConnectionType.Wireless, out wirelessAddressErrorInfo);
                    allReturn &= !wirelessAddressError;
                    break;
                case ConfigurationEditors.Types.NetworkConfiguration.AddressMode.Static:
                    wirelessAddressError = !ValidateStaticAddressConfig(ConfigurationEditors.Types.NetworkConfiguration.ConnectionType.Wireless, out wirelessAddressErrorInfo);
                    allReturn &= !wirelessAddressError;
                    break;
                case ConfigurationEditors.Types.NetworkConfiguration.AddressMode.DHCPClient:
                    wirelessAddressError = false;
                    break;
            }

            OnPropertyChanged("WirelessAddressErrorVisibility");
            OnPropertyChanged("WirelessAddressErrorInfo");

            return allReturn;
        }

        /// <summary>
        /// Checks if the wireless settings provided by the user could be used without a device fault.
        /// </summary>
        /// <returns>Returns true if the settings are acceptable, false if they are not.</returns>
        private bool ValidateWirelessConfig()
        {
            // Checks run in order: SSID present, SSID no longer than 32, then key rules for the
            // security mode. An SSID failure skips the key checks entirely.
            bool allReturn = true;

            // Clearing both messages first means that any text left at the end was produced by
            // this run.
            wirelessConfigErrorInfo = string.Empty;
            wirelessConfigWarningInfo = string.Empty;

            if (!string.IsNullOrEmpty(Data.DataManager.DataStore.NetConfig.WirelessSSID))
            {
                if (Data.DataManager.DataStore.NetConfig.WirelessSSID.Length <= 32)
                {
                    // isWEP and keyLength carry the WEP case out of the switch. WEP keys are
                    // checked after it, while WPA and WPA2 keys are checked inside it.
                    bool isWEP = false;
                    string key = Data.DataManager.DataStore.NetConfig.WirelessSecurityKey;

                    int keyLength = 0;
                    switch (Data.DataManager.DataStore.NetConfig.WirelessSecurity)
                    {
                        case ConfigurationEditors.Types.NetworkConfiguration.WirelessSecurityMode.WEP64:
                            isWEP = true;
                            keyLength = 5;
                            break;
                        case ConfigurationEditors.Types.NetworkConfiguration.WirelessSecurityMode.WEP128:
                            isWEP = true;
                            keyLength = 13;
                            break;
                        case ConfigurationEditors.Types.NetworkConfiguration.WirelessSecurityMode.WEP152:
                            isWEP = true;
                            keyLength = 16;
                            break;

                        case ConfigurationEditors.Types.NetworkConfiguration.WirelessSecurityMode.WPA:
                        case ConfigurationEditors.Types.NetworkConfiguration.WirelessSecurityMode.WPA2:
                            // The length is tested first. A key of the wrong length reports only
                            // the length message, with the WPA_KEY_LEN bounds inserted into the
                            // text.
                            if (key.Length >= ConfigurationEditors.Types.NetworkConfiguration.WPA_KEY_LEN.Item1 && key.Length <= ConfigurationEditors.Types.NetworkConfiguration.WPA_KEY_LEN.Item2)
                            {
                                // Encoding.ASCII replaces each non-ASCII character with '?', so
                                // the round trip returns a different string exactly when the key
                                // contains a non-ASCII character. Example: "café" comes back as
                                // "caf?", which fails.
                                allReturn = key == System.Text.Encoding.ASCII.GetString(System.Text.Encoding.ASCII.GetBytes(key));
                                if (!allReturn)
                                {
                                    wirelessConfigErrorInfo = "The security key contains non-ASCII characters. The key must contain only ASCII characters.";
                                }
                                else
                                {
                                    // Every byte must lie within WPA_KEY_CHAR_RANGE. The loop
                                    // stops at the first byte outside it and reports the
                                    // non-printable message.
                                    foreach (byte cValue in System.Text.Encoding.ASCII.GetBytes(key))
                                    {
                                        if (cValue < ConfigurationEditors.Types.NetworkConfiguration.WPA_KEY_CHAR_RANGE.Item1 || cValue > ConfigurationEditors.Types.NetworkConfiguration.WPA_KEY_CHAR_RANGE.Item2)
                                        {
                                            allReturn = false;
                                            break;
                                        }
                                    }

                                    if (!allReturn)
                                    {
                                        wirelessConfigErrorInfo = "The key contains non-printable ASCII characters. All characters which make up the key must be printable.";
                                    }
                                    else
                                    {
                                        wirelessConfigErrorInfo = string.Empty;
                                    }
                                }
                            }
                            else
                            {
                                wirelessConfigErrorInfo = "The specified key is the wrong length. It must be between " + ConfigurationEditors.Types.NetworkConfiguration.WPA_KEY_LEN.Item1 + " and " + ConfigurationEditors.Types.NetworkConfiguration.WPA_KEY_LEN.Item2 + " printable ASCII characters.";
                                allReturn = false;
                            }

                            break;
                        // Open and any other unlisted mode have no key to check, so only the SSID
                        // rules apply to them.
                        default:
                            break;
                    }

                    if (isWEP)
                    {
                        // WEP needs an exact length. Example: WEP128 requires 13 characters, so a
                        // 12- or 14-character key gets the wrong-length message quoting 13. WEP
                        // keys pass the ASCII round trip only, not the printable range used for
                        // WPA.
                        if (key.Length == keyLength)
                        {
                            allReturn = key == System.Text.Encoding.ASCII.GetString(System.Text.Encoding.ASCII.GetBytes(key));

                            if (!allReturn)
                            {
                                wirelessConfigErrorInfo = "The security key contains non-ASCII characters. The key must contain only ASCII characters.";
                            }
                            else
                            {
                                WirelessConfigErrorInfo = string.Empty;
                            }
                        }
                        else
                        {
                            wirelessConfigErrorInfo = "The security key is the wrong length. For the selected security mode, the key must contain exactly " + keyLength + " ASCII characters.";
                            allReturn = false;
                        }

                        // The WEP warning is set whether or not the key passed.
                        // WirelessConfigWarningVisibility still shows it only once no error
                        // remains.
                        wirelessConfigWarningInfo = "The use of WEP-based security is strongly discouraged and should only be used if absolutely necessary." +
                        "\nIf possible, you should consider switching to another security mode.";
                    }
                }
                else
                {
                    wirelessConfigErrorInfo = "The specified wireless SSID is too long. The maximum permitted length is " + 32 + " bytes";
                    allReturn = false;
                }
            }
            else
            {
                wirelessConfigErrorInfo = "The wireless SSID is empty.";
                allReturn = false;
            }

            // Visibility and text notifications for both panels are raised on every path,
            // including the SSID failures.
            OnPropertyChanged("WirelessConfigWarningVisibility");
            OnPropertyChanged("WirelessConfigWarningInfo");
            OnPropertyChanged("WirelessConfigErrorVisibility");
            OnPropertyChanged("WirelessConfigErrorInfo");

            return allReturn;
        }

        /// <summary>
        /// Checks whether a static address configuration input is valid.
        /// </summary>
        /// <param name="type">Address configuration type.</param>
        /// <param name="error">Returned error message.</param>
        /// <returns>Returns true if the configuration input is valid.</returns>
        private bool ValidateStaticAddressConfig(ConfigurationEditors.Types.NetworkConfiguration.ConnectionType type, out string error)
        {
            // allReturn also records whether the connection type was recognised. An unknown type
            // leaves it false, skips all checks and returns with an empty error.
            bool allReturn = false;
            error = string.Empty;

            System.Net.IPAddress ip, netmask;

            switch (type)
            {
                case ConfigurationEditors.Types.NetworkConfiguration.ConnectionType.Ethernet:
                    ip = Data.DataManager.DataStore.NetConfig.EthernetStaticAddress.IP;
                    netmask = Data.DataManager.DataStore.NetConfig.EthernetStaticNetmask.IP;
                    allReturn = true;
                    break;
                case ConfigurationEditors.Types.NetworkConfiguration.ConnectionType.Wireless:
                    ip = Data.DataManager.DataStore.NetConfig.WirelessStaticAddress.IP;
                    netmask = Data.DataManager.DataStore.NetConfig.WirelessStaticNetmask.IP;
                    allReturn = true;
                    break;
                default:
                    ip = System.Net.IPAddress.Parse("0.0.0.0");
                    netmask = System.Net.IPAddress.Parse("0.0.0.0");
                    break;
            }

            if (allReturn)
            {
                List<System.Net.IPAddress> addresses = new List<System.Net.IPAddress>();
                addresses.Add(ip);
                addresses.Add(netmask);

                foreach (var address in addresses)
                {
                    // Each address must be IPv4 and not 0.0.0.0. The first one that fails stops
                    // the loop and produces the generic invalid-address message.
                    if (address.Equals(System.Net.IPAddress.Parse("0.0.0.0")) || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        allReturn = false;
                        break;
                    }
                }

                if (!allReturn)
                {
                    error = "One or more of the entered IP addresses are not valid.";
                }
                else
                {
                    int bitLength;

                    // Support.SubnetMask.Validate judges the mask and outputs its bit length. A
                    // mask it rejects fails the check with the subnet-mask message.
                    if (Support.SubnetMask.Validate(netmask, out bitLength))
                    {
                        if (Support.SubnetMask.CreateByHostBitLength(bitLength).Equals(netmask))
                        {
                            // On success this text is stored as the message. It stays hidden
                            // because the error flag is derived from the true return value.
                            error = "No errors!";
                        }
                    }
                    else
                    {
                        allReturn = false;
                        error = "The subnet mask is invalid.";
                    }
                }
            }

            return allReturn;
        }

        /// <summary>
        /// Checks whether a DHCP address configuration input is valid.
        /// </summary>
        /// <param name="type">Address configuration type.</param>
        /// <param name="error">Returned error message.</param>
        /// <returns>Returns true if the configuration input is valid.</returns>
        private bool ValidateDHCPServerConfig(ConfigurationEditors.Types.NetworkConfiguration.ConnectionType type, out string error)
        {
            bool allReturn = false;
            error = string.Empty;

            System.Net.IPAddress ip, netmask, start, end;

            // For a DHCP server, the interface's static address and netmask serve as the server's
            // own address and mask. The pool start and end come alongside them, and all four must
            // pass the same IPv4, non-zero test.
            switch (type)
            {
                case ConfigurationEditors.Types.NetworkConfiguration.ConnectionType.Ethernet:
                    ip = Data.DataManager.DataStore.NetConfig.EthernetStaticAddress.IP;
                    netmask = Data.DataManager.DataStore.NetConfig.EthernetStaticNetmask.IP;
                    start = Data.DataManager.DataStore.NetConfig.EthernetDHCPStartAddress.IP;
                    end = Data.DataManager.DataStore.NetConfig.EthernetDHCPEndAddress.IP;
                    allReturn = true;
                    break;
                case ConfigurationEditors.Types.NetworkConfiguration.ConnectionType.Wireless:
                    ip = Data.DataManager.DataStore.NetConfig.WirelessStaticAddress.IP;
                    netmask = Data.DataManager.DataStore.NetConfig.WirelessStaticNetmask.IP;
                    start = Data.DataManager.DataStore.NetConfig.WirelessDHCPStartAddress.IP;
                    end = Data.DataManager.DataStore.NetConfig.WirelessDHCPEndAddress.IP;
                    allReturn = true;
                    break;
                default:
                    ip = System.Net.IPAddress.Parse("0.0.0.0");
                    netmask = System.Net.IPAddress.Parse("0.0.0.0");
                    start = System.Net.IPAddress.Parse("0.0.0.0");
                    end = System.Net.IPAddress.Parse("0.0.0.0");

                    break;
            }

            if (allReturn)
            {
                List<System.Net.IPAddress> addresses = new List<System.Net.IPAddress>();
                addresses.Add(ip);
                addresses.Add(netmask);
                addresses.Add(start);
                addresses.Add(end);

                foreach (var address in addresses)
                {
                    if (address.Equals(System.Net.IPAddress.Parse("0.0.0.0")) || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        allReturn = false;
                        break;
                    }
                }

                if (!allReturn)
                {
                    error = "One or more of the entered IP addresses are not valid.";
                }
                else
                {
                    // Only a result of exactly -1 from Compare passes. Any other result produces
                    // the illogical-range message.
                    if (Support.IPAddressExtensions.Compare(start, end) == -1)
                    {
                        int bitLength;

                        if (Support.SubnetMask.Validate(netmask, out bitLength))
                        {
                            // The mask rebuilt from its bit length must equal the entered mask.
                            // Otherwise it is rejected with the same message as a failed Validate.
                            if (Support.SubnetMask.CreateByHostBitLength(bitLength).Equals(netmask))
                            {
                                // The network address is computed only for inclusion in the
                                // failure message.
                                var network = Support.IPAddressExtensions.GetNetworkAddress(ip, netmask);
                                List<System.Net.IPAddress> DHCPAddresses = new List<System.Net.IPAddress>();
                                DHCPAddresses.Add(ip);
                                DHCPAddresses.Add(start);
                                DHCPAddresses.Add(end);

                                // Every pairing of server address, start and end, each with itself
                                // included, must fall in the same subnet under the entered mask.
                                // Any mismatch sets allReturn false.
                                foreach (var address in DHCPAddresses)
                                {
                                    List<System.Net.IPAddress> checkAddresses = new List<System.Net.IPAddress>();
                                    checkAddresses.Add(ip);
                                    checkAddresses.Add(start);
                                    checkAddresses.Add(end);

                                    foreach (var sAddress in checkAddresses)
                                    {
                                        if (!Support.IPAddressExtensions.IsInSameSubnet(address, sAddress, netmask))
                                        {
                                            allReturn = false;
                                            break;
                                        }

                                        if (!allReturn)
                                            break;
                                    }
                                }

                                if (!allReturn)
                                {
                                    // 32 - bitLength turns the host bit count passed to
                                    // CreateByHostBitLength into a prefix length. Example:
                                    // bitLength 8 prints as network/24.
                                    error = "One or more of the entered IP addresses are not within the same logical network of " + network.ToString() + "/" + (32 - bitLength).ToString() + ".";
                                }
                                else
                                {
                                    // The success text stays hidden, since the caller shows the
                                    // panel only when this method returns false.
                                    error = "No errors!";
                                }
                            }
                            else
                            {
                                allReturn = false;
                                error = "The subnet mask is invalid.";
                            }
                        }
                        else
                        {
                            allReturn = false;
                            error = "The subnet mask is invalid.";
                        }
                    }
                    else
                    {
                        allReturn = false;
                        error = "The DHCP start and end addresses are illogical.";
                    }
                }
            }

            return allReturn;
        }

        /// <summary>
        /// The non-short-circuit &amp; makes all three validators run even after one fails. Every
        /// panel's messages and flags are therefore refreshed in one call, and the result is true
        /// only when all three pass.
        /// </summary>
        internal bool CheckConfig()
        {
            // Every check here!!!
            return ValidateAddressInputs() & ValidateWirelessConfig() & ValidateManagementSettings();
        }

        public void UpdateView()
        {
            // An empty name tells WPF that every property changed. This is how changes to the data
            // store or the selected variant reach the view, because the getters read those sources
            // directly and this class does not observe them.
            OnPropertyChanged(string.Empty);
        }

        #region INotifyPropertyChanged Implementation

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigns and raises PropertyChanged only when EqualityComparer&lt;T&gt;.Default reports a
        /// difference, and returns whether a change happened. propertyName defaults to the calling
        /// member's name.
        /// </summary>
        protected bool SetProperty<T>(
            ref T field, T value,
            [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name when none is passed. Callers here
        /// pass names explicitly, or an empty string meaning all properties. The null-conditional
        /// invoke does nothing when there are no subscribers.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(caller));
        }

        #endregion

    }
}
