namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// A call with no arguments and no result.
    /// </summary>
    public delegate void GenericProxyFunctionDelegate();
}
