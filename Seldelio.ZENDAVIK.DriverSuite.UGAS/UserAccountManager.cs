/*
 * Holds the logged-in user's details and effective permissions as the two Handle methods push them
 * in, and answers permission and login queries from that state. UserLoginStateChanged is raised
 * with the user info object when login data arrives or ClearInfo resets it. One info instance is
 * kept for the manager's lifetime and updated in place.
 */
#region Using Directives

using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.Support.SystemSecurity;

#endregion


namespace Seldelio.ZENDAVIK.DriverSuite.UGAS
{
    // Constructor(s), Destructor, assignment operator.
    internal partial class UserAccountManager
    {
        #region Events

        internal event XAPIDelegates.UserLoginStateChangedDelegate UserLoginStateChanged;

        #endregion


        #region Fields

        private XAPIUserLoginInfo loggedInUserInfo;
        private EffectivePermissionTable permissionTable;

        #endregion



        // Constructor 1.
        internal UserAccountManager ()
        {
            loggedInUserInfo = new XAPIUserLoginInfo();
            permissionTable = new EffectivePermissionTable();
        }   // end, constructor 1
    }   // end, outer class


    // Private methods.
    internal partial class UserAccountManager
    {
        #region Private Methods

        /// <summary>
        /// Resets to the logged-out state with UserId 0, empty names and a newly constructed
        /// permission table, then notifies subscribers.
        /// </summary>
        internal void ClearInfo ()
        {
            loggedInUserInfo.IsUserLoggedIn = false;
            loggedInUserInfo.UserId = 0;
            loggedInUserInfo.Username = string.Empty;
            loggedInUserInfo.DisplayName = string.Empty;
            permissionTable = new EffectivePermissionTable();
            UpdateUserLoginState();
        }   // end, Method

        private void UpdateUserLoginState ()
        {
            UserLoginStateChanged?.Invoke(loggedInUserInfo);
        }   // end, Method

        #endregion
    }   // end, outer class


    // Public methods.
    internal partial class UserAccountManager
    {
        #region Public Methods

        /// <summary>
        /// A permission missing from the table counts as not granted.
        /// </summary>
        internal bool UserQueryPermission (Permission perm)
        {
            return (permissionTable.Permissions.ContainsKey(perm) ? permissionTable.Permissions[perm] : false);
        }   // end, Method

        internal bool UserIsLoggedIn ()
        {
            // Derived from a nonzero UserId, which HandleLoggedInUserData keeps in step with
            // IsUserLoggedIn.
            return loggedInUserInfo.UserId != 0 ? true : false;
        }   // end, Method

        internal XAPIUserLoginInfo UserGetCurrentInfo ()
        {
            // Returns the live instance, so later updates show through it.
            return loggedInUserInfo;
        }   // end, Method

        #endregion
    }   // end, outer class


    // Internal methods.
    internal partial class UserAccountManager
    {
        #region Internal Methods

        internal void HandleLoggedInUserData (int userId, string username, string displayName, EffectivePermissionTable permissions)
        {
            // Only the info fields change under the lock; the permission table swap and the event
            // follow after it is released.
            lock (loggedInUserInfo)
            {
                loggedInUserInfo.UserId = userId;
                loggedInUserInfo.Username = username;
                loggedInUserInfo.DisplayName = displayName;
                loggedInUserInfo.IsUserLoggedIn = userId == 0 ? false : true;
            }

            permissionTable = new EffectivePermissionTable(permissions);
            UserLoginStateChanged?.Invoke(loggedInUserInfo);
        }   // end, Method

        /// <summary>
        /// Replaces the permissions without raising UserLoginStateChanged.
        /// </summary>
        internal void HandleEffectivePermissionTableChanged (EffectivePermissionTable permissions)
        {
            permissionTable = new EffectivePermissionTable(permissions);
        }   // end, Method

        #endregion 
    }   // end, outer class
}   // end, namespace
