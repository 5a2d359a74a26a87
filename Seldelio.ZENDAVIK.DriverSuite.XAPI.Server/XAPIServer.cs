using System;
using System.Collections.Generic;
using System.ServiceModel;
using Seldelio.ZENDAVIK.CAN.Types;
using Seldelio.ZENDAVIK.Config;
using Seldelio.ZENDAVIK.DriverSuite.RP1210.Server;
using Seldelio.ZENDAVIK.DriverSuite.UGAS.ProtocolHandlers;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.J1708.Types;
using Seldelio.ZENDAVIK.Support.Types;
using System.Diagnostics;

namespace Seldelio.ZENDAVIK.DriverSuite.XAPI.Server
{
    /// <summary>
    /// A class that implments XAPI's provider functionality
    /// </summary>
    public class XAPIServer
    {
        /// <summary>
        /// A delegate signature to be used when handling J1708 messages from a XAPI client.
        /// </summary>
        /// <param name="raw">A <see cref="System.Collections.Generic.List{byte}"/> containing the raw bytes of the J1708 message being sent.</param>
        public delegate void SendJ1708MessageDelegate(List<byte> raw);
        private ServiceHost nativeServiceHost;
        private ServiceHost legacyServiceHost;
        private ServiceHost controlServiceHost;
        private NativeServer nativeServer;
        private LegacyServer legacyServer;
        private ControlServer controlServer;
        /// <summary>
        /// This holds the combined connection list reported through ConnectionInfoChanged. Only
        /// legacy entries are added to it in the code shown.
        /// </summary>
        private List<XAPIConnectionInfo> connectionTracker;
        private RP1210Server rp1210Server;
        private XAPIProvider provider;

        /// <summary>
        /// This holds the last target connection state passed to
        /// NotifyTargetConnectionStateChanged. It starts as disconnected.
        /// </summary>
        static bool lastConnectedState = false;

        /// <summary>
        /// Registers for notifications that the connection state has changed.
        /// </summary>
        public event XAPIDelegates.XAPIConnectionInfoChangedDelegate ConnectionInfoChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="XAPIServer" /> class.
        /// </summary>
        /// <param name="provider">A reference to the <see cref="XAPIProvider" /> that implements XAPI for J2534.</param>
        /// <param name="settings">A reference to the <see cref="SystemSettings" /> object that will specify the behavior of the server.</param>
        public XAPIServer(XAPIProvider provider, SystemSettings settings)
        {
            this.provider = provider;
            connectionTracker = new List<XAPIConnectionInfo>();
            // The RP1210 server gets delegates bound to the provider, not the provider itself. It
            // has to exist before the legacy server, which takes it by ref.
            rp1210Server = new RP1210Server(
                this.provider.SendCANFrame,
                this.provider.SendCANFrames,
                this.provider.SendJ1708Message,
                this.provider.IsHardwareConnected,
                this.provider.SubscribeData,
                this.provider.UnsubscribeData,
                settings,
                this.provider.GetConnectionTime);
            nativeServer = new NativeServer(this.provider);
            // The ConnectionInfoChanged handler is attached before any host opens. This way no
            // legacy connection change can fire before the tracker is listening.
            legacyServer = new LegacyServer(ref rp1210Server, this.provider.IsHardwareConnected, this.provider.SelectedCANBusChanged);
            legacyServer.ConnectionInfoChanged += LegacyConnectionInfoChanged;
            controlServer = new ControlServer(this.provider);

            // ServiceHost is given an instance here, so each contract runs as a single shared
            // object. That object serves every client on its pipe.
            nativeServiceHost = new ServiceHost(nativeServer);
            var nativebinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
            nativebinding.TransferMode = TransferMode.Buffered;
            // 40960 * 10 = 409600 bytes. The received-message size and the buffer size are set to
            // the same value because buffered transfer needs MaxBufferSize to equal
            // MaxReceivedMessageSize.
            nativebinding.MaxReceivedMessageSize = 40960 * 10;
            nativebinding.MaxBufferSize = 40960 * 10;
            // A pipe session that gets no message for 10 seconds is dropped. Clients must call
            // within that window to keep the session open.
            nativebinding.ReceiveTimeout = TimeSpan.FromSeconds(10);
            nativebinding.MaxBufferPoolSize = 40960 * 10;
            // The close timeout is kept short so that Shutdown does not block long waiting on
            // connected clients.
            nativeServiceHost.CloseTimeout = TimeSpan.FromMilliseconds(100);
            nativeServiceHost.AddServiceEndpoint(typeof(IXAPIServiceContractNative), nativebinding, "net.pipe://localhost/seldelio/zendavik/xapiserver/native");
            // Open throws if the pipe address is already in use. Any host opened earlier in this
            // constructor would then stay open.
            nativeServiceHost.Open();
            legacyServiceHost = new ServiceHost(legacyServer);
            // The legacy binding keeps the default sizes and receive timeout. Legacy messages
            // larger than the default limit are rejected.
            var legacybinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
            legacybinding.TransferMode = TransferMode.Buffered;
            legacyServiceHost.CloseTimeout = TimeSpan.FromMilliseconds(100);
            legacyServiceHost.AddServiceEndpoint(typeof(IXAPIServiceContractLegacy), legacybinding, "net.pipe://localhost/seldelio/zendavik/xapiserver/legacy");
            legacyServiceHost.Open();
            controlServiceHost = new ServiceHost(controlServer);
            var controlBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
            controlBinding.TransferMode = TransferMode.Buffered;
            controlBinding.MaxReceivedMessageSize = 40960 * 10;
            controlBinding.MaxBufferSize = 40960 * 10;
            controlBinding.ReceiveTimeout = TimeSpan.FromSeconds(10);
            controlBinding.MaxBufferPoolSize = 40960 * 10;
            controlServiceHost.CloseTimeout = TimeSpan.FromMilliseconds(100);
            controlServiceHost.AddServiceEndpoint(typeof(IXAPIServiceContractControl), controlBinding, "net.pipe://localhost/seldelio/zendavik/xapiserver/control");
            controlServiceHost.Open();
        }

