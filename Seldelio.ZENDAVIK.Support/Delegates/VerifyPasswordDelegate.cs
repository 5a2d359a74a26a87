namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// True when the password is the right one.
    /// </summary>
    public delegate bool VerifyPasswordDelegate(string password);
}
