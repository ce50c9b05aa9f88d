/*
 * Checks a Windows account login. The account name must map through its SID to a stored user, and
 * the password must bind against the directory. The result is Success only when both hold and
 * Failed otherwise.
 */
using System.Threading.Tasks;
using AM.Web.Models;
using Microsoft.AspNetCore.Identity;

namespace AM.Web.Utilities
{
    public static class SignInManagerExtensions
    {
        public static async Task<SignInResult> WindowsAccountSignInAsync(
            this SignInManager<User> signInManager,
            UserManager<User> userManager,
            string windowsUserName,
            string password,
            bool rememberMe)
        {
            // The user lookup runs first, so a name with no stored user fails without a credential
            // bind against the directory.
            var user = await userManager.GetUserByWindowsUserNameAsync(windowsUserName);

            if (user != null && WindowsAccount.ValidateUserAccountCredentials(windowsUserName, password))
            {
                return SignInResult.Success;
            }

            return SignInResult.Failed;
        }
    }
}
