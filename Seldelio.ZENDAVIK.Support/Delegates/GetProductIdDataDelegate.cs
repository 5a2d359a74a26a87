using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// Returns the last product identity record of the target.
    /// </summary>
    public delegate ProductIdData GetProductIdDataDelegate();
}
