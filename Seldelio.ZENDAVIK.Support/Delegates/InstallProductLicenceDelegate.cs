namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// Sends a product licence to the target for installation.
    /// </summary>
    public delegate void InstallProductLicenceDelegate(string licence);
}
