namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// A call with no arguments that returns a string.
    /// </summary>
    public delegate string StringProxyFunctionDelegate();
}