        /// <summary>
        /// Dispatches a file sent from the target to the native client
        /// </summary>
        /// <param name="uid">The uid.</param>
        /// <param name="data">The file transfer payload.</param>
        public void DispatchIncomingFileToNative(Guid uid, FileTransferData data)
        {
            nativeServer.DispatchIncomingFileToNative(uid, data);
        }

        /// <summary>
        /// Notifies the file transfer complete.
        /// </summary>
        /// <param name="uid">The uid.</param>
        /// <param name="fileTransferId">The file transfer identifier.</param>
        /// <param name="success">if set to <c>true</c> [success].</param>
        public void NotifyFileTransferComplete(Guid uid, Guid fileTransferId, bool success)
        {
            nativeServer.NotifyFileTransferComplete(uid, fileTransferId, success);
        }

        /// <summary>
        /// Gets the legacy connection information.
        /// </summary>
        /// <returns> A list of connections as a result of getting the connection information via the legacy IXAPIServiceContract interface.</returns>
        public List<XAPIConnectionInfo> GetLegacyConnectionInfo()
        {
            return legacyServer.GetConnectionInfo();
        }

        /// <summary>
        /// Notifies all clients that register for connection events of the target configuration once it has been received after establising a connection.
        /// </summary>
        /// <param name="config">An TargetConfiguration object with information about the connected target.</param>
        public void NotifyTargetConfigurationReceived(TargetConfiguration config)
        {
            nativeServer.NotifyTargetConfigurationReceived(config);
        }

        /// <summary>
        /// Notifies all clients that register for connection events that XAPI connections have changed.
        /// </summary>
        /// <param name="connections">A <see cref="List{XAPIConnectionInfo}" /> containing information about the active own XAPI connections.</param>
        public void NotifyXAPIConnectionsChanged(List<XAPIConnectionInfo> connections)
        {
            nativeServer.NotifyXAPIConnectionsChanged(connections);
        }

