using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Controls;
using Seldelio.ZENDAVIK.WPF.Controls;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.Windows;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using System.Windows;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.ViewModels
{
    /// <summary>
    /// View model for one application's window. It keeps one SimpleClient entry per client of that
    /// application, and at most one entry in Clients is marked Selected at a time.
    /// </summary>
    public class ClientStatusWindowViewModel : INotifyPropertyChanged
    {
        #region Constructor

        public ClientStatusWindowViewModel(ConnectedApplication app, XAPIClient xapi)
        {
            clientInfo = app;
            zendavikClient = xapi;

            Clients = new List<SimpleClient>();

            // OnSelectedChanged is a static event. Subscribing here attaches this view model to
            // the SimpleClient type rather than to the entries created below.
            SimpleClient.OnSelectedChanged += SelectedClientChanged;

            // Numbering starts at 1, so the third client gets Index 3 and is labelled "Client 3".
            int idx = 1;
            foreach (var c in clientInfo.Clients)
            {
                Clients.Add(new SimpleClient() { Index = idx++, Content = new ClientStatusControl(zendavikClient, c) });
            }

            // With no clients, Clients[0] throws ArgumentOutOfRangeException, which is swallowed.
            // In that case nothing is selected and SelectedClient stays null.
            try
            {
                SelectClient(Clients[0]);
            }
            catch { }
        }

        #endregion Constructor

        #region Data Members

        private const int STATS_UPDATE_INTERVAL_ms = 1000;

        private ConnectedApplication clientInfo;
        private XAPIClient zendavikClient;

        #endregion Data Members

        #region Properties

        public List<SimpleClient> Clients { get; private set; }

        public SimpleClient SelectedClient { get; set; }

        #endregion Properties

        #region Event Handlers

        private void SelectedClientChanged(SimpleClient a)
        {
            SelectClient(a);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Every flag is cleared before a's is set, so a ends up Selected even when it is already
        /// in the list. Afterwards no other entry in Clients is Selected.
        /// </summary>
        private void SelectClient(SimpleClient a)
        {
            foreach (SimpleClient c in Clients)
            {
                c.Selected = false;
            }

            a.Selected = true;

            SelectedClient = a;

            // The list instance itself is unchanged; raising Clients makes bindings read it again
            // so the new flags show.
            OnPropertyChanged("Clients");
            OnPropertyChanged("SelectedClient");
        }

        #endregion

        #region Helper Classes

        /// <summary>
        /// One entry in the client list. It carries a numbered label, its status control as
        /// Content, and a command that raises the static selection event.
        /// </summary>
        public class SimpleClient : INotifyPropertyChanged
        {
            #region Constructors

            public SimpleClient()
            {
                Selected = false;
            }

            #endregion

            #region Data Members

            private ICommand command;

            private bool selected;

            #endregion

            #region Properties

            public UserControl Content { get; set; }
            public int Index { get; set; }
            public string ClientName
            {
                get
                {
                    return "Client " + Index;
                }
            }
            public bool Selected
            {
                get { return selected; }
                // Selected is raised on every set, even when the value does not change.
                set { selected = value; OnPropertyChanged("Selected"); }
            }

            public ICommand Command
            {
                get
                {
                    // The command is created on first read and reused after that. It can always
                    // execute and ignores its parameter.
                    if (command == null)
                        command = new RelayCommand(
                          param => Select(),
                          param => true);
                    return command;
                }
            }

            #endregion

            #region Events

            public delegate void SelectedChangedDelegate(SimpleClient s);

            /// <summary>
            /// Static event, raised for whichever instance calls Select; that instance passes
            /// itself as the argument.
            /// </summary>
            public static event SelectedChangedDelegate OnSelectedChanged;

            #endregion

            #region Methods

            private void Select()
            {
                if (null != OnSelectedChanged)
                {
                    OnSelectedChanged(this);
                }
            }

            #endregion

            ////////////////////////////////////////////////////////////////////////////
            // BOOILERPLATE BELOW THIS LINE ////////////////////////////////////////////
            ////////////////////////////////////////////////////////////////////////////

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

            ////////////////////////////////////////////////////////////////////////////
            // BOOILERPLATE ABOVE THIS LINE ////////////////////////////////////////////
            ////////////////////////////////////////////////////////////////////////////
        }

        #endregion Helper Classes

        #region Display Properties

        /// <summary>
        /// Falls back to the bare title when no application info was given.
        /// </summary>
        public string WindowTitle
        {
            get
            {
                if (clientInfo != null)
                {
                    return "Client Information - " + clientInfo.CallingAssemblyName;
                }
                else
                {
                    return "Client Information";
                }
            }
        }

        #endregion Display Properties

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
