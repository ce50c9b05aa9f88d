/*
 * Issues tokens to two kinds of callers. Interactive users go through SignIn, which checks the
 * local Identity password first and then falls back to a Windows account sign-in; on success the
 * user is looked up again and a token is created from the login model. Reporting computers are
 * admitted when the request's remote address matches one of the DNS addresses of the computer's
 * host name, and they receive a one-hour token with a reporting role. Every failure path ends in
 * UnauthorizedAccessException.
 */
using AM.Web.Models;
using AM.Web.Models.Account;
using AM.Web.Services.Jwt;
using AM.Web.Utilities;
using AM.Web.ViewModels.Account;
using AutomationMachine.Data.Domain.Persistence;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.IdentityModel.Logging;
using System;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace AM.Web.Services.Account
{
    public class AmAuthenticationService : IAmAuthenticationService
    {
        private readonly UserManager<User> _userManager;
        private readonly SignInManager<User> _signInManager;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITokenIssuer _tokenIssuer;

        public AmAuthenticationService(UserManager<User> userManager, SignInManager<User> signInManager,
            IHttpContextAccessor httpContextAccessor)
        {
            this._userManager = userManager;
            this._signInManager = signInManager;
            this._httpContextAccessor = httpContextAccessor;
            // The token issuer is created here rather than injected, so each service instance has
            // its own.
            this._tokenIssuer = new TokenIssuer();
        }

        public async Task<AmTokenModel> Authenticate(LoginViewModel model)
        {
            var result = await this.SignIn(model);
            if (result.Succeeded)
            {
                // An @-style name is resolved again the same way SignIn resolved it, so this
                // lookup uses the resolved user name; a null user falls through to the exception.
                var user = await _userManager.FindByNameAsync(model.Username.Contains("@") ? await ResolveAtSignInUserName(model.Username) : model.Username);
                if (user != null)
                {
                    return new AmTokenModel()
                    {
                        User = new AmTokenUser()
                        {
                            Id = user.Id,
                            UserName = user.UserName,
                            Email = user.Email
                        },
                        Token = _tokenIssuer.CreateToken(model, user.UserName)
                    };
                }
            }

            throw new UnauthorizedAccessException();
        }

        /// <summary>
        /// Maps an @-style sign-in name to a user name. An email match on an Identity user wins;
        /// otherwise user@domain is rewritten, so svc@lab becomes lab\svc. Only the first two parts
        /// of the split are used.
        /// </summary>
        private async Task<string> ResolveAtSignInUserName(string userName)
        {
            var user = await _userManager.FindByEmailAsync(userName);
            if (user != null)
            {
                userName = user.UserName;
            }
            else
            {
                var splitAtUserName = userName.Split('@');
                var actualUser = splitAtUserName[0];
                var actualDomain = splitAtUserName[1];
                userName = actualDomain + @"\" + actualUser;
            }

            return userName;
        }

        private async Task<Microsoft.AspNetCore.Identity.SignInResult> SignIn(LoginViewModel model)
        {
            var userName = model.Username;
            if (userName.Contains("@"))
            {
                userName = await this.ResolveAtSignInUserName(userName);
            }

            var user = await this._userManager.FindByNameAsync(userName);
            if (user != null)
            {
                // With lockoutOnFailure false, a wrong password here is not counted toward
                // lockout.
                var passwordResult = await this._signInManager.CheckPasswordSignInAsync(user, model.Password, lockoutOnFailure: false);
                if (passwordResult.Succeeded)
                {
                    return passwordResult;
                }
            }

            // Reached when no local user exists or the password check failed; its result, success
            // or not, is returned to Authenticate.
            return await this._signInManager.WindowsAccountSignInAsync(this._userManager, userName,
                model.Password, model.RememberMe);
        }

        public async Task<AmTokenModel> Authenticate(ReportingUserModel model)
        {
            // Remote address of the current request; the accessor must have an active HttpContext.
            var clientIpAddress = this._httpContextAccessor.HttpContext.Connection.RemoteIpAddress;

            IAMRepository repository = AmRepository.GetDataManagerRepository(model.EnvironmentId);
            if (repository != null)
            {
                var computer = repository.GetComputer(model.ComputerId);
                var hostName = computer.GetHostName();
                var ipAddresses = await Dns.GetHostAddressesAsync(hostName);
                if (ipAddresses.Any(ip => (clientIpAddress.IsIPv4MappedToIPv6 ? clientIpAddress.MapToIPv4() : clientIpAddress).Equals(ip)))
                {
                    return new AmTokenModel()
                    {
                        User = new AmTokenUser()
                        {
                            Id = computer.Id.ToString(),
                            UserName = computer.Name
                        },
                        Token = this._tokenIssuer.CreateToken(new[]
                        {
                            new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", computer.Name),
                            new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", "ReportingClient"),
                        }, DateTime.UtcNow.AddHours(1))
                    };
                }
            }
            // Reached when the repository is missing or no resolved address matches the client.
            throw new UnauthorizedAccessException();
        }
    }
}
