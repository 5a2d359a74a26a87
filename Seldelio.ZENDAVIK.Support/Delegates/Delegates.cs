namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// Milliseconds since the connection to the target was made.
    /// </summary>
    public delegate ulong GetElapsedTimeDelegate();
}
