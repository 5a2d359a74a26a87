using System;

namespace Seldelio.ZENDAVIK.J1939.Types
{
    /// <summary>
    /// Callback signatures for message reception and sending.
    /// </summary>
    public static class J1939MessageFunctions
    {
        /// <summary>
        /// Arg type for using in RX callback registration functions.
        /// </summary>
        /// <param name="msg"></param>
        public delegate void ReceiveJ1939MessageDelegate(J1939Message msg);
        /// <summary>
        /// Arg type for using in RX callback registration functions with method argument pairings.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="identifier"></param>
        public delegate void ReceiveJ1939MessageWithIdDelegate(J1939Message msg, Int16 identifier);
        /// <summary>
        /// Arg type for using in TX callback registration functions for sending messages with acknowledge.
        /// </summary>
        /// <param name="msg"></param>
        public delegate void SendJ1939MessageDelegate(J1939Message msg);

    } // end class
}
