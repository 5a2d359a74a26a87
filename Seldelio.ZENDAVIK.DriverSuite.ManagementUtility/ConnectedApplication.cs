using System.Collections.Generic;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility
{
    /// <summary>
    /// Groups all interface-server connections opened from one calling assembly and process.
    /// </summary>
    public class ConnectedApplication
    {
        public ConnectedApplication()
        {
            // Starts non-null so callers can add clients without checking first.
            this.Clients = new List<XAPIConnectionInfo>();
        }
        /// <summary>
        /// The name of the assembly that made this connection
        /// </summary>
        public string CallingAssemblyName { get; set; }

        /// <summary>
        /// The process identifier of the calling assembly
        /// </summary>
        public int CallingAssemblyProcessId { get; set; } = 0;

        /// <summary>
        /// The list of clients connected to our server from this assembly
        /// </summary>
        public List<XAPIConnectionInfo> Clients { get; set; }
    }
}
