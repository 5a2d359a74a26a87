using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.RP1210.Shared;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.ViewModels
{
    /// <summary>
    /// View model for one client's details. It holds a snapshot of the client's connection info and
    /// swaps in a fresh copy from the driver on each timer tick.
    /// </summary>
    public class ClientStatusControlViewModel : INotifyPropertyChanged
    {
        #region Constructor

        public ClientStatusControlViewModel(XAPIClient xapi, XAPIConnectionInfo i)
        {
            zendavikClient = xapi;
            clientInfo = i;
            lastKnownInfo = i;
            // System.Timers.Timer repeats by default, so refreshes run every interval after Start.
            // The first refresh comes one interval after construction; until then ClientInfo is
            // the snapshot passed in.
            statsUpdateTimer = new Timer();
            statsUpdateTimer.Elapsed += StatsUpdater;
            statsUpdateTimer.Interval = STATS_UPDATE_INTERVAL_ms;
            statsUpdateTimer.Start();
        }

        #endregion Constructor

        #region Data Members

        private const int STATS_UPDATE_INTERVAL_ms = 1000;

        private XAPIConnectionInfo clientInfo;
        private XAPIConnectionInfo lastKnownInfo;
        private XAPIClient zendavikClient;
        private Timer statsUpdateTimer;

        #endregion Data Members

        #region Properties

        public XAPIConnectionInfo ClientInfo
        {
            get { return clientInfo; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Elapsed is raised on a thread-pool thread, so this handler runs off the UI thread.
        /// </summary>
        private void StatsUpdater(object sender, EventArgs e)
        {
            // Any exception ends this tick without a notification, and the next tick tries again.
            try
            {
                // The full list is fetched on every tick, and this client's entry is picked out by
                // Uid. If no entry has this Uid, clientInfo becomes null, and the Visibility
                // getters then report Collapsed.
                clientInfo = zendavikClient.GetXAPIConnectionInfo().Where(x => x.Uid == lastKnownInfo.Uid).FirstOrDefault();
                if (clientInfo != null)
                {
                    clientInfo.SetSelectedCANBusChanged(zendavikClient.ClientSelectedCANBusChanged);
                    lastKnownInfo = clientInfo;
                }
                OnPropertyChanged("ClientInfo");
            }
            catch { }
        }

        #endregion Methods

        #region Display Methods

        /// <summary>
        /// Each Visibility getter gives Collapsed while clientInfo is null, so the view can bind
        /// before any info is present.
        /// </summary>
        public Visibility LegacyConnectionVisibility
        {
            get
            {
                var v = Visibility.Collapsed;

                if (clientInfo != null)
                {
                    v = clientInfo.ConnectionType == XAPIConnectionType.Legacy ? Visibility.Visible : Visibility.Collapsed;
                }

                return v;
            }
        }

        public Visibility J1939InfoVisibility
        {
            get
            {
                var v = Visibility.Collapsed;

                if (clientInfo != null)
                {
                    // The && short-circuits, so Legacy is read only when the connection type is
                    // Legacy.
                    v = clientInfo.ConnectionType == XAPIConnectionType.Legacy
                        && clientInfo.Legacy.Protocol == RP1210Parameters.ConnectionProtocol.J1939
                            ? Visibility.Visible : Visibility.Collapsed;
                }

                return v;
            }
        }

        public Visibility CANInfoVisibility
        {
            get
            {
                var v = Visibility.Collapsed;

                if (clientInfo != null)
                {
                    v = clientInfo.ConnectionType == XAPIConnectionType.Legacy
                        && clientInfo.Legacy.Protocol == RP1210Parameters.ConnectionProtocol.CAN
                            ? Visibility.Visible : Visibility.Collapsed;
                }

                return v;
            }
        }

        public Visibility J1708InfoVisibility
        {
            get
            {
                var v = Visibility.Collapsed;

                if (clientInfo != null)
                {
                    v = clientInfo.ConnectionType == XAPIConnectionType.Legacy
                        && clientInfo.Legacy.Protocol == RP1210Parameters.ConnectionProtocol.J1708
                            ? Visibility.Visible : Visibility.Collapsed;
                }

                return v;
            }
        }

        public Visibility CANConnectionVisibility
        {
            get
            {
                var v = Visibility.Collapsed;

                if (clientInfo != null)
                {
                    // CAN and J1939 share this section because J1939 is carried on a CAN bus.
                    // J1708 and every non-legacy connection stay Collapsed.
                    v = clientInfo.ConnectionType == XAPIConnectionType.Legacy
                        && (clientInfo.Legacy.Protocol == RP1210Parameters.ConnectionProtocol.CAN
                            || clientInfo.Legacy.Protocol == RP1210Parameters.ConnectionProtocol.J1939)
                                ? Visibility.Visible : Visibility.Collapsed;
                }

                return v;
            }
        }

        #endregion Display Methods

        /// <summary>
        /// Multicast event for property change notifications.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Checks if a property already matches a desired value.  Sets the property and
        /// notifies listeners only when necessary.
        /// </summary>
        /// <typeparam name="T">Type of the property.</typeparam>
        /// <param name="field">Reference to a property with both getter and setter.</param>
        /// <param name="value">Desired value for the property.</param>
        /// <param name="propertyName">Name of the property used to notify listeners.  This
        /// value is optional and can be provided automatically when invoked from compilers that
        /// support CallerMemberName.</param>
        /// <returns>True if the value was changed, false if the existing value matched the
        /// desired value.</returns>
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

        /// <summary>
        /// Notifies listeners that a property value has changed.
        /// </summary>
        /// <param name="caller">Name of the property used to notify listeners.  This
        /// value is optional and can be provided automatically when invoked from compilers
        /// that support <see cref="CallerMemberNameAttribute"/>.</param>
        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(caller));
        }
    }
}
