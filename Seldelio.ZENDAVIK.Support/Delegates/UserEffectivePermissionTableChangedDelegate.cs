using Seldelio.ZENDAVIK.Support.SystemSecurity;

namespace Seldelio.ZENDAVIK.Support.Delegates
{
    /// <summary>
    /// The target sent the permissions of the logged-in user.
    /// </summary>
    public delegate void UserEffectivePermissionTableChangedDelegate(EffectivePermissionTable permissions);
}
