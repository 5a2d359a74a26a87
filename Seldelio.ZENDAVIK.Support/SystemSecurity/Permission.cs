namespace Seldelio.ZENDAVIK.Support.SystemSecurity
{
    /// <summary>
    /// Operations on the target a user account can be granted. The numeric values are the
    /// permission numbers of the target's user accounts and effective permission table.
    /// </summary>
    public enum Permission
    {
        ReadConfiguration = 0,
        ModifyConfiguration = 1,
        EraseFaultLogs = 2,
        EraseCanLogs = 3
    }
}
