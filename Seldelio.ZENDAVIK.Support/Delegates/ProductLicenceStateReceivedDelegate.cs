using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// The target reported its product licence state and the licence identifier.
    /// </summary>
    public delegate void ProductLicenceStateReceivedDelegate(ProductLicenceState state, string uid);
}
