namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// Asks for a package's password, which verify can check. Returns the password, or null when
    /// none was given; present tells whether a password was entered.
    /// </summary>
    public delegate string ObtainPackagePasswordDelegate(VerifyPasswordDelegate verify, out bool present);
}
