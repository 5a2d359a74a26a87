using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// The target's product identity record was received.
    /// </summary>
    public delegate void ProductIdDataChangedDelegate(ProductIdData pid);
}
