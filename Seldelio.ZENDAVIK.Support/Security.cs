using System.Security.Principal;

namespace Seldelio.ZENDAVIK.Support
{
    /// <summary>
    /// Questions about the security principal the process runs under.
    /// </summary>
    public static class Security
    {
        /// <summary>
        /// True when the current user is in the built-in Administrators role (an elevated process
        /// on Windows), which writing under HKLM needs.
        /// </summary>
        public static bool IsAdministrator()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
