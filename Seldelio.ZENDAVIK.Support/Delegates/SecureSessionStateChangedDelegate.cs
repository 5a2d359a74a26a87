namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// The secure session with the target was established (true) or closed (false).
    /// </summary>
    public delegate void SecureSessionStateChangedDelegate(bool sessionEstablished);
}
