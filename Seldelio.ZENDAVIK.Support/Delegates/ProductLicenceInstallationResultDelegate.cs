namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// The target accepted (true) or rejected (false) a product licence.
    /// </summary>
    public delegate void ProductLicenceInstallationResultDelegate(bool success);
}
