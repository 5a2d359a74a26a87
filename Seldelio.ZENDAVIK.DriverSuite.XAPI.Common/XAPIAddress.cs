namespace Seldelio.ZENDAVIK.DriverSuite.XAPI.Common
{
    public static class XAPIAddress
    {
        /// <summary>
        /// Named-pipe endpoint on the local machine only; the server and its clients must use the
        /// same string.
        /// </summary>
        public const string
            Native = "net.pipe://localhost/seldelio/zendavik/xapiserver/native"; //Used by .NET clients and the XAPI Server

        public const string RP1210 = "net.pipe://localhost/seldelio/zendavik/xapiserver/legacy"; //Used by legacy clients

        /// <summary>
        /// A separate pipe, kept apart from client traffic, used to hand incoming TCP/IP sockets to
        /// the server.
        /// </summary>
        public const string
            Control =
                "net.pipe://localhost/seldelio/zendavik/xapiserver/control"; //For sending control instructions - we use to transfer an incoming socket for tcp/ip virtual connections.
    }
}
