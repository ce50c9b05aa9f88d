/*
 * An integration test that runs against a shared server fixture. It creates an environment, saves
 * the connector plugin's host and credentials, then uses the HTTP API to check that two programs
 * are listed at first. Converting one through a path request, and the other through a bulk post,
 * takes each off the list. A wrong password returns a server error.
 */
using System.Net;
using AM.Data.WellKnown;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Types;
using Xunit;

namespace AM.Web.Tests
{
    [Collection("server")]
    public class SccmTests
    {
        private readonly AmServer _server;

        public SccmTests(AmServer server)
        {
            _server = server;
        }

        [Fact]
        public async Task SccmProgramsThatAreNoPackagesYetAreConvertedIntoPackages()
        {
            var client = await _server.Client();
            // The new environment is created under the first tenant, and its id is read from the
            // JSON the server returns.
            var environmentId = (Guid)(await AmServer.CreateEnvironment(client, "Sccm", await AmServer.FirstTenant(client)))["id"];
            var plugin = AmPlugin.GetPlugin(WellKnown.Plugins.SccmConnector.Id, environmentId);
            plugin.GlobalVariables.GetItem(WellKnown.Plugins.SccmConnector.SccmServerHostVariable.Id).Value = "sccm.amlab.local";
            plugin.GlobalVariables.GetItem(WellKnown.Plugins.SccmConnector.SccmServerCredentialsVariable.Id).Value = new Credentials(@"AMLAB\sccm", "Sccm-Pass1");
            // The plugin is saved before any request, so the calls below see the stored host and
            // credentials.
            plugin.Save();

            var credentials = await AmServer.Json(await client.GetAsync($"/api/sccm/getSccmCredentialsSmpl/{environmentId}/{Guid.Empty}"));
            Assert.Equal("Sccm-Pass1", (string)credentials["password"]);
            // The server and user come from the credentials response, while the password is given
            // directly. This query is reused unchanged later on.
            var query = new { server = (string)credentials["server"], user = (string)credentials["user"], password = "Sccm-Pass1", environmentId };
            Assert.Equal(2, (await AmServer.Json(await client.PostAsync("/api/sccm/getAllPrograms", AmServer.Body(query))))["sccmPrograms"].Count());

            var converted = await AmServer.Json(await client.GetAsync($"/api/sccm/convertToAmPackageSmpl/{environmentId}/AML00001/AML00001-Install/7-Zip Install"));
            Assert.True((bool)converted["isSccmProgram"]);
            // After one program is converted, exactly one unconverted program should remain.
            var left = await AmServer.Json(await client.GetAsync($"/api/sccm/getAllProgramsSmpl/{environmentId}"));
            Assert.Equal("Notepad Install", (string)Assert.Single(left["sccmPrograms"])["displayName"]);

            var bulk = await client.PostAsync("/api/sccm/convertToAmPackageBulk", AmServer.Body(new
            {
                rootedSccmProgramModels = new[] { new { environmentId, packageId = "AML00002", uniqueId = "AML00002-Install", displayName = "Notepad Install" } }
            }));
            // The bulk response holds one entry, matching the single model that was submitted.
            Assert.Single(await AmServer.Json(bulk));
            Assert.Empty((await AmServer.Json(await client.PostAsync("/api/sccm/getAllPrograms", AmServer.Body(query))))["sccmPrograms"]);

            // Only the password differs from the earlier query.
            var wrongPassword = await client.PostAsync("/api/sccm/getAllPrograms", AmServer.Body(new { query.server, query.user, password = "wrong", environmentId }));
            Assert.Equal(HttpStatusCode.InternalServerError, wrongPassword.StatusCode);
        }
    }
}
