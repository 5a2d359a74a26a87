namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// Connection state changed: true when connected.
    /// </summary>
    public delegate void BasicConnectionStateInfoDelegate(bool connected);
}
