/*
 * Integration tests that use an HttpClient from the shared AmServer fixture to drive the generic
 * data-portal endpoints of a running server. They cover listing, fetching, creating, updating and
 * deleting objects addressed by type name, sectioned file upload and download, synchronous and
 * asynchronous commands with SignalR progress, and tenant synchronization. Most tests first call
 * Environment to get an environment of their own that holds one package, so their data stays apart
 * from the other tests in the "server" collection. Asynchronous outcomes are awaited by polling in
 * 100 ms steps or through TaskCompletionSource objects completed from hub handlers.
 */
using System.Net;
using AutomationMachine.Data.Domain.Persistence;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AM.Web.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection do not run in parallel with each other, and the
    /// AmServer given to the constructor is the instance that collection provides.
    /// </summary>
    [Collection("server")]
    public class DataPortalTests
    {
        /// <summary>
        /// Assembly-qualified names sent as "$type" or ObjectType so the portal knows which model
        /// to load or build; ExportCommand has no assembly part and is only sent as RequestType.
        /// </summary>
        private const string PackageType = "AutomationMachine.Data.Domain.Models.AmPackage, AM.Data.Domain";
        private const string LayerType = "AutomationMachine.Data.Domain.Models.AmLayer, AM.Data.Domain";
        private const string ExportCommand = "AutomationMachine.Data.Domain.Models.AmExportCommand";

        private readonly AmServer _server;

        public DataPortalTests(AmServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Creates a new environment in the first tenant, then posts a package named "Portal"
        /// through the plain data API rather than the portal. It returns the client together with
        /// both ids, so every caller starts with exactly one known package.
        /// </summary>
        private async Task<(HttpClient Client, Guid Environment, Guid Package)> Environment(string name)
        {
            var client = await _server.Client();
            // CreateEnvironment returns the created environment as JSON, and only its "id" is
            // kept.
            var environment = (Guid)(await AmServer.CreateEnvironment(client, name, await AmServer.FirstTenant(client)))["id"];
            var package = await AmServer.Json(await client.PostAsync($"/api/data/environments/{environment}/packages", AmServer.Body(new { name = "Portal", description = "d", categoryId = "" })));
            return (client, environment, (Guid)package["id"]);
        }

        [Fact]
        public async Task ObjectsAreListedFetchedCreatedUpdatedAndDeletedByTheirTypeNames()
        {
            var (client, environment, packageId) = await Environment("Portal objects");
            var list = $"/api/dataportal/environments/{environment}/packages";
            // The list route returns camel-case names, and the only package in the new environment
            // is the one Environment made.
            Assert.Equal("Portal", (string)(await AmServer.Json(await client.GetAsync(list)))[0]["name"]);
            // An unknown type name is answered with 400 both for a list and for a single object,
            // while a known type with an unknown id gives 404.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"/api/dataportal/environments/{environment}/bogus")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"/api/dataportal/environments/{environment}/boguss/{packageId}")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{list}/{Guid.NewGuid()}")).StatusCode);

            // The single-object route returns Pascal-case properties, so the same JObject can be
            // edited and sent straight back as the Request of an update.
            var package = (JObject)await AmServer.Json(await client.GetAsync($"{list}/{packageId}"));
            package["Name"] = "Renamed";
            // Portal writes wrap the object in Request and name the environment in
            // Context.EnvironmentId.
            var update = await client.PutAsync("/api/dataportal/update", AmServer.Body(new JObject { ["Context"] = new JObject { ["EnvironmentId"] = environment }, ["Request"] = package }));
            Assert.Equal(HttpStatusCode.NoContent, update.StatusCode);
            package["Id"] = Guid.NewGuid();
            package["Name"] = "Created";
            await client.PostAsync("/api/dataportal/create", AmServer.Body(new JObject { ["Context"] = new JObject { ["EnvironmentId"] = environment }, ["Request"] = package }));
            // Sorting the names makes the check independent of the order in which the list returns
            // the two packages.
            Assert.Equal(new[] { "Created", "Renamed" }, (await AmServer.Json(await client.GetAsync(list))).Select(p => (string)p["name"]).OrderBy(n => n));

            // Fetch and delete take the same criteria: the assembly-qualified type, the object id
            // and the environment.
            var criteria = new { ObjectType = PackageType, ObjectId = (Guid)package["Id"], EnvironmentId = environment };
            var fetched = await AmServer.Json(await client.PostAsync("/api/dataportal/fetch", AmServer.Body(new { Request = criteria })));
            Assert.Equal("Created", (string)fetched["Result"]["Name"]);
            await client.PutAsync("/api/dataportal/delete", AmServer.Body(new { Request = criteria }));
            // Once the package is deleted, fetching it again must give 404 rather than an empty
            // result.
            Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/api/dataportal/fetch", AmServer.Body(new { Request = criteria }))).StatusCode);
        }

        [Fact]
        public async Task ALayerCreatedThroughThePortalIsDeletedThroughIt()
        {
            var (client, environment, _) = await Environment("Portal layers");
            // The "$type" property is what tells the create endpoint to build a layer rather than
            // a package.
            var layer = new JObject { ["$type"] = LayerType, ["Id"] = Guid.NewGuid(), ["Name"] = "Portal layer" };
            await client.PostAsync("/api/dataportal/create", AmServer.Body(new JObject { ["Context"] = new JObject { ["EnvironmentId"] = environment }, ["Request"] = layer }));
            // The layer is checked through the data API, so a create or delete that only the
            // portal could see would fail here.
            var list = $"/api/data/environments/{environment}/layers";
            Assert.Contains("Portal layer", await client.GetStringAsync(list));

            var criteria = new { ObjectType = LayerType, ObjectId = (Guid)layer["Id"], EnvironmentId = environment };
            Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsync("/api/dataportal/delete", AmServer.Body(new { Request = criteria }))).StatusCode);
            Assert.DoesNotContain("Portal layer", await client.GetStringAsync(list));
        }

        [Fact]
        public async Task AFileUploadedInSectionsIsDownloadedBack()
        {
            var client = await _server.Client();
            var fileName = Guid.NewGuid() + ".bin";
            // Both sections carry the same form name and file name, so the server has to append
            // them in order; the download must give back 1,2,3 followed by 4,5.
            var form = new MultipartFormDataContent();
            foreach (var part in new[] { new byte[] { 1, 2, 3 }, new byte[] { 4, 5 } })
            {
                var section = new ByteArrayContent(part);
                section.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data") { Name = "file", FileName = fileName };
                form.Add(section);
            }

            var upload = await client.PostAsync("/api/dataportal/uploadfile/fileUploadAction", form);
            Assert.Equal(HttpStatusCode.NoContent, upload.StatusCode);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, await client.GetByteArrayAsync($"/api/dataportal/download/{fileName}"));
        }

        [Fact]
        public async Task AFileNamedOutsideTheTempFolderIsRefused()
        {
            var client = await _server.Client();
            var fileName = Guid.NewGuid() + ".bin";
            var section = new ByteArrayContent(new byte[] { 1 });
            // A file name that climbs out of the temp folder must make the upload fail, and no
            // file of that name may appear in the fixture's central folder.
            section.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data") { Name = "file", FileName = "../" + fileName };
            Assert.False((await client.PostAsync("/api/dataportal/uploadfile/fileUploadAction", new MultipartFormDataContent { section })).IsSuccessStatusCode);
            Assert.False(File.Exists(Path.Combine(_server.CentralPath, fileName)));
        }

        [Fact]
        public async Task CommandsRunSyncAndAsyncWithTheirFilesAndProgress()
        {
            var (client, environment, packageId) = await Environment("Portal commands");
            // Builds one command body; its Id is the request id and, for the async routes, the
            // task id that progress and completion messages are grouped by.
            object Command(Guid id) => new
            {
                RequestType = ExportCommand, Id = id, Context = new { EnvironmentId = environment }, Request = new { ObjectId = packageId }
            };

            var response = await AmServer.Json(await client.PostAsync("/api/dataportal/request", AmServer.Body(Command(Guid.NewGuid()))));
            // For the export command the synchronous Result is a temp file id, which the download
            // and deletefile routes take.
            var fileId = (string)response["Result"];
            Assert.True((await client.GetByteArrayAsync($"/api/dataportal/download/{fileId}")).Length > 0);
            await client.DeleteAsync($"/api/dataportal/deletefile/{fileId}");
            // AmTemp.GetTempPath maps the file id to the path the server wrote, so this checks
            // that deletefile really removed the file.
            Assert.False(File.Exists(AutomationMachine.Data.AmTemp.GetTempPath(fileId)));
            // The execute route runs the same command without returning a result and answers 204.
            Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/api/dataportal/execute", AmServer.Body(Command(Guid.NewGuid())))).StatusCode);

            // HttpMessageHandlerFactory sends the hub's HTTP traffic to the in-memory test server
            // handler instead of a real network socket.
            var hub = new HubConnectionBuilder()
                .WithUrl(_server.Server.BaseAddress + "progressHub", o => o.HttpMessageHandlerFactory = _ => _server.Server.CreateHandler())
                .Build();
            var progress = new List<string>();
            var completed = new List<string>();
            hub.On<string>("SendProgress", p => progress.Add(p));
            hub.On<string>("OnCompleted", c => completed.Add(c));
            await hub.StartAsync();
            var taskId = Guid.NewGuid();
            // The group is joined before requestasync is posted, so progress and completion sent
            // for this task id cannot reach the server before this connection is listening.
            await hub.InvokeAsync("RegisterGroup", taskId.ToString());
            var started = await client.PostAsync("/api/dataportal/requestasync", AmServer.Body(Command(taskId)));
            // requestasync returns at once with the task id it was given, not with the command
            // result.
            Assert.Equal(taskId.ToString(), await started.Content.ReadAsStringAsync());
            var executeId = Guid.NewGuid();
            await hub.InvokeAsync("RegisterGroup", executeId.ToString());
            await client.PostAsync("/api/dataportal/executeasync", AmServer.Body(Command(executeId)));
            // Waits at most 50 × 100 ms = 5 s for both async commands to report completion.
            for (var i = 0; i < 50 && completed.Count < 2; i++)
            {
                await Task.Delay(100);
            }

            Assert.Equal(2, completed.Count);
            // At least one SendProgress message has to arrive for the two async runs.
            Assert.NotEmpty(progress);
            await hub.DisposeAsync();
        }

        [Fact]
        public async Task SynchronizationMovesEnvironmentsBetweenTenantsAndTellsTheClients()
        {
            var (client, environment, _) = await Environment("Synchronized");
            // AddTenant writes the new tenant straight into the central folder and returns its id.
            var tenant = AmServer.AddTenant(_server.CentralPath, "Synchronized to");
            var hub = new HubConnectionBuilder()
                .WithUrl(_server.Server.BaseAddress + "dataUpdateHub", o => o.HttpMessageHandlerFactory = _ => _server.Server.CreateHandler())
                .Build();
            var synchronized = new TaskCompletionSource<bool>();
            // TrySetResult keeps a second SynchronizeData message from throwing on an already
            // completed source.
            hub.On("SynchronizeData", () => synchronized.TrySetResult(true));
            await hub.StartAsync();

            var anonymous = _server.CreateClient();
            var update = new[] { new { dtapId = tenant, environmentId = environment } };
            // A client without credentials is refused with 401, and only the logged-in client's
            // identical request moves the environment.
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync("/api/dataportal/sync", AmServer.Body(update))).StatusCode);
            await client.PostAsync("/api/dataportal/sync", AmServer.Body(update));
            // The repository is polled for up to 5 s because the move is not finished when the
            // POST returns.
            for (var i = 0; i < 50 && AmRepository.GetDtapRepository().GetAmDtapChainByEnvironmentId(environment).Id != tenant; i++)
            {
                await Task.Delay(100);
            }

            Assert.Equal(tenant, AmRepository.GetDtapRepository().GetAmDtapChainByEnvironmentId(environment).Id);
            // syncManual is sent anonymously and its status is not checked; the test only needs
            // the SynchronizeData broadcast to reach the hub within 10 s.
            await anonymous.PostAsync("/api/dataportal/syncManual", null);
            Assert.True(await synchronized.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            await hub.DisposeAsync();
        }
    }
}
