/*
 * Maps between the stored user and the admin user view model, converting between Windows account
 * names and SIDs in each direction. The view model's AdAccount is resolved from the user's SID. On
 * the way back, AdAccount becomes the user name and the source of the SID.
 */
using System.Linq;
using AM.Web.Models;
using AM.Web.Services;
using AM.Web.ViewModels.Admin;

namespace AM.Web.Utilities
{
    public static class UserExtensions
    {
        public static UserViewModel ToUserViewModel(this User user, IUserService userService)
        {
            return new UserViewModel
            {
                AdAccount = WindowsAccount.GetUserNameBySid(user.UserSid),
                Email = user.Email,
                UserId = user.Id,
                UserName = user.UserName,
                Groups = user.Roles.
                    Select(r => r.ToGroupViewModel(userService)).ToList(),
                FullName = user.FullName
            };
        }

        public static User ToUserDomainModel(this UserViewModel userModel)
        {
            var user = new User();
            // UserName comes from AdAccount, not from the view model's UserName. Groups and
            // FullName are not copied.
            user.UserName = userModel.AdAccount;
            user.Id = userModel.UserId;
            user.Email = userModel.Email;
            // An account name that does not resolve gives an empty SID, not an exception.
            user.UserSid = WindowsAccount.GetUserSidByUserName(userModel.AdAccount);
            
            return user;
        }

        public static void UpdateFromUserViewModel(this User user, UserViewModel userModel)
        {
            user.Email = userModel.Email;
            user.UserName = userModel.AdAccount;
            user.UserSid = WindowsAccount.GetUserSidByUserName(userModel.AdAccount);
        }
    }
}
