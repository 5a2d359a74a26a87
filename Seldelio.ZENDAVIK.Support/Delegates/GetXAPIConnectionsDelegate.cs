namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// Returns the list of XAPI client connections (a List of XAPIConnectionInfo, which this assembly cannot name).
    /// </summary>
    public delegate object GetXAPIConnectionsDelegate();
}
