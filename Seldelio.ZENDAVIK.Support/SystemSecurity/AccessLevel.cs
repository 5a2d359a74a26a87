namespace Seldelio.ZENDAVIK.Support.SystemSecurity
{
    /// <summary>
    /// Whether a user account is granted a permission.
    /// </summary>
    public enum AccessLevel
    {
        Deny = 0,
        Allow = 1
    }
}
