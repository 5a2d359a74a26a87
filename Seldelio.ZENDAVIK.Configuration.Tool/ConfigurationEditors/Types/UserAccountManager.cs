namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types {
    using System.Collections.Generic;
    using System.Linq;
    using System;

    /// <summary>
    /// Contains a list of all the user accounts in the editor. In addition supplies some helper functions to manager the users.
    /// </summary>
    public class UserAccountManager {

        /// <summary>
        /// The list of users account.
        /// </summary>
        public List<UserAccount> Users;

        /// <summary>
        /// Anonymous user account object.
        /// </summary>
        public UserAccount AnonymousUser;

        /// <summary>
        /// Password complexity requirements that the users must adhere to.
        /// </summary>
        public const string PasswordComplexityRequirements = "Passwords should contain a minimum of 5 characters comprising upper and lower case letters, at least 1 number and at least 1 symbol.";

        /// <summary>
        /// Initializes a new instance of the <see cref="UserAccountManager"/> class.
        /// </summary>
        public UserAccountManager() {
            // The anonymous account is held apart from Users, so it never takes part in the
            // duplicate-name check or Id numbering below.
            this.Users = new List<UserAccount>();
            this.AnonymousUser = new UserAccount(UserAccount.SpecialAccountType.Anonymous);
        }

        /// <summary>
        /// Adds the user.
        /// </summary>
        /// <param name="user">The user.</param>
        public bool AddUser(UserAccount user) {
            // Reserved names and duplicates are rejected without changing the list; on failure the
            // user keeps its existing Id. Names are compared case-sensitively, so "Admin" and
            // "admin" may both be added.
            if (!UserAccount.ReservedUsernames.Contains(user.Username) && !this.ContainsUser(user.Username)) {
                // The Id is assigned here, overwriting any Id the caller set, so it is only
                // meaningful after a successful add.
                user.Id = this.FindNextFreeUserId();
                this.Users.Add(user);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the user.
        /// </summary>
        /// <param name="user">The user.</param>
        public void RemoveUser(UserAccount user) {
            // Removing a user does not renumber the others, so a gap can remain in the Ids.
            this.Users.Remove(user);
        }

        /// <summary>
        /// Determines whether the specified username is used by any user.
        /// </summary>
        /// <returns><value>true</value> if the the username is used by any user.</returns>
        public bool ContainsUser(string username) {
            // Username comparison is exact and ordinal; a null username matches only another null
            // username.
            return this.Users.Count(x => x.Username == username) > 0;
        }

        /// <summary>
        /// Determines whether the specified identifier is used by any user.
        /// </summary>
        /// <returns><value>true</value> if the the identifier is used by any user.</returns>
        public bool ContainsUser(int id) {
            return this.Users.Count(x => x.Id == id) > 0;
        }

        /// <summary>
        /// Finds the next free user identifier.
        /// </summary>
        /// <returns>The next free user identifier.</returns>
        private int FindNextFreeUserId() {
            // Ids start at 1, so an empty list yields 1.
            int id = 1;

            foreach (UserAccount ua in this.Users) {
                // The result is one past the highest Id, not the lowest gap: with Ids 1, 2 and 5
                // it returns 6, and after removing the top user its Id is handed out again.
                if (ua.Id >= id) {
                    id = ua.Id + 1;
                }
            }

            return id;
        }

        /// <summary>
        /// Tests the password passed against the standard password complexity requirements.
        /// </summary>
        /// <param name="password">The password.</param>
        /// <returns>true if test passes otherwise false.</returns>
        public static bool TestPasswordComplexity(string password) {
            bool testPassed = false;
            bool hasDigit = false;
            bool hasLowerCase = false;
            bool hasUpperCase = false;
            bool hasSymbol = false;

            // Ensure password is not null and is at least 5 characters in length
            if (password != null && !String.IsNullOrEmpty(password) && password.Length >= 5) {

                // Ensure it contains at least 1 digit
                hasDigit = password.Any(c => char.IsDigit(c));

                // The checks are nested so each scan runs only if the previous one passed; the
                // result is the same as requiring all four.
                if (hasDigit) {

                    // Ensure it contains at least 1 lower case letter
                    hasLowerCase = password.Any(c => char.IsLower(c));

                    if (hasLowerCase) {

                        // Ensure it contains at least 1 upper case letter
                        hasUpperCase = password.Any(c => char.IsUpper(c));

                        if (hasUpperCase) {

                            // Ensure it contains at least 1 symbol
                            hasSymbol = password.Any(c => char.IsSymbol(c) || char.IsPunctuation(c));

                            // Symbols and punctuation both count, so "Abcd1!" and "Abcd1+" pass,
                            // while "Abcd12" fails for lack of one. Non-ASCII letters count as
                            // upper or lower case.
                            if (hasSymbol) {
                                testPassed = true;
                            }
                        }
                    }
                }
            }

            return testPassed;
        }
    }
}
