namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// Terminates the given XAPI client connections (a List of XAPIConnectionInfo, which this assembly cannot name).
    /// </summary>
    public delegate void TerminateXAPIClientDelegate(object clients);
}
