using System.Collections.Generic;
using System.Linq;
using Seldelio.ZENDAVIK.DriverSuite.RP1210.Shared;

namespace Seldelio.ZENDAVIK.DriverSuite.RP1210.Shared
{
    /// <summary>
    /// A structure defining static information about a specific client.
    /// </summary>
    public class ClientInfoLookup
    {
        #region Structures
        /// <summary>
        /// This structure defines the properties for a known client.
        /// </summary>
        private class ClientProperties
        {
            /// <summary>
            /// Every new entry starts in Converted J1708 mode, matching the value J1708MessageMode
            /// returns for an unknown client, so a client reads the same mode before and after it
            /// is added.
            /// </summary>
            public ClientProperties()
            {
                J1708MessageMode = RP1210Parameters.J1708Mode.Converted;
            }
            public RP1210Parameters.ConnectionProtocol Protocol;
            public bool IsEchoEnabled;
            public RP1210Parameters.J1708Mode J1708MessageMode;
        }
        #endregion

        #region Attributes
        /// <summary>
        /// Keyed by client id; each id holds at most one entry, and no method here ever replaces an
        /// existing ClientProperties object, it only changes its fields.
        /// </summary>
        private Dictionary<short, ClientProperties> lookupTable;
        #endregion

        #region Constructor
        /// <summary>
        /// Default constructor
        /// </summary>
        public ClientInfoLookup()
        {
            this.lookupTable = new Dictionary<short, ClientProperties>();
        }
        #endregion

        #region Public methods
        /// <summary>
        /// This method returns the total number of recorded client ids.
        /// </summary>
        /// <returns>Number of recorded client ids.</returns>
        public int NumClients()
        {
            return lookupTable.Count;
        }

        /// <summary>
        /// This method modifies the protocol used by a specific client.
        /// </summary>
        /// <param name="clientId">Client identifier</param>
        /// <param name="protocol">Protocol used by the client</param>
        public void ModifyMemberProtocol(short clientId, RP1210Parameters.ConnectionProtocol protocol)
        {
            // This is the only setter that creates a missing client; its echo flag starts false
            // and its J1708 mode starts Converted from the ClientProperties constructor.
            if (this.lookupTable.ContainsKey(clientId))
            {
                this.lookupTable[clientId].Protocol = protocol;
            }
            else
            {
                ClientProperties prop = new ClientProperties();
                prop.Protocol = protocol;
                this.lookupTable.Add(clientId, prop);
            }
        }

        /// <summary>
        /// This method adds a known client to the lookup table.
        /// </summary>
        /// <param name="clientId">Client identifier</param>
        public void AddClient(short clientId)
        {
            // Adding a known id does nothing, so settings already stored for that id are kept
            // rather than reset.
            if (!this.lookupTable.ContainsKey(clientId))
            {
                this.lookupTable.Add(clientId, new ClientProperties());
            }
        }

        /// <summary>
        /// This method removes a known client from the lookup table.
        /// </summary>
        /// <param name="clientId">Client identifier</param>
        public void RemoveClient(short clientId)
        {
            // Removing an unknown id does nothing and throws no error.
            if (this.lookupTable.ContainsKey(clientId))
            {
                this.lookupTable.Remove(clientId);
            }
        }

        /// <summary>
        /// This method returns true if a specific client is known
        /// </summary>
        /// <param name="clientId">Client Identifier</param>
        /// <returns>true if a client is recorded for a specific client, false otherwise</returns>
        public bool IsClientKnown(short clientId)
        {
            return this.lookupTable.ContainsKey(clientId);
        }

        /// <summary>
        /// This method returns the protocol used by a specific client
        /// </summary>
        /// <param name="clientId">Client Identifier</param>
        /// <returns>Protocol used by the client</returns>
        public RP1210Parameters.ConnectionProtocol GetProtocol(short clientId)
        {
            // An unknown client reports None, so callers cannot tell an unknown client from a
            // known one whose protocol was never set.
            RP1210Parameters.ConnectionProtocol retVal = RP1210Parameters.ConnectionProtocol.None;
            if (this.lookupTable.ContainsKey(clientId))
            {
                retVal = this.lookupTable[clientId].Protocol;
            }
            return retVal;
        }

        /// <summary>
        /// This method returns the echo setting used with one *specific* client.
        /// </summary>
        /// <param name="clientId">Client Identifier</param>
        /// <returns>true if echo is enabled, false otherwise</returns>
        public bool IsEchoEnabled(short clientId)
        {
            // An unknown client reports echo off.
            bool retVal = false;
            if (this.lookupTable.ContainsKey(clientId))
            {
                retVal = this.lookupTable[clientId].IsEchoEnabled;
            }
            return retVal;
        }

        /// <summary>
        /// This method sets the echo setting on a *specific* client.
        /// </summary>
        /// <param name="clientId">Client Identifier</param>
        /// <param name="val">Set to true to enable echo, false to disable.</param>
        public void SetIsEchoEnabled(short clientId, bool val)
        {
            // Setting echo on an unknown id is silently ignored and does not create the client,
            // unlike ModifyMemberProtocol.
            if (this.lookupTable.ContainsKey(clientId))
            {
                this.lookupTable[clientId].IsEchoEnabled = val;
            }
        }

        /// <summary>
        /// This method returns the J1708 Message Mode used by a *specific* client.
        /// </summary>
        /// <param name="clientId">Client Identifier</param>
        /// <returns>Mode used on the client</returns>
        public RP1210Parameters.J1708Mode J1708MessageMode(short clientId)
        {
            // The default for an unknown id is Converted, the same value a new ClientProperties
            // holds.
            RP1210Parameters.J1708Mode retVal = RP1210Parameters.J1708Mode.Converted;
            if (this.lookupTable.ContainsKey(clientId))
            {
                retVal = this.lookupTable[clientId].J1708MessageMode;
            }
            return retVal;
        }

        /// <summary>
        /// This method sets the J1708 Message Mode used by a *specific* client.
        /// </summary>
        /// <param name="clientId">Client Identifier</param>
        /// <param name="val">Mode to use on the client</param>
        public void SetJ1708MessageMode(short clientId, RP1210Parameters.J1708Mode val)
        {
            // Setting the mode on an unknown id is silently ignored; call AddClient or
            // ModifyMemberProtocol first.
            if (this.lookupTable.ContainsKey(clientId))
            {
                this.lookupTable[clientId].J1708MessageMode = val;
            }
        }
        #endregion
    }
}
