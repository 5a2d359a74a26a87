using Seldelio.ZENDAVIK.CAN.Types;
using Seldelio.ZENDAVIK.J1708.Types;
using Seldelio.ZENDAVIK.J1939.Types;
using Seldelio.ZENDAVIK.Support.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Seldelio.ZENDAVIK.DriverSuite.RP1210.Shared
{
    /// <summary>
    /// The client manager class handles appropriately adding/removing/potentially creating client objects.
    /// This class should be treated as a singleton.
    /// </summary>
    public class ClientManager
    {
        #region Structures

        /// <summary>
        /// This class describes a structure that is tied to a single connected DLL.
        /// </summary>
        public class ClientObject
        {
            /// <summary>
            /// Max size for the message queue.
            /// </summary>
            private const int MESSAGE_Q_MAX_SIZE = 500;
            /// <summary>
            /// Default constructor
            /// </summary>
            public ClientObject()
            {
                // All three queues and their signals are always created, whatever protocol the
                // client uses, so callers can reach any of them without a null check.
                this.J1939MessageQueue = new FixedSizeQueue<J1939Message>();
                this.CANMessageQueue = new FixedSizeQueue<CANFrame>();
                this.J1708MessageQueue = new FixedSizeQueue<Seldelio.ZENDAVIK.J1708.Types.J1708Types.J1708Message>();
                // The events start unsignalled. Being manual-reset, each stays signalled after a
                // wait until it is reset explicitly.
                this.J1939ReceiveQueueEvent = new ManualResetEvent(false);
                this.CANReceiveQueueEvent = new ManualResetEvent(false);
                this.J1708ReceiveQueueEvent = new ManualResetEvent(false);

                //Limit the size of each queue; prevents memory leak if client is not draining the queue.
                this.J1939MessageQueue.MaxSize = MESSAGE_Q_MAX_SIZE;
                // Each queue is capped on its own, so one client can hold up to 500 messages per
                // protocol, 1500 in total.
                this.CANMessageQueue.MaxSize = MESSAGE_Q_MAX_SIZE;
                this.J1708MessageQueue.MaxSize = MESSAGE_Q_MAX_SIZE;
            }

            /// <summary>
            /// Client Identifier.  This value is equal to the RP1210 Client Id value (not PVSG Id, not thread id, etc.).
            /// </summary>
            public short ClientId;

            /// <summary>
            /// This queue stores messages for the J1939 receive queue.
            /// </summary>
            public FixedSizeQueue<J1939Message> J1939MessageQueue;

            /// <summary>
            /// This queue stores messages for the CAN receive queue.
            /// </summary>
            public FixedSizeQueue<CANFrame> CANMessageQueue;

            /// <summary>
            /// This queue stores messages for the J1708 receive queue.
            /// </summary>
            public FixedSizeQueue<Seldelio.ZENDAVIK.J1708.Types.J1708Types.J1708Message> J1708MessageQueue;

            /// <summary>
            /// This is the event used to signal that a J1939 message has been added.
            /// </summary>
            public ManualResetEvent J1939ReceiveQueueEvent;

            /// <summary>
            /// This is the event used to signal that a CAN message has been added.
            /// </summary>
            public ManualResetEvent CANReceiveQueueEvent;

            /// <summary>
            /// This is the event used to signal that a J1708 message has been added.
            /// </summary>
            public ManualResetEvent J1708ReceiveQueueEvent;

            /// <summary>
            /// This is the protocol used by the client.
            /// </summary>
            public RP1210Parameters.ConnectionProtocol ConnectionProtocol;
        }
        #endregion

        #region Attributes
        /// <summary>
        /// Internal dictionary that handles the client objects.
        /// </summary>
        private Dictionary<short, ClientObject> clients;
        #endregion

        #region Constructor
        /// <summary>
        /// Default constructor
        /// </summary>
        public ClientManager()
        {
            // All access to this dictionary goes through a lock on the dictionary itself, so the
            // add, remove and lookup methods can be called from different threads.
            this.clients = new Dictionary<short, ClientObject>();
        }
        #endregion

        #region Public methods
        /// <summary>
        /// This method is called when a new connection is made from the application.
        /// </summary>
        /// <param name="clientId">Unique client identifier</param>
        /// <param name="protocol">Protocol used with this connection</param>
        /// <returns>0 if client could be added, -1 otherwise.</returns>
        public int AddClient(short clientId, RP1210Parameters.ConnectionProtocol protocol)
        {
            // Stays -1 when the id is already registered; the existing client, its protocol and
            // its queued messages are left unchanged.
            int retVal = -1;
            // The check and the Add happen under one lock, so two threads adding the same id
            // cannot both succeed.
            lock (this.clients)
            {
                //Create the new client if it is not already known.
                if (!this.clients.ContainsKey(clientId))
                {
                    ClientObject newClient = new ClientObject();
                    newClient.ClientId = clientId;
                    newClient.ConnectionProtocol = protocol;
                    this.clients.Add(clientId, newClient);
                    retVal = 0;
                }
            }
            return retVal;
        }

        /// <summary>
        /// This method is called when a client disconnects from the application.
        /// </summary>
        /// <param name="clientId">Client Identifier</param>
        public void RemoveClient(short clientId)
        {
            // Removing an unknown id does nothing. The removed ClientObject and its events are
            // only dropped from the dictionary here; they are not disposed.
            lock (this.clients)
            {
                if (this.clients.ContainsKey(clientId))
                {
                    this.clients.Remove(clientId);
                }
            }
        }

        /// <summary>
        /// This method gets the client object associated with a specific client.
        /// </summary>
        /// <param name="clientId">Client Identifier</param>
        /// <returns>The client object, or null if the client is unknown.</returns>
        public ClientObject GetClient(short clientId)
        {
            // The returned object is shared and its queues are used outside this lock. A caller
            // may still hold it after RemoveClient has run.
            ClientObject retVal = null;
            lock (this.clients)
            {
                if (this.clients.ContainsKey(clientId))
                {
                    retVal = this.clients[clientId];
                }
            }
            return retVal;
        }
        #endregion
    }
}
