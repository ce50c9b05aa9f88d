/*
 * Handles sign-in and sign-out for the web app. Two anonymous POST endpoints pass either login
 * details or a reporting client's environment and computer ids to the authentication service. They
 * return the token model it produces, and any exception the service throws becomes a 401. Two GET
 * endpoints sign the user out through the SignInManager: one redirects to the home page and the
 * other answers with an empty JSON object.
 */
using AM.Web.Models;
using AM.Web.Services.Account;
using AM.Web.ViewModels.Account;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace AM.Web.Controllers
{
    [Authorize]
    [Route("account")]
    public class AccountController : Controller
    {
        private readonly SignInManager<User> _signInManager;
        private readonly IAmAuthenticationService _authenticationService;
        private readonly ILogger<AccountController> _logger;

        public AccountController(SignInManager<User> signInManager, IAmAuthenticationService authenticationService,
            ILogger<AccountController> logger)
        {
            _signInManager = signInManager;
            _authenticationService = authenticationService;
            _logger = logger;
        }

        [AllowAnonymous]
        [HttpPost("authenticate")]
        public async Task<IActionResult> Authenticate([FromBody] LoginViewModel model)
        {
            if (model == null) return BadRequest("Invalid client request");

            // Failed validation gives 401 rather than 400, so a caller cannot tell a malformed
            // login from wrong credentials.
            if (!ModelState.IsValid) return Unauthorized();

            try
            {
                var tokenModel = await _authenticationService.Authenticate(model);

                return Ok(tokenModel);
            }
            catch (Exception e)
            {
                // Only the message is logged, at warning level, and the exception is swallowed so
                // the method falls through to 401.
                _logger.LogWarning(e.Message);
            }

            return Unauthorized();
        }

        [AllowAnonymous]
        [HttpPost("authenticate/reporting")]
        public async Task<IActionResult> AuthenticateReportingClient([FromBody] Models.Account.ReportingUserModel model)
        {
            // Both ids must be set to something other than Guid.Empty, or the request ends in 400
            // before the service is called.
            if (model.EnvironmentId == Guid.Empty || model.ComputerId == Guid.Empty) return BadRequest();
            try
            {
                var tokenModel = await _authenticationService.Authenticate(model);

                return Ok(tokenModel);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e.Message);
            }

            return Unauthorized();
        }

        [HttpGet("logoff")]
        public async Task<IActionResult> LogOff()
        {
            await _signInManager.SignOutAsync();
            return RedirectToAction("Index", "Home");
        }

        [HttpGet("signout")]
        public async Task<IActionResult> SignOut()
        {
            await _signInManager.SignOutAsync();
            // Same sign-out as LogOff, but it answers with an empty JSON object for API callers
            // instead of redirecting.
            return new JsonResult(new { });
        }
    }
}
