/*
 * Exercises sign-in and user administration over HTTP against the one server shared by the
 * "server" test collection. Most tests take the fixture's Client() for admin calls and create
 * users through /api/AdminApi, each bound to a domain account and given the Users group. They then
 * check the validation result in each reply, which sign-ins succeed, and what the user list holds
 * afterwards. Group objects are read from GetGroups rather than built by hand, so posted users
 * carry the server's own group data. Users created here are deleted where a later sign-in or
 * listing would otherwise see them.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AM.Web.Tests
{
    /// <summary>
    /// Tests in this class and in ActionsTests share the AmServer fixture of the "server"
    /// collection, so xUnit runs them one after another against the same server and data.
    /// </summary>
    [Collection("server")]
    public class AccountAndAdminTests
    {
        private readonly AmServer _server;

        public AccountAndAdminTests(AmServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Keeps only the named entries of the full GetGroups list, in the server's order rather
        /// than the order of names. A name with no match is simply left out, so Groups(admin,
        /// "Users") yields a one-element array.
        /// </summary>
        private async Task<JToken> Groups(HttpClient admin, params string[] names)
        {
            var groups = await AmServer.Json(await admin.GetAsync("/api/AdminApi/GetGroups"));
            return new JArray(groups.Where(g => names.Contains((string)g["name"])));
        }

        /// <summary>
        /// Posts a new user whose userName and adAccount are both the given account and returns the
        /// server's reply. The reply carries requestState.validationResult and, when the user is
        /// valid, the stored user with its userId. A null account is sent as null in both fields.
        /// </summary>
        private async Task<JToken> CreateDomainUser(HttpClient admin, string account)
        {
            var user = JObject.FromObject(new { userName = account, email = "user@amlab.local", adAccount = account });
            user["groups"] = await Groups(admin, "Users");
            return await AmServer.Json(await admin.PostAsync("/api/AdminApi", AmServer.Body(user)));
        }

        [Fact]
        public async Task FirstAdministratorSignsInAndAWrongPasswordIsRefused()
        {
            // The admin's password is accepted with 200, and a wrong password for the same name
            // gives 401.
            Assert.Equal(HttpStatusCode.OK, (await _server.SignIn("admin", "<default-password>")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await _server.SignIn("admin", "wrong")).StatusCode);

            var admin = await _server.Client();
            var current = await AmServer.Json(await admin.GetAsync("/api/AdminApi/GetCurrentlyLoggedInUser"));
            // The current user's first group is Administrators.
            Assert.Equal("Administrators", (string)current["groups"][0]["name"]);
            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/account/signout")).StatusCode);
        }

        [Fact]
        public async Task AUserBoundToADomainAccountSignsInWithTheDomainPassword()
        {
            var admin = await _server.Client();
            var user = await CreateDomainUser(admin, "AMLAB\\jdoe");
            Assert.True((bool)user["requestState"]["validationResult"]["isValid"]);
            Assert.Equal("AMLAB\\jdoe", (string)user["adAccount"]);

            Assert.Equal(HttpStatusCode.OK, (await _server.SignIn("AMLAB\\jdoe", AmServer.DomainPassword)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await _server.SignIn("jdoe@AMLAB", AmServer.DomainPassword)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await _server.SignIn("AMLAB\\jdoe", "wrong")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await _server.SignIn("AMLAB\\jdoe", "<default-password>")).StatusCode);

            // Once the user record is deleted, the same domain credentials give 401.
            Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync("/api/AdminApi/" + user["userId"])).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await _server.SignIn("AMLAB\\jdoe", AmServer.DomainPassword)).StatusCode);
        }

        [Fact]
        public async Task ADomainAccountThatDoesNotExistIsAValidationError()
        {
            var admin = await _server.Client();
            var user = await CreateDomainUser(admin, "AMLAB\\nobody");

            // An account the domain does not have fails validation under the AdAccount key, with
            // the account name in the message, and no user with that account is listed.
            Assert.False((bool)user["requestState"]["validationResult"]["isValid"]);
            Assert.Contains("nobody", (string)user["requestState"]["validationResult"]["errors"]["AdAccount"][0]);
            Assert.DoesNotContain(await AmServer.Json(await admin.GetAsync("/api/AdminApi")), u => (string)u["adAccount"] == "AMLAB\\nobody");
        }

        [Fact]
        public async Task UsersAreUpdatedAndDeletedInBulk()
        {
            var admin = await _server.Client();
            var user = await CreateDomainUser(admin, "AMLAB\\asmith");
            // Posting the returned user again, with its userId, updates it in place, and the reply
            // shows the new email.
            user["email"] = "smith@amlab.local";
            Assert.Equal("smith@amlab.local", (string)(await AmServer.Json(await admin.PostAsync("/api/AdminApi", AmServer.Body(user))))["email"]);

            user["groups"] = await Groups(admin, "Users", "Administrators");
            Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/api/AdminApi/UpdateInBulk", AmServer.Body(new JArray(user)))).StatusCode);
            var updated = await AmServer.Json(await admin.GetAsync("/api/AdminApi"));
            // UpdateInBulk applied the second group, so the stored user now has both Users and
            // Administrators.
            Assert.Equal(2, updated.Single(u => (string)u["userId"] == (string)user["userId"])["groups"].Count());
            // The userName set from the account at creation is unchanged by both updates.
            Assert.Equal("AMLAB\\asmith", (string)(await AmServer.Json(await admin.GetAsync("/api/AdminApi/" + user["userId"])))["userName"]);

            Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/api/AdminApi/DeleteInBulk", AmServer.Body(new JArray(user)))).StatusCode);
            Assert.DoesNotContain(await AmServer.Json(await admin.GetAsync("/api/AdminApi")), u => (string)u["userId"] == (string)user["userId"]);
        }

        [Fact]
        public async Task AUserThatCannotBeCreatedAndBulkChangesWithAnInvalidUserAreRefused()
        {
            var admin = await _server.Client();
            var nameless = await CreateDomainUser(admin, null);
            Assert.False((bool)nameless["requestState"]["validationResult"]["isValid"]);

            var user = await CreateDomainUser(admin, "AMLAB\\asmith");
            // The clone keeps the stored user's userId but points at an unknown account. Each bulk
            // request therefore pairs an invalid entry and a valid entry for the same user.
            var invalid = user.DeepClone();
            invalid["adAccount"] = "AMLAB\\nobody";
            user["groups"] = await Groups(admin, "Users", "Administrators");
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/AdminApi/UpdateInBulk", AmServer.Body(new JArray(invalid, user)))).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/AdminApi/DeleteInBulk", AmServer.Body(new JArray(invalid, user)))).StatusCode);
            var kept = (await AmServer.Json(await admin.GetAsync("/api/AdminApi"))).Single(u => (string)u["userId"] == (string)user["userId"]);
            // Both bulk requests were refused as a whole. The valid entry's extra group was not
            // applied, and the user still exists to be deleted below.
            Assert.Single(kept["groups"]);
            Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync("/api/AdminApi/" + user["userId"])).StatusCode);
        }

        [Fact]
        public async Task TheWebAppPageIsServed()
        {
            // The root page is fetched with a plain client created from the test server.
            var response = await _server.CreateClient().GetAsync("/");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("Automation Machine", await response.Content.ReadAsStringAsync());
        }
    }
}
