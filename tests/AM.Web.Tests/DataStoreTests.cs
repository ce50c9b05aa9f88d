/*
 * Integration tests for the environment, tenant and remote-server parts of the data API. They
 * cover cloning environments from the template, moving them between tenants one by one or in bulk,
 * deleting them, naming and type rules, a computer dashboard, reporting-agent login, export and
 * import on this and the second server, and pinging registered servers. Several tests write XML
 * files straight into an environment's folder under _server.CentralPath, so they rely on the
 * server reading config/Computers.xml, config/Collections.xml and monitoring/systems/<computer id>
 * from there.
 */
using System.Net;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AM.Web.Tests
{
    [Collection("server")]
    public class DataStoreTests
    {
        private readonly AmServer _server;

        public DataStoreTests(AmServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Reads a route that returns a JSON array, by default every environment; the cast throws
        /// if the response is not an array.
        /// </summary>
        private async Task<JArray> Environments(HttpClient client, string route = "/api/data/environments")
        {
            return (JArray)await AmServer.Json(await client.GetAsync(route));
        }

        [Fact]
        public async Task EnvironmentsAreClonedFromTheTemplateMovedBetweenTenantsAndDeleted()
        {
            var client = await _server.Client();
            var tenantId = await AmServer.FirstTenant(client);
            // A fresh tenant is used as the move target, so it holds nothing but what this test
            // puts there.
            var secondTenantId = AmServer.AddTenant(_server.CentralPath, "Moved to");

            var environment = await AmServer.CreateEnvironment(client, "Lifecycle", tenantId);
            Assert.Equal(tenantId.ToString(), (string)environment["dtapId"]);
            // The test expects the first entry of the full list to be the template environment
            // that new environments are cloned from.
            Assert.True((bool)(await Environments(client))[0]["isTemplateEnvironment"]);

            // Changing dtapId in an update moves the environment, and the description change is
            // saved in the same call.
            environment["dtapId"] = secondTenantId.ToString();
            environment["description"] = "moved";
            await client.PostAsync("/api/data/environments/update", AmServer.Body(environment));
            // Single works because the new tenant holds only the environment just moved into it.
            var moved = Assert.Single(await Environments(client, $"/api/data/tenants/{secondTenantId}/environments"));
            Assert.Equal("moved", (string)moved["description"]);

            environment["dtapId"] = tenantId.ToString();
            // moveInBulk takes an array of environments and returns them as saved, here back in
            // the first tenant.
            var inBulk = await AmServer.Json(await client.PostAsync("/api/data/environments/moveInBulk", AmServer.Body(new JArray(environment))));
            Assert.Equal(tenantId.ToString(), (string)inBulk[0]["dtapId"]);

            // delete takes an array of environment id strings.
            await client.PostAsync("/api/data/environments/delete", AmServer.Body(new[] { (string)environment["id"] }));
            Assert.DoesNotContain(await Environments(client), e => (string)e["id"] == (string)environment["id"]);
        }

        [Fact]
        public async Task EnvironmentAndTenantRulesAreEnforced()
        {
            var client = await _server.Client();
            var tenantId = AmServer.AddTenant(_server.CentralPath, "Rules");

            // The fixed template id names the template to clone from, and the ':' in the name has
            // to be refused with a message naming the symbol.
            var badName = await client.PostAsync("/api/data/environments", AmServer.Body(new
            {
                templateEnvironmentId = "00000000-0000-0000-0000-000000000001", dtapId = tenantId, name = "Bad:Name", prefix = "B", type = 0
            }));
            Assert.Contains("Name cannot contain the symbols :", await badName.Content.ReadAsStringAsync());

            // The new tenant now holds one environment of type 3, so a second one of that type
            // must be refused, here with a 500 status.
            await AmServer.CreateEnvironment(client, "Production1", tenantId, 3);
            var secondProduction = await client.PostAsync("/api/data/environments", AmServer.Body(new
            {
                templateEnvironmentId = "00000000-0000-0000-0000-000000000001", dtapId = tenantId, name = "Production2", prefix = "P", type = 3
            }));
            Assert.Equal(HttpStatusCode.InternalServerError, secondProduction.StatusCode);

            // The template given as source above may not be deleted, and the response text has to
            // mention "Template".
            var templateDelete = await client.PostAsync("/api/data/environments/delete", AmServer.Body(new[] { "00000000-0000-0000-0000-000000000001" }));
            Assert.Contains("Template", await templateDelete.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task TheDashboardShowsTheComputersOfCollectionsAndAnAgentOnAKnownComputerGetsItsToken()
        {
            var client = await _server.Client();
            var environmentId = (Guid)(await AmServer.CreateEnvironment(client, "Dashboard", await AmServer.FirstTenant(client)))["id"];
            // Only the first computer belongs to a collection, and the dashboard must return a
            // single row for it.
            Guid computerId = Guid.NewGuid(), collectionId = Guid.NewGuid();
            var folder = Path.Combine(_server.CentralPath, environmentId.ToString());
            File.WriteAllText(Path.Combine(folder, "config", "Computers.xml"), "<ArrayOfAmComputer>" +
                $"<AmComputer><Id>{computerId}</Id><Name>localhost</Name><CollectionId>{collectionId}</CollectionId></AmComputer>" +
                $"<AmComputer><Id>{Guid.NewGuid()}</Id><Name>no-collection</Name></AmComputer></ArrayOfAmComputer>");
            File.WriteAllText(Path.Combine(folder, "config", "Collections.xml"),
                $"<ArrayOfAmCollection><AmCollection><Id>{collectionId}</Id><Name>Office</Name></AmCollection></ArrayOfAmCollection>");
            // CreateDirectory makes the whole path down to "errors", so Parent is the folder for
            // the computer itself.
            var system = Directory.CreateDirectory(Path.Combine(folder, "monitoring", "systems", computerId.ToString(), "errors")).Parent.FullName;
            // The status value ends in a newline, and the dashboard must report it as "Ready",
            // while the single file in "errors" counts as one error.
            File.WriteAllText(Path.Combine(system, "Status.xml"), "<DashboardComputer><Status><Value>Ready\n</Value></Status></DashboardComputer>");
            File.WriteAllText(Path.Combine(system, "errors", "1.xml"), "<Error />");

            var row = Assert.Single(await AmServer.Json(await client.GetAsync($"/api/data/environments/{environmentId}/computers")));
            Assert.Equal("Office", (string)row["collection"]);
            Assert.Equal("Ready", (string)row["status"]);
            Assert.Equal(1, (int)row["errors"]);

            var anonymous = _server.CreateClient();
            // The anonymous reporting login takes an environment and computer id, giving 200 for a
            // computer in Computers.xml and 401 for an unknown one.
            var agent = await anonymous.PostAsync("/account/authenticate/reporting", AmServer.Body(new { environmentId, computerId }));
            Assert.Equal(HttpStatusCode.OK, agent.StatusCode);
            var unknown = await anonymous.PostAsync("/account/authenticate/reporting", AmServer.Body(new { environmentId, computerId = Guid.NewGuid() }));
            Assert.Equal(HttpStatusCode.Unauthorized, unknown.StatusCode);
        }

        [Fact]
        public async Task AnExportedEnvironmentIsImportedIntoAnotherTenantHereAndOnTheSecondServer()
        {
            var client = await _server.Client();
            var environment = await AmServer.CreateEnvironment(client, "Exported", await AmServer.FirstTenant(client));
            // The export archive is read once as bytes and uploaded again to each importing
            // server.
            var archive = await (await client.GetAsync($"/api/data/environments/{environment["id"]}/export")).Content.ReadAsByteArrayAsync();

            var hub = new HubConnectionBuilder()
                .WithUrl(_server.Server.BaseAddress + "dataUpdateHub", o => o.HttpMessageHandlerFactory = _ => _server.Server.CreateHandler())
                .Build();
            var connectionId = new TaskCompletionSource<string>();
            var update = new TaskCompletionSource<bool>();
            // The hub sends ConnectionId after connecting, so waiting for it makes sure the
            // connection is live before the import can send ReceiveUpdate.
            hub.On<string>("ConnectionId", id => connectionId.TrySetResult(id));
            hub.On<object>("ReceiveUpdate", _ => update.TrySetResult(true));
            await hub.StartAsync();
            Assert.False(string.IsNullOrEmpty(await connectionId.Task.WaitAsync(TimeSpan.FromSeconds(10))));

            var tenantId = AmServer.AddTenant(_server.CentralPath, "Imported here");
            await Import(client, tenantId, await AmServer.Upload(client, "Exported.amenv", archive));
            // The imported environment keeps its name and is the only one in the newly added
            // tenant.
            Assert.Equal("Exported", (string)Assert.Single(await Environments(client, $"/api/data/tenants/{tenantId}/environments"))["name"]);
            Assert.True(await update.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            await hub.DisposeAsync();

            var second = await _server.Second.Admin();
            var secondTenant = await AmServer.FirstTenant(second);
            await Import(second, secondTenant, await AmServer.Upload(second, "Exported.amenv", archive));
            // On the second server the imported environment keeps the id it had on this one.
            Assert.Contains(await Environments(second), e => (string)e["id"] == (string)environment["id"]);
        }

        /// <summary>
        /// Posts an import of an uploaded archive into a tenant with a fresh importId and a fixed
        /// subscriberId; EnsureSuccessStatusCode makes any error status fail the test at once.
        /// </summary>
        private static async Task Import(HttpClient client, Guid tenantId, string uploadId)
        {
            var response = await client.PostAsync("/api/data/environments/import",
                AmServer.Body(new { tenantId, importId = Guid.NewGuid(), uploadId, subscriberId = "tests" }));
            response.EnsureSuccessStatusCode();
        }

        [Fact]
        public async Task AmServersAreKeptPingedAndTheirEnvironmentsAndTenantsListed()
        {
            var client = await _server.Client();
            var second = await _server.Second.Admin();
            await AmServer.CreateEnvironment(second, "OnSecond", await AmServer.FirstTenant(second));

            // Registers the second server by its URL; the returned record, id included, is what
            // ping and update take as body.
            var added = await AmServer.Json(await client.PostAsync("/api/amservers", AmServer.Body(new { address = _server.Second.Url })));
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/amservers/ping", AmServer.Body(added))).StatusCode);

            // The remote list has one entry per registered server, holding its environments both
            // flat and grouped under its tenants.
            var remote = (await AmServer.Json(await client.GetAsync("/api/data/environments/remote"))).Single(s => (string)s["id"] == (string)added["id"]);
            Assert.Null((string)remote["errorMessage"]);
            Assert.Contains(remote["environments"], e => (string)e["name"] == "OnSecond");
            Assert.Contains(remote["tenants"], t => t["environments"].Any(e => (string)e["name"] == "OnSecond"));

            // Moving the record to an address that no server answers makes ping give 500 and
            // leaves an errorMessage on the remote entry.
            added["address"] = "http://127.0.0.1:1";
            await client.PutAsync("/api/amservers", AmServer.Body(added));
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostAsync("/api/amservers/ping", AmServer.Body(added))).StatusCode);
            Assert.NotNull((string)(await AmServer.Json(await client.GetAsync("/api/data/environments/remote"))).Single(s => (string)s["id"] == (string)added["id"])["errorMessage"]);

            // After deletion the server is gone from the registered list.
            await client.DeleteAsync($"/api/amservers/{added["id"]}");
            Assert.DoesNotContain(await AmServer.Json(await client.GetAsync("/api/amservers")), s => (string)s["id"] == (string)added["id"]);
        }
    }
}
