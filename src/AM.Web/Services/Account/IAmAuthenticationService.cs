/*
 * Declares two asynchronous sign-in overloads, one taking login credentials and one taking a
 * reporting user, each returning an AmTokenModel.
 */
using AM.Web.Models.Account;
using AM.Web.ViewModels.Account;
using System.Threading.Tasks;

namespace AM.Web.Services.Account
{
    public interface IAmAuthenticationService
    {
        Task<AmTokenModel> Authenticate(LoginViewModel model);
        Task<AmTokenModel> Authenticate(ReportingUserModel model);
    }
}
