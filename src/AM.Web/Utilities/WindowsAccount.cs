using System;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Security.Principal;
using Serilog;

namespace AM.Web.Utilities
{
    public class WindowsAccount
    {
        /// <summary>
        /// The LDAP result code for invalid credentials.
        /// </summary>
        private const int LdapErrorInvalidCredentials = 49;

        public static bool ValidateUserAccountCredentials(string username, string password)
        {
            return ValidateUserAccountCredentials(null, username, password);
        }

        public static bool ValidateUserAccountCredentials(string server, string username, string password)
        {
            bool retVal = false;

            try
            {
                var userDomain = username.Split('\\');
                if (userDomain.Length == 2)
                {
                    // An empty server is passed as null, which leaves the choice of directory
                    // server to the LDAP library.
                    using (var connection = new LdapConnection(new LdapDirectoryIdentifier(string.IsNullOrEmpty(server) ? null : server, false, false)))
                    {
                        var accountCredentials = new NetworkCredential(userDomain[1], password, userDomain[0]);
                        connection.AuthType = AuthType.Negotiate;
                        // Bind throws when it fails, so reaching the line below means the
                        // credentials were accepted.
                        connection.Bind(accountCredentials);
                    }
                    retVal = true;
                }
            }
            catch (LdapException ex)
            {
                // Any LdapException yields false, whether or not its code is 49. Exceptions of
                // other types are not caught here.
                if (ex.ErrorCode.Equals(LdapErrorInvalidCredentials))
                {
                    retVal = false;
                }
            }

            return retVal;
        }

        public static string GetUserNameBySid(string userSid)
        {
            if (!string.IsNullOrEmpty(userSid))
            {
                try
                {
                    // SecurityIdentifier throws for text that is not a SID string. That error and
                    // any failed translation are logged, and the SID text is returned instead.
                    var securityIdentifier = new SecurityIdentifier(userSid);
                    var ntAccount = securityIdentifier.Translate(typeof(NTAccount));
                    return ntAccount.Value;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, $"Unable to get user name of {userSid}");
                }
            }
            // Null, empty or untranslatable input comes back unchanged.
            return userSid;
        }

        public static string GetUserSidByUserName(string username)
        {
            try
            {
                var ntAccount = new NTAccount(username);
                // Translate throws for an unknown name; the error is logged and the method returns
                // an empty string.
                var userSid = ntAccount.Translate(typeof(SecurityIdentifier));
                if (userSid != null)
                {
                    return userSid.Value;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Unable to get user SID of {username}");
            }

            return string.Empty;
        }
    }
}
