/*
 * Exposes the RP1210 legacy interface as a WCF service and forwards each call to a shared
 * RP1210Server. Connecting registers the caller's duplex callbacks with that server and records
 * its connection info in a table keyed by the client id the server hands out. Disconnecting, or
 * TerminateClients, removes the entry again. Each change to the table raises ConnectionInfoChanged
 * with a new list of the entries. Reads, sends and J1939 address calls first ask the
 * IsHardwareConnected delegate and return fixed codes without reaching the server when no hardware
 * is present.
 */
using System;
using System.Collections.Generic;
using Seldelio.ZENDAVIK.J1939.Types;
using Seldelio.ZENDAVIK.J1708.Types;
using System.Linq;
using System.ServiceModel;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.DriverSuite.RP1210.Server;
using Seldelio.ZENDAVIK.DriverSuite.RP1210.Shared;
using Seldelio.ZENDAVIK.CAN.Types;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.DriverSuite.XAPI.Server
{
    /// <summary>
    /// A single instance handles all calls concurrently, which is why changes to the table lock
    /// connectionInfoTable.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
                      ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal class LegacyServer : IXAPIServiceContractLegacy
    {
        #region Delegates/Events
        /// <summary>
        /// Receives a new list on every add, remove or terminate. Handlers run on the calling
        /// thread, and for adds they run while connectionInfoTable is locked.
        /// </summary>
        public event XAPIDelegates.XAPIConnectionInfoChangedDelegate ConnectionInfoChanged;
        #endregion

        #region fields and properties
        /// <summary>
        /// The constructor's ref parameter only copies the reference once, so reassigning the
        /// caller's variable later does not change this field.
        /// </summary>
        private RP1210Server rp1210Server;
        private Dictionary<Int16, XAPIConnectionInfo> connectionInfoTable;
        /// <summary>
        /// RP1210LookupError can describe only the code listed here; every other code yields an
        /// empty text.
        /// </summary>
        private Dictionary<Int16, String> errorCodeLookup = new Dictionary<short, string>()
        {
            {453, "Adapter not responding." }
        };
        /// <summary>
        /// Handed to each new connection info and also called once right after each successful
        /// connect.
        /// </summary>
        private XAPIDelegates.SelectedCANBusChangedDelegate SelectedCANBusChanged;
        private Support.Delegates.IsHardwareConnectedDelegate IsHardwareConnected;
        #endregion

        public LegacyServer(ref RP1210Server rp1210Server, Support.Delegates.IsHardwareConnectedDelegate isHardwareConnected, XAPIDelegates.SelectedCANBusChangedDelegate selectedCANBusChanged)
        {
            this.rp1210Server = rp1210Server;
            this.connectionInfoTable = new Dictionary<Int16, XAPIConnectionInfo>();
            this.IsHardwareConnected = isHardwareConnected;
            this.SelectedCANBusChanged = selectedCANBusChanged;
        }

        public List<XAPIConnectionInfo> GetConnectionInfo() 
        {
            // Builds a new list, so changing it leaves the table alone, but the entries themselves
            // are shared.
            return new List<XAPIConnectionInfo>(connectionInfoTable.Values.ToList());
        }

        public List<TargetCANBus> GetSelectedCANBusList()
        {
            List<TargetCANBus> selectedList = new List<TargetCANBus>();

            lock (connectionInfoTable)
            {
                // Collects each distinct bus in table order, using TargetCANBus equality through
                // List.Contains. For example, clients on buses A, A and B yield the two-item list
                // [A, B].
                foreach (KeyValuePair<Int16, XAPIConnectionInfo> kvp in connectionInfoTable)
                {
                    if (!selectedList.Contains(kvp.Value.SelectedCANBus))
                    { selectedList.Add(kvp.Value.SelectedCANBus);  }
                }
            }

            return selectedList;
        }

        public void ClientSelectedCANBusChanged(XAPIConnectionInfo c)
        {
            rp1210Server.ClientSelectedCANBusChanged(c);
        }

        /// <summary>
        /// The caller must hold the lock on connectionInfoTable. A known id has its entry replaced
        /// exactly as passed; only a new entry gets its Legacy.ClientId and ConnectionType set.
        /// </summary>
        private void AddConnection(Int16 clientId, XAPIConnectionInfo ci)
        {
            if (connectionInfoTable.ContainsKey(clientId))
            { connectionInfoTable[clientId] = ci; }
            else
            {
                connectionInfoTable.Add(clientId, ci);
                connectionInfoTable[clientId].Legacy.ClientId = clientId;
                connectionInfoTable[clientId].ConnectionType = XAPIConnectionType.Legacy;
            }

            if (ConnectionInfoChanged != null)
            { ConnectionInfoChanged(new List<XAPIConnectionInfo>(connectionInfoTable.Values.ToList())); }
        }

        public void TerminateClients(List<XAPIConnectionInfo> ci)
        {
            lock (connectionInfoTable)
            {
                foreach (XAPIConnectionInfo conn in ci)
                {
                    // Entries are matched by Uid, not by client id. With no match, FirstOrDefault
                    // yields a default pair whose Value is null, so that item is skipped.
                    KeyValuePair<Int16, XAPIConnectionInfo> ourConn = connectionInfoTable.FirstOrDefault(x => x.Value.Uid == conn.Uid);

                    if (ourConn.Value != null)
                    {
                        connectionInfoTable.Remove(ourConn.Key);
                        // The server is given the client id stored in the table entry, not
                        // anything from the caller's object.
                        rp1210Server.RemoveClient(ourConn.Value.Legacy.ClientId);
                    }

                    // Pauses 100 ms after each item while still holding the lock, so other users
                    // of the table wait the whole time.
                    System.Threading.Thread.Sleep(100);
                }
            }

            // Raised even when none of the given clients was found.
            if (ConnectionInfoChanged != null)
            { ConnectionInfoChanged(new List<XAPIConnectionInfo>(connectionInfoTable.Values.ToList())); }
        }

        private void RemoveConnection(Int16 clientId)
        {
            List<XAPIConnectionInfo> snapshot = null;
            lock (connectionInfoTable)
            {
                if (connectionInfoTable.ContainsKey(clientId))
                {
                    connectionInfoTable.Remove(clientId);
                    snapshot = new List<XAPIConnectionInfo>(connectionInfoTable.Values.ToList());
                }
            }
            // Fires only when an entry was actually removed, and outside the lock, using the
            // snapshot taken inside it.
            if (snapshot != null && ConnectionInfoChanged != null)
            { ConnectionInfoChanged(snapshot); }
        }

        #region RP1210 Interface
        public Boolean TestConnection()
        {
            // Always returns true; answering at all shows the service is reachable.
            return true;
        }

        /// <summary>
        /// Registers the caller as an RP1210 client of the server, taking its callback channel for
        /// the messages it receives. Returns the client id, or the server's error code.
        /// </summary>
        public Int16 RP1210ClientConnect(RP1210Parameters.ConnectionProtocol protocol, int queueSize, RP1210Parameters.ReceiveMode receiveMode, XAPIConnectionInfo xapiConnectionInfo)
        {
            // Requires a current WCF duplex operation context; the three receive callbacks below
            // all point at this client's channel.
            IXAPIServiceContractLegacyCallback callback = OperationContext.Current.GetCallbackChannel<IXAPIServiceContractLegacyCallback>();
            xapiConnectionInfo.Legacy.Protocol = protocol;
            // The client starts on the channel its protocol string named.
            TargetCANBus initialBus;
            // If the channel number does not map to a bus, SelectedCANBus keeps the value it
            // arrived with.
            if (Utils.BusNumToTargetCANBus(xapiConnectionInfo.Legacy.IntialChannel, out initialBus))
            {
                xapiConnectionInfo.SelectedCANBus = initialBus;
            }
            xapiConnectionInfo.SetSelectedCANBusChanged(SelectedCANBusChanged);

            Int16 clientId = rp1210Server.AddClient(xapiConnectionInfo, queueSize, receiveMode, new RP1210Server.CallbackObject()
            {
                ReceiveCANMessage = callback.ReceiveCANMessage,
                ReceiveJ1939Message = callback.ReceiveJ1939Message,
                ReceiveJ1708Message = callback.ReceiveJ1708Message
            });

            // Ids 0 to 127 count as success and get a table entry. Any other value is passed back
            // unchanged as the server's result, with nothing recorded. For example, AddClient
            // returning 5 adds key 5, while a negative result adds nothing.
            if (clientId >= 0 && clientId < 128)
            {
                lock (connectionInfoTable)
                {
                    AddConnection(clientId, xapiConnectionInfo);
                }
                // Runs after the lock is released, once per successful connect.
                SelectedCANBusChanged?.Invoke(xapiConnectionInfo);
            }

            return clientId;
        }

        public Int16 RP1210ClientDisconnect(Int16 clientId)
        {
            // The table entry is removed first, whatever RemoveClient then returns; that return
            // value is what the caller gets.
            RemoveConnection(clientId);

            return rp1210Server.RemoveClient(clientId);
        }

        public J1939Message RP1210ReadJ1939Message(Int16 clientId, out Int16 returnValue, out Boolean messageRead)
        {
            // With no hardware the server is not asked, and the caller gets null, messageRead
            // false and -142.
            if (IsHardwareConnected())
            { return rp1210Server.ReadJ1939Message(clientId, out returnValue, out messageRead); }
            else
            {
                returnValue = -142;
                messageRead = false;

                return null;
            }
        }

        public CANFrame RP1210ReadCANMessage(Int16 clientId, out Int16 returnValue, out Boolean messageRead)
        {
            // Uses the same no-hardware handling as the J1939 read.
            if (IsHardwareConnected())
            { return rp1210Server.ReadCANMessage(clientId, out returnValue, out messageRead); }
            else
            {
                returnValue = -142;
                messageRead = false;

                return null;
            }
        }

        public J1708Types.J1708Message RP1210ReadJ1708Message(Int16 clientId, out Int16 returnValue, out Boolean messageRead)
        {
            // Uses the same no-hardware handling as the J1939 read.
            if (IsHardwareConnected())
            { return rp1210Server.ReadJ1708Message(clientId, out returnValue, out messageRead); }
            else
            {
                returnValue = -142;
                messageRead = false;

                return null;
            }
        }

        public short RP1210ProtectJ1939Address(short clientId, byte sourceAddress, J1939Name name)
        {
            Int16 retVal = 0;

            // Without hardware the address claim is not attempted and 142 is returned.
            if (IsHardwareConnected())
            { retVal = rp1210Server.ProtectJ1939Address(clientId, sourceAddress, name); }
            else
            { retVal = 142; }

            return retVal;
        }

        /// <summary>
        /// Filter, echo, receive and flush calls pass straight through to the server without
        /// checking for hardware.
        /// </summary>
        public short RP1210SetAllFiltersToPass(short clientId)
        {
            return rp1210Server.SetAllFiltersToPass(clientId);
        }

        public short RP1210SetAllFiltersToDiscard(short clientId)
        {
            return rp1210Server.SetAllFiltersToDiscard(clientId);
        }

        public short RP1210SendJ1939Message(short clientId, J1939Message msg)
        {
            Int16 retVal = 0;

            // Without hardware the message is not sent and 142 is returned; otherwise the server's
            // code is returned.
            if (IsHardwareConnected())
            { retVal = rp1210Server.SendJ1939Message(clientId, msg); }
            else
            { retVal = 142; }

            return retVal;
        }

        public short RP1210SendCANMessage(short clientId, CANFrame cf)
        {
            Int16 retVal = 0;

            // Uses the same hardware gate and 142 code as the J1939 send.
            if (IsHardwareConnected())
            { retVal = rp1210Server.SendCANMessage(clientId, cf); }
            else
            { retVal = 142; }

            return retVal;
        }

        public short RP1210SendJ1708Message(short clientId, J1708Types.J1708Message msg)
        {
            Int16 retVal = 0;

            // Uses the same hardware gate and 142 code as the J1939 send.
            if (IsHardwareConnected())
            { retVal = rp1210Server.SendJ1708Message(clientId, msg); }
            else
            { retVal = 142; }

            return retVal;
        }

        public short RP1210FlushBuffers(short clientId)
        {
            // Flushing maps to the server's DumpBuffers.
            return rp1210Server.DumpBuffers(clientId);
        }

        public short RP1210SetEchoState(short clientId, bool echo)
        {
            return rp1210Server.ConfigureEcho(clientId, echo);
        }

        public short RP1210ReleaseJ1939Address(short clientId, byte address)
        {
            Int16 retVal = 0;

            // Release uses the same hardware gate as protect and returns 142 without hardware.
            if (IsHardwareConnected())
            { retVal = rp1210Server.ReleaseJ1939Address(clientId, address); }
            else
            { retVal = 142; }

            return retVal;
        }

        public short RP1210SetMessageReceive(short clientId, bool receiveEnabled)
        {
            return rp1210Server.SetMessageReceiveState(clientId, receiveEnabled);
        }

        public short RP1210SetFilterType(short clientId, RP1210Parameters.ProtocolFilterType filterType)
        {
            return rp1210Server.SetFilterMode(clientId, filterType);
        }

        public short RP1210AddJ1939Filter(short clientId, RP1210Parameters.J1939Filter filter)
        {
            return rp1210Server.SetJ1939Filtering(clientId, filter);
        }

        public short RP1210AddCANFilter(short clientId, CANFrameType frameType, UInt32 mask, UInt32 header)
        {
            return rp1210Server.SetCANFiltering(clientId, frameType, mask, header);
        }

       public short RP1210AddJ1708Filter(short clientId, Byte mid)
        {
            return rp1210Server.SetJ1708Filtering(clientId, mid);
        }

        public RP1210Parameters.APIStatus RP1210GetAPIStatus()
        {
            return rp1210Server.GetStatus();
        }

        /// <summary>
        /// Reports 0.0.0 on every call; no device is queried.
        /// </summary>
        public void RP1210GetFirmwareVersion(out Int32 major, out Int32 minor, out Int32 build)
        {
            major = 0;
            minor = 0;
            build = 0;
        }

        public short RP1210LookupError(short errorCode, out String description)
        {
            short retVal = 0;

            // A known code gives its text and 0. An unknown one, such as 100, gives an empty
            // description and 154.
            if (errorCodeLookup.ContainsKey(errorCode))
            { description = errorCodeLookup[errorCode]; }
            else
            {
                description = "";
                retVal = 154;
            }

            return retVal;
        }

        #endregion
    }
}