        /// <summary>
        /// Notifies all clients that register for connection events that the connection has either been made to a target or a target has been disconnected from.
        /// </summary>
        /// <param name="connected">true if a connection to a target has been made or false if a connection has been lost.</param>
        /// <param name="targetInfo">Additional information about the conenction state change such as if it was secure or not.</param>
        public void NotifyTargetConnectionStateChanged(bool connected, TargetInfo targetInfo)
        {
            // lastConnectedState is static, so the edge check is shared by every XAPIServer
            // instance in the process. Only a real change of state reaches the RP1210 server, and
            // only when DLA is enabled. The native and control clients are told on every call,
            // repeats included.
            if (lastConnectedState != connected)
            {
                // The state is recorded even when DLA is disabled. If DLA is enabled later, a
                // repeat of the same state will not be forwarded to the RP1210 server.
                lastConnectedState = connected;
                if (CANMessaging.IsDLAEnabled())
                    rp1210Server.NotifyTargetConnectionStateChanged(connected);
            }
            nativeServer.NotifyTargetConnectionStateChanged(connected, targetInfo);
            controlServer.NotifyTargetConnectionStateChanged(connected, targetInfo);
        }

        /// <summary>
        /// Notifies all clients that register for connection events that the repgrogrmming operation has changed state.
        /// </summary>
        /// <param name="state">A <see cref="ReprogrammingOperationState" /> indicating the state of the oepration.</param>
        /// <param name="status">A <see cref="string" /> indicating more descriptive information about the operation if needed.</param>
        /// <param name="percentageComplete">An int indicating if the operation is in progress how much is left to do.</param>
        /// <param name="completionTime">A double indicating how long it took to compelte the operation.</param>
        /// <param name="failureCode">If the operation failed this int will have a non-zero failure code which may be decoded.</param>
        public void NotifyReprogrammingOperationStateChanged(ReprogrammingOperationState state, string status, int percentageComplete, double completionTime, int failureCode)
        {
            nativeServer.NotifyReprogrammingOperationStateChanged(state, status, percentageComplete, completionTime, failureCode);
        }

        /// <summary>
        /// Notifies all clients that register for connection events that the state of the USB Hardware device has changed.
        /// </summary>
        /// <param name="usb">A <see cref="USBConnectionInfo" /> object with more information about the USB Hardware device.</param>
        public void NotifyUSBConnectionInfoChanged(USBConnectionInfo usb)
        {
            nativeServer.NotifyUSBConnectionInfoChanged(usb);
        }

        /// <summary>
        /// Notifies the product identifier data changed.
        /// </summary>
        /// <param name="pid">The pid.</param>
        public void NotifyProductIdDataChanged(ProductIdData pid)
        {
            nativeServer.NotifyProductIdDataChanged(pid);
        }

        /// <summary>
        /// Instructs the XAPI server to shut down activities on the provider.
        /// </summary>
        public void Shutdown()
        {
            // The RP1210 server stops first so that no bus traffic reaches legacy clients while
            // the hosts close.
            rp1210Server.Shutdown();
            nativeServiceHost.Close();
            legacyServiceHost.Close();
            controlServiceHost.Close();
            nativeServer.Shutdown();
            controlServer.Shutdown();
        }

        /// <summary>
        /// Notifies that the configuration transfer state has changed.
        /// </summary>
        /// <param name="state">The state.</param>
        /// <param name="description">The description.</param>
        public void NotifyConfigTransferState(XAPICommon.ConfigurationTransferState state, string description, int percentageComplete)
        {
            nativeServer.NotifyConfigTransferState(state, description, percentageComplete);
        }

        /// <summary>
        /// Returns the list of CAN buses that are selected on each target.
        /// </summary>
        /// <returns>
        /// List of selected CANBuses.
        /// </returns>
        public List<TargetCANBus> GetSelectedCANBusList()
        {
            // This returns a fresh list, so callers can change it without touching the legacy
            // server's state.
            List<TargetCANBus> ret = new List<TargetCANBus>();
            ret.AddRange(legacyServer.GetSelectedCANBusList());
            return ret;
        }

