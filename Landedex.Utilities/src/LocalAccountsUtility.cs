namespace Landedex.Utilities
{
    using System;
    using System.ComponentModel;
    using System.DirectoryServices.AccountManagement;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Text;

    /// <summary>
    /// Utility class for local Windows accounts.
    /// </summary>
    public static class LocalAccountsUtility
    {
        /// <summary>
        /// Creates a new local user account.
        /// </summary>
        public static void CreateUser(string username, string password, string[] groups)
        {
            var ctx = new PrincipalContext(ContextType.Machine);
            // The final argument enables the account. Save must run before the groups are changed,
            // because a principal can only join a group once it exists in the store.
            var up = new UserPrincipal(ctx, username, password, true);

            up.PasswordNeverExpires = true;
            up.UserCannotChangePassword = true;

            // Every group name is resolved before the account is saved, so an unknown name
            // leaves no account behind.
            if (groups != null)
                foreach (var groupName in groups)
                    if (GroupPrincipal.FindByIdentity(ctx, groupName) == null)
                        throw new ArgumentException("Group not found: " + groupName, "groups");

            up.Save();

            // All group names were found above, so each lookup below returns a group.
            if (groups != null) {
                foreach (var groupName in groups)
                {
                    var groupPrincipal = GroupPrincipal.FindByIdentity(ctx, groupName);
                    groupPrincipal.Members.Add(up);
                    groupPrincipal.Save();
                }
            }
        }

        /// <summary>
        /// Deletes a local user account.
        /// </summary>
        public static void DeleteUser(string username)
        {
            // A missing user is ignored, so deleting twice is harmless.
            var up = UserPrincipal.FindByIdentity(new PrincipalContext(ContextType.Machine), username);
            if (up != null)
                up.Delete();
        }

        /// <summary>
        /// Creates a user profile and returns its path.
        /// </summary>
        public static string CreateUserProfile(string username)
        {
            // The name has to resolve to a SID. Translate throws if the account is unknown.
            SecurityIdentifier securityIdentifier = new NTAccount (username).Translate (typeof (SecurityIdentifier)) as SecurityIdentifier;

            // A buffer of 260 characters is passed along with its capacity so the native call can
            // write the profile path into it.
            StringBuilder profilePath = new StringBuilder (260);
            uint capacity = Convert.ToUInt32(profilePath.Capacity);
            int result = ProfileNativeMethods.CreateProfile(securityIdentifier.Value, username, profilePath, capacity);
            // CreateProfile reports failure through its return value (an HRESULT), not through the
            // last Win32 error.
            if (result != 0)
                throw new Win32Exception ("Error creating user profile: " + result);

            return profilePath.ToString ();
        }

        /// <summary>
        /// Deletes a user profile.
        /// </summary>
        public static void DeleteUserProfile(string username)
        {
            SecurityIdentifier securityIdentifier = new NTAccount (username).Translate (typeof (SecurityIdentifier)) as SecurityIdentifier;
            // Null is passed for both the profile path and the computer name arguments.
            bool result = ProfileNativeMethods.DeleteProfile (securityIdentifier.Value, null, null);
            if (!result)
                throw new Win32Exception (Marshal.GetLastWin32Error (), "Error deleting user profile.");
        }
    }
}
