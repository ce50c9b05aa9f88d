/*
 * Administrators-only user management API that lists, fetches, creates, updates and deletes users
 * one at a time or in bulk, and lists roles as groups. Writes first pass through ValidateUser,
 * which records problems in ModelState: an unknown Windows account, one already assigned
 * elsewhere, or an admin dropping their own admin group. Failures come back as the posted view
 * model, with its validation result filled by ReturnObjectResult. Create and update report service
 * failures by setting RequestState.StatusCode to 500 on the model, and Post checks this before
 * reloading the saved user. Users map to and from view models through extension methods that take
 * the user service.
 */
using AM.Web.Models;
using AM.Web.Services;
using AM.Web.Utilities;
using AM.Web.ViewModels.Admin;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AM.Web.Controllers.Api
{
    [Authorize(Roles = "Administrators")]
    [Route("api/[controller]")]
    public class AdminApiController : AmBaseController
    {
        private readonly IUserService _userService;
        private readonly UserManager<User> _userManager;

        public AdminApiController(IUserService userService, UserManager<User> userManager)
        {
            _userService = userService;
            _userManager = userManager;
        }

        [HttpGet]
        public IEnumerable<UserViewModel> Get()
        {
            // The Roles selector is passed so each user's roles can be mapped to Groups below, and
            // AdAccount is resolved from the stored SID for every user.
            var users = _userService.GetAllUsers(u => u.Roles).ToList();
            return users.Select(user => new UserViewModel
            {
                UserId = user.Id,
                UserName = user.UserName,
                Email = user.Email,
                Groups = user.Roles.Select(r => r.ToGroupViewModel(_userService)).ToList(),
                ContainsSelectedGroup = false,
                IsVisible = false,
                AdAccount = WindowsAccount.GetUserNameBySid(user.UserSid)
            }).ToList();
        }

        [HttpGet("{id}")]
        public IActionResult Get(string id)
        {
            var user = _userService.GetUser(id);
            if (user == null) return NotFound();
            return new ObjectResult(user);
        }

        /// <summary>
        /// AllowAnonymous lifts the class-level Administrators requirement, so this is the one
        /// action any caller can reach; 400 is returned when no user matches the identity name.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        [Route("GetCurrentlyLoggedInUser")]
        public IActionResult GetCurrentlyLoggedInUser()
        {
            var user = _userService.GetUserByName(User.Identity.Name, u => u.Roles);
            if (user == null) return BadRequest();
            var userViewModel = user.ToUserViewModel(_userService);
            return new ObjectResult(userViewModel);
        }

        [HttpPost]
        public async Task<IActionResult> Post([FromBody] UserViewModel userModel)
        {
            if (!ModelState.IsValid)
            {
                return ReturnObjectResult(userModel);
            }

            // A null or empty UserId marks the request as a create; any other value updates that
            // existing user.
            var isNew = string.IsNullOrEmpty(userModel.UserId);

            var isValid = ValidateUser(userModel, isNew);

            if (!isValid)
            {
                return ReturnObjectResult(userModel);
            }

            var result = isNew ? await CreateUser(userModel) : await UpdateUser(userModel);

            // The helper's own response is returned as-is when it left ModelState errors or set a
            // non-200 status. Otherwise the stored user is reloaded and returned; CreateUser has
            // already assigned UserId, so the reload also finds a new user.
            if (!ModelState.IsValid || userModel.RequestState.StatusCode != 200)
            {
                return result;
            }

            var savedUser = _userService.GetUser(userModel.UserId);
            return new ObjectResult(savedUser.ToUserViewModel(_userService));
        }

        [HttpPost]
        [Route("UpdateInBulk")]
        public async Task<IActionResult> UpdateUsersInBulk(
            [FromBody] IEnumerable<UserViewModel> usersViewModel)
        {
            if (usersViewModel == null) return new BadRequestResult();

            // Materialises the body once so that array indexes line up with usersToUpdate in the
            // role loop below.
            var usersToUpdateModels = usersViewModel as UserViewModel[] ?? usersViewModel.ToArray();

            var usersToUpdate = new List<User>(usersToUpdateModels.Length);
            // Any invalid entry or unknown id rejects the whole batch with 400 before anything is
            // written.
            if (!ValidateAndConvertToUsers(usersToUpdateModels, usersToUpdate)) return new BadRequestResult();

            var updateResult = await _userService.UpdateUsersInBulk(usersToUpdate);
            if (!updateResult.Succeeded) return new StatusCodeResult(500);

            // Roles are updated per user after the bulk save, pairing models and domain users by
            // index; this works because ValidateAndConvertToUsers adds users in input order.
            for (var i = 0; i < usersToUpdateModels.Length; i++)
            {
                await _userService.UpdateUserRoles(usersToUpdate[i],
                    usersToUpdateModels[i].Groups.Select(g => g.Name).ToArray());
            }

            // Returns the request body as received, not users reloaded from the service.
            return new ObjectResult(usersViewModel);
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(string id)
        {
            var user = _userService.GetUser(id);
            if (user == null) return new StatusCodeResult(404);

            var currentUser = _userService.GetUserByName(User.Identity.Name);
            // An administrator cannot delete their own account; that case gives 400.
            if (currentUser.Id == user.Id) return new BadRequestResult();

            var result = await _userService.DeleteUser(user);

            if (!result.Succeeded)
                return new StatusCodeResult(500);

            return new OkResult();
        }

        [HttpPost]
        [Route("DeleteInBulk")]
        public IActionResult DeleteInBulk([FromBody] IEnumerable<UserViewModel> usersViewModel)
        {
            if (usersViewModel == null) return new BadRequestResult();

            var usersToDelete = usersViewModel as UserViewModel[] ?? usersViewModel.ToArray();
            var currentUser = _userService.GetUserByName(User.Identity.Name);
            // The whole batch is refused if it contains the caller's own id.
            if (usersToDelete.Any(delegate(UserViewModel u) { return u.UserId == currentUser.Id; })) return new BadRequestResult();

            var usersToDeleteDomain = new List<User>(usersToDelete.Length);
            if (!ValidateAndConvertToUsers(usersToDelete, usersToDeleteDomain)) return new BadRequestResult();

            var result = _userService.DeleteUsersInBulk(usersToDeleteDomain);
            if (!result.Succeeded) return new StatusCodeResult(500);

            return new StatusCodeResult(200);
        }

        [HttpGet]
        [Route("GetGroups")]
        public IActionResult GetGroups()
        {
            var groups = _userService.GetAllRoles().Select(r => new GroupModel
            {
                Id = r.Id,
                Name = r.Name
            }).ToList();
            return new ObjectResult(groups);
        }

        private async Task<IActionResult> CreateUser(UserViewModel userModel)
        {
            // The id is generated before mapping because it is needed again to reload the created
            // user for role assignment.
            userModel.UserId = Guid.NewGuid().ToString();
            var userDomainModel = userModel.ToUserDomainModel();

            var identityResult = await _userService.CreateUser(userDomainModel);
            if (!identityResult.Succeeded)
            {
                // On failure the id is cleared so the returned model still reads as new, and each
                // identity error is added to ModelState under an empty key.
                userModel.UserId = null;
                foreach (var error in identityResult.Errors)
                {
                    ModelState.AddModelError(string.Empty, error.Description);
                }

                return ReturnObjectResult(userModel);
            }

            var createdUser = _userService.GetUser(userModel.UserId, u => u.Roles);
            var roleResult = await _userService.UpdateUserRoles(createdUser,
                userModel.Groups.Select(g => g.Name).ToArray());

            if (!roleResult.Succeeded)
            {
                // The user already exists at this point, so a role failure is reported only
                // through the model's status code, which Post checks.
                userModel.RequestState.StatusCode = 500;
            }

            return ReturnObjectResult(userModel);
        }

        private async Task<IActionResult> UpdateUser(UserViewModel userModel)
        {
            var currentUser = _userService.GetUser(userModel.UserId, u => u.Roles);

            // Posted fields are copied onto the loaded user, then the user and its roles are
            // saved; both saves run even if the first fails, and either failure sets status 500.
            currentUser.UpdateFromUserViewModel(userModel);

            var updateResult = await _userService.UpdateUser(currentUser);
            var roleResult = await _userService.UpdateUserRoles(currentUser,
                userModel.Groups.Select(g => g.Name).ToArray());

            if (!updateResult.Succeeded || !roleResult.Succeeded)
            {
                userModel.RequestState.StatusCode = 500;
            }

            return ReturnObjectResult(userModel);
        }

        private bool ValidateAndConvertToUsers(IEnumerable<UserViewModel> userModels, ICollection<User> users)
        {
            // Lazily validates each model as an existing user (isNew false) and loads it with
            // roles. The first failure stops the loop and returns false, leaving users added so
            // far in the list.
            foreach (var user in userModels
                .Select(delegate(UserViewModel userViewModel)
                    { return ValidateUser(userViewModel, false) ? _userService.GetUser(userViewModel.UserId, u => u.Roles) : null; }))
            {
                if (user == null) return false;

                users.Add(user);
            }

            return true;
        }

        private bool ValidateUser(UserViewModel userModel, bool isNew)
        {
            if (!string.IsNullOrEmpty(userModel.AdAccount))
            {
                var sidByUserName = WindowsAccount.GetUserSidByUserName(userModel.AdAccount);

                // The assignment check below still runs even when no SID was found for the name.
                if (string.IsNullOrEmpty(sidByUserName))
                {
                    ModelState.AddModelError("AdAccount",
                        "Couldn't find a windows user \"" + userModel.AdAccount + "\".");
                }

                var windowsAccountAlreadyAssigned =
                    _userService.CheckIfWindowsAccountAlreadyAssigned(
                        userModel.UserId,
                        sidByUserName,
                        isNew);
                if (windowsAccountAlreadyAssigned)
                {
                    ModelState.AddModelError("AdAccount",
                        "Windows user \"" + userModel.AdAccount + "\" already assigned to other account.");
                }
            }
            var adminRole = _userService.GetRoleByRoleName("Administrators");
            var currentUser = _userService.GetUserByName(User.Identity.Name, u => u.Roles);

            // Self-demotion rule: an admin editing their own existing record must keep a group
            // whose id matches the Administrators role. A null Groups list counts as not admin.
            var currentUserIsAdmin = currentUser.Roles.Any(delegate(Microsoft.AspNetCore.Identity.IdentityUserRole<string> r) { return r.RoleId == adminRole.Id; });
            var newModelIsAdmin = userModel.Groups?.Any(g => g.Id == adminRole.Id) ?? false;
            if (userModel.UserId == currentUser.Id && !isNew && !newModelIsAdmin && currentUserIsAdmin)
            {
                ModelState.AddModelError(string.Empty, "You cannot remove yourself from administrators group.");
            }

            // The result is the overall ModelState validity, so errors added earlier in the same
            // request also count.
            return ModelState.IsValid;
        }
    }
}