        /// <summary>
        /// Notifies the hardware state.
        /// </summary>
        /// <param name="isConnected">if set to <c>true</c> [is connected].</param>
        /// <param name="usb">The usb.</param>
        public void NotifyHardwareState(bool isConnected, USBConnectionInfo usb)
        {
            nativeServer.NotifyHardwareState(isConnected, usb); 
        }

        /// <summary>
        /// Tells the server that a connection info object has changed.  The can bus has been changed on a connection of type Legacy.
        /// </summary>
        /// <param name="c">c.</param>
        public void ClientSelectedCANBusChanged(XAPIConnectionInfo c)
        {
            legacyServer.ClientSelectedCANBusChanged(c);
        }

        /// <summary>
        /// Terminates the clients.
        /// </summary>
        /// <param name="ci">The ci.</param>
        /// <returns>Tru or false to indicate the success of the operation</returns>
        public Boolean TerminateClients(List<XAPIConnectionInfo> ci)
        {
            // An empty list returns false and terminates nothing.
            Boolean ret = false;
            if (ci.Count > 0)
            {
                // Make sure they are all the same type for client type
                ret = true;
                XAPIConnectionType current = ci[0].ConnectionType;
                foreach (XAPIConnectionInfo c in ci)
                {
                    // A list that mixes connection types is rejected as a whole, and no client in
                    // it is terminated.
                    if (c.ConnectionType != current)
                    {
                        ret = false;
                        break;
                    }
                }
                // Only Legacy connections are actually terminated. A uniform list of another type
                // still returns true, even though nothing is done.
                if (ret)
                {
                    if (current == XAPIConnectionType.Legacy)
                    {
                        legacyServer.TerminateClients(ci);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Processes an incoming CAN message.
        /// </summary>
        /// <param name="cf">A <see cref="CANFrame" /> object containing a description of the message.</param>
        /// <param name="isDLAEnabled">true if the device is engaged in data link adapter mode.</param>
        public void ProcessCANMessage(CANFrame cf, bool isDLAEnabled)
        {
            // With DLA disabled the frame is silently dropped, so RP1210 clients see only traffic
            // received while the adapter is in DLA mode.
            if (isDLAEnabled)
            {
                rp1210Server.AcceptCANMessage(cf);
            }
        }

        /// <summary>
        /// Processes incoming CAN messages
        /// </summary>
        /// <param name="frames">A <see cref="List{CANFrame}"/> containing the messages.</param>
        /// <param name="isDLAEnabled">true if the device is engaged in data link adapter mode.</param>
        public void ProcessCANMessages(List<CANFrame> frames, bool isDLAEnabled)
        {
            if (isDLAEnabled)
            {
                rp1210Server.AcceptCANMessages(frames);
            }
        }

        /// <summary>
        /// Processes incoming J1708 messages.
        /// </summary>
        /// <param name="msg">A <see cref="J1708Types.J1708Message"/> containing the message.</param>
        /// <param name="isDLAEnabled">true if the device is engaged in data link adapter mode.</param>
        public void ProcessJ1708Message(J1708Types.J1708Message msg, bool isDLAEnabled)
        {
            if (isDLAEnabled)
            {
                rp1210Server.AcceptJ1708Message(msg);
            }
        }

        void LegacyConnectionInfoChanged(List<XAPIConnectionInfo> legacyConnections)
        {
            Debug.Print("Connection State Changed");
            // The legacy server reports its full current set each time. Every Legacy entry is
            // replaced, and entries of other types in the tracker are kept.
            connectionTracker.RemoveAll(x => (x.ConnectionType == XAPIConnectionType.Legacy));
            connectionTracker.AddRange(legacyConnections);
            if (ConnectionInfoChanged != null)
            {
                // Subscribers get a copy, so later changes to the tracker do not alter a list they
                // are still holding. The handler runs on whichever thread the legacy server raises
                // the event from, and the tracker itself has no lock.
                ConnectionInfoChanged(new List<XAPIConnectionInfo>(connectionTracker));
            }
        }
    }
}
