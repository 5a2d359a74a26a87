namespace Seldelio.ZENDAVIK.DriverSuite.XAPI.Common
{
    /// <summary>
    /// The numeric values are explicit, so keep them fixed for anything stored or sent as a number.
    /// </summary>
    public enum XAPIConnectionType
    {
        Native = 0, //The connection is a managed .NET client that uses WCF bindings to talk to XAPI server
        Legacy = 1 //The connection is a legacy RP1210 DLL client that uses the XAPIDevice and PipeManager to talk to XAPI server.
    }
}
