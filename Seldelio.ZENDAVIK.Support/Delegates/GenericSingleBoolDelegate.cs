namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// A call with one bool argument and no result.
    /// </summary>
    public delegate void GenericSingleBoolDelegate(bool value);
}
