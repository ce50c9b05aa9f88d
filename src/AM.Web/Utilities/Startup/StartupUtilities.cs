/*
 * Startup helpers that prepare storage and seed identity data. EnsureDatabaseCreated resolves the
 * database contexts and identity managers from the given provider, makes sure the db folder
 * exists, migrates the main and summary databases, ensures the reporting database exists, then
 * seeds three roles; a static flag limits this work to the first call in the process. The user
 * helpers look a user up by name before creating it or adding a role, so repeated calls do not
 * duplicate work. The JSON and environment helpers are independent one-step setups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AM.Web.Models;
using AM.Web.Models.Reporting.UsageReporting;
using AM.Web.Services.Reporting.Summary;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects.Utilities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Environment = AutomationMachine.Data.Environment;

namespace AM.Web.Utilities.Startup {
    public class StartupUtilities {
        /// <summary>
        /// Shared by every caller in the process; once true, EnsureDatabaseCreated does nothing.
        /// </summary>
        private static bool _databaseChecked;

        /// <summary>
        /// The folder lies under the central path from AmRegistry; Directory.CreateDirectory also
        /// creates any missing parent folders.
        /// </summary>
        public static void EnsureDatabaseFolderCreated() {
            string databaseDirectory = Path.Combine(AmRegistry.GetCentralPath(), "db");

            if (!Directory.Exists(databaseDirectory)) {
                Directory.CreateDirectory(databaseDirectory);
            }
        }

        /// <summary>
        /// Order matters here: the folder is created before any migration opens a database file,
        /// and the roles are seeded last, after all migrations and the reporting check.
        /// </summary>
        public static async Task EnsureDatabaseCreated(IServiceProvider services) {
            if (!_databaseChecked) {
                AmDbContext amDbContext = services.GetRequiredService<AmDbContext>();
                UsageReportingContext reportingContext = services.GetRequiredService<UsageReportingContext>();

                var userManager = services.GetRequiredService<UserManager<User>>();
                var roleManager = services.GetRequiredService<RoleManager<Role>>();

                // Set before the awaited steps, so any later call, including one made while these
                // steps are still running, skips the whole block.
                _databaseChecked = true;

                // Make sure db folder is in place before the Database context is instantiated
                // Folder creation is normally handled in the wix installer.
                EnsureDatabaseFolderCreated();

                // Try to migrate our database, creating if it doesnt exist
                await amDbContext.Database.MigrateAsync();

                // Ensure that our reporting db is create
                await reportingContext.Database.EnsureCreatedAsync();

                // Ensure Summary database is created
                await using (var summaryDbContext =
                                    new SummaryDbContext(Path.Combine(ConfigurationUtilities.GetDatabasePath(),
                                                                      "ReportSummaries.db"))) {
                    // Try to migrate our database, creating if it doesnt exist
                    await summaryDbContext.Database.MigrateAsync();
                }

                // Check if administrators role exists, if not create it
                await AddRoleIfDoesntExist(roleManager, "Administrators");
                // The ReportingClient role name matches
                // AuthorizationConstants.ReportingClientClaimType; each seeding call looks the
                // role up first, so on a restart existing roles are left as they are.
                await AddRoleIfDoesntExist(roleManager, "ReportingClient");
                await AddRoleIfDoesntExist(roleManager, "Users");
            }
        }

        /// <summary>
        /// Assigns the settings factory itself, so every JsonConvert call made without explicit
        /// settings asks GetSerializationSettings for its settings.
        /// </summary>
        public static void SetupNewtonsoftJsonSerializerDefaultSettings() {
            JsonConvert.DefaultSettings = AmJsonSerializerSettings.GetSerializationSettings;
        }

        /// <summary>
        /// Returns each environment's Id as a string, in the order EnvironmentDataManager lists
        /// them; with no environments the list is empty.
        /// </summary>
        public static List<string> GetEnvironmentsIds() {
            return new EnvironmentDataManager().Environments
                                               .Select(e => e.Id.ToString())
                                               .ToList();
        }

        private static async Task AddRoleIfDoesntExist(RoleManager<Role> roleManager, string roleName) {
            Role role = await roleManager.FindByNameAsync(roleName);

            if (role == null) {
                await roleManager.CreateAsync(new Role(roleName));
            }
        }

        /// <summary>
        /// Does nothing when no user has newUser's name or when GetRolesAsync returns null; the
        /// role is added only when missing, so calling this twice adds it once.
        /// </summary>
        public static async Task AddGroupToUserIfNotAddedYet(UserManager<User> userManager, User newUser,
                                                              string roleName) {
            User user = await userManager.FindByNameAsync(newUser.UserName);

            if (user != null) {
                var userGroupList = await userManager.GetRolesAsync(user);

                if (userGroupList != null && !userGroupList.Contains(roleName)) {
                    await userManager.AddToRoleAsync(user, roleName);
                }
            }
        }

        /// <summary>
        /// Creates the user only when the name is free, and throws InvalidOperationException with
        /// all error descriptions joined by spaces if creation fails; the user is then reloaded by
        /// name so the returned instance comes from the store.
        /// </summary>
        public static async Task<User> CreateUserIfDoesntExist(UserManager<User> userManager, User newUser) {
            User user = await userManager.FindByNameAsync(newUser.UserName);

            if (user == null) {
                IdentityResult result = await userManager.CreateAsync(newUser, "<default-password>");
                if (!result.Succeeded) {
                    throw new InvalidOperationException(string.Join(" ", result.Errors.Select(e => e.Description)));
                }

                user = await userManager.FindByNameAsync(newUser.UserName);
            }

            return user;
        }
    }
}
