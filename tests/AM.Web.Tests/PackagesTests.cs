/*
 * Exercises the package, category, filter, upload and import endpoints of the web API against
 * fresh environments. NewEnvironment gives each test its own environment and the base route that
 * every package call is built on. CreatePackage and Action build request bodies, the latter
 * shaping an action item as the actions endpoint expects. Some tests write XML config files
 * straight into an environment's central folder to set up layers, collections or filters, then
 * read them back through the API. Cross-server and import tests also use the second server and the
 * progress hub.
 */
using System.Net;
using AM.Data.WellKnown;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AM.Web.Tests
{
    [Collection("server")]
    public class PackagesTests
    {
        private readonly AmServer _server;

        public PackagesTests(AmServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Returns the admin client together with the route prefix /api/data/environments/{id}.
        /// Callers append package, category and import paths to that prefix.
        /// </summary>
        private async Task<(HttpClient Client, string Environment)> NewEnvironment(string name)
        {
            var client = await _server.Client();
            var environment = await AmServer.CreateEnvironment(client, name, await AmServer.FirstTenant(client));
            return (client, $"/api/data/environments/{environment["id"]}");
        }

        private static async Task<JToken> CreatePackage(HttpClient client, string environment, string name, string categoryId = "")
        {
            return await AmServer.Json(await client.PostAsync(environment + "/packages", AmServer.Body(new { name, description = "d", categoryId })));
        }

        /// <summary>
        /// Builds one action item from a well-known template with a new id. Each variable value is
        /// converted with JToken.FromObject, so strings, booleans and objects can all be passed.
        /// </summary>
        private static JObject Action(WellKnownActionItemTemplate template, string title, params (string Name, object Value)[] variables)
        {
            return JObject.FromObject(new
            {
                id = Guid.NewGuid(), title, enabled = true, orderNumber = 0, actionItemTemplateId = template.Id,
                variables = new JArray(variables.Select(v => new JObject { ["name"] = v.Name, ["value"] = JToken.FromObject(v.Value) }))
            });
        }

        [Fact]
        public async Task APackageIsCreatedGivenActionsDuplicatedDownloadedAndDeleted()
        {
            var (client, environment) = await NewEnvironment("Packages");
            // Asking for an unknown package id returns a blank package whose three action groups
            // have node indexes 0 to 2. Each group's first variable is true.
            var blank = await AmServer.Json(await client.GetAsync($"{environment}/packages/{Guid.NewGuid()}"));
            Assert.Equal(new[] { 0, 1, 2 }, blank["actionsTree"].Select(g => (int)g["nodeIndex"]));
            Assert.All(blank["actionsTree"], g => Assert.True((bool)g["variables"][0]["value"]));
            var package = await CreatePackage(client, environment, "7-Zip");
            Assert.Equal(new[] { "RUN ONCE", "RUN EVERY BOOT", "SECURITY (Run every boot)" }, package["actionsTree"].Select(g => (string)g["title"]));
            Assert.Single(await AmServer.Json(await client.GetAsync(environment + "/packages")));

            // The upload id returned here is what the copy action's Source variable and uploadInfo
            // point at. Saving the actions then moves the uploaded file into the package.
            var uploadId = await AmServer.Upload(client, "setup.msi", new byte[] { 1, 2, 3 });
            var tree = (JArray)package["actionsTree"];
            var copy = Action(WellKnown.ActionItemTemplates.CopyFileTemplate, "Copy setup", ("Destination", @"C:\Temp"));
            ((JArray)copy["variables"]).Add(JObject.FromObject(new
            {
                name = "Source", value = new { id = uploadId, name = "setup.msi", extensionFilter = "*.msi" },
                uploadInfo = new { uploadIds = new[] { uploadId }, uploadedFileName = "setup.msi" }
            }));
            // Group 0 gets one plugin node, "Install", holding two actions. Group 1's first
            // variable is switched to false to check that group flags are saved independently.
            tree[0]["children"] = new JArray(JObject.FromObject(new
            {
                id = Guid.NewGuid(), title = "Install", enabled = true, orderNumber = 0, pluginId = WellKnown.Plugins.Deployment.Id,
                children = new[] { Action(WellKnown.ActionItemTemplates.ExecuteCommandTemplate, "Run setup", ("Command", "msiexec")), copy }
            }));
            tree[1]["variables"][0]["value"] = false;
            var saved = await AmServer.Json(await client.PostAsync($"{environment}/packages/{package["id"]}/actions", AmServer.Body(new { actionsTree = tree })));

            var actions = saved["actionsTree"][0]["children"][0]["children"];
            Assert.Equal("msiexec", (string)actions[0]["variables"].First(v => (string)v["name"] == "Command")["value"]);
            Assert.False((bool)saved["actionsTree"][1]["variables"][0]["value"]);
            Assert.True((bool)saved["actionsTree"][2]["variables"][0]["value"]);
            var files = Path.Combine(_server.CentralPath, environment.Split('/').Last(), "config", "packages", (string)package["id"], "Files");
            // Saving must place the uploaded msi in the package's Files folder under a name that
            // matches setup.*.msi, rather than leaving it in the upload area.
            Assert.Single(Directory.GetFiles(files, "setup.*.msi"));

            var duplicate = await AmServer.Json(await client.PostAsync($"{environment}/package/{package["id"]}/duplicate", null));
            Assert.Equal("7-Zip - Copy", (string)duplicate["name"]);
            // The duplicate keeps group 0's single Install node, so the action tree is copied
            // along with the " - Copy" name.
            Assert.Single(duplicate["actionsTree"][0]["children"]);

            var archive = await client.GetAsync($"{environment}/package/{package["id"]}/download");
            Assert.True((await archive.Content.ReadAsByteArrayAsync()).Length > 0);

            // Only the duplicate is deleted, so exactly the original package must remain.
            await client.DeleteAsync($"{environment}/package/{duplicate["id"]}");
            Assert.Single(await AmServer.Json(await client.GetAsync(environment + "/packages")));
        }

        [Fact]
        public async Task ActionsAreSavedFromATreeThatLacksAGroupOrAChosenFile()
        {
            var (client, environment) = await NewEnvironment("Partial actions");
            var package = await CreatePackage(client, environment, "Notepad");
            var tree = (JArray)package["actionsTree"];
            var copy = Action(WellKnown.ActionItemTemplates.CopyFileTemplate, "Copy setup", ("Destination", @"C:\Temp"));
            ((JArray)copy["variables"]).Add(JObject.FromObject(new { name = "Source", value = (object)null, uploadInfo = new { uploadIds = new string[0] } }));
            tree[0]["children"] = new JArray(JObject.FromObject(new
            {
                id = Guid.NewGuid(), title = "Install", enabled = true, orderNumber = 0, pluginId = WellKnown.Plugins.Deployment.Id, children = new[] { copy }
            }));
            tree[1]["variables"] = new JArray();
            tree[2].Remove();

            var saved = await client.PostAsync($"{environment}/packages/{package["id"]}/actions", AmServer.Body(new { actionsTree = tree }));
            Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());
            Assert.Equal("Copy setup", (string)(await AmServer.Json(saved))["actionsTree"][0]["children"][0]["children"][0]["title"]);
        }

        [Fact]
        public async Task CategoriesAreCreatedRenamedCheckedAndDeleted()
        {
            var (client, environment) = await NewEnvironment("Categories");
            var category = await AmServer.Json(await client.PutAsync(environment + "/categories", AmServer.Body(new { name = "Tools" })));

            // "tools" is refused against the existing "Tools", so the name check ignores case.
            // Invalid names come back as an array of messages, while a valid name returns plain
            // true.
            var used = await AmServer.Json(await client.PostAsync(environment + "/isPackageCategoryNameValid", AmServer.Body(new { name = "tools" })));
            Assert.Contains("already in use", (string)used[0]);
            var symbols = await AmServer.Json(await client.PostAsync(environment + "/isPackageCategoryNameValid", AmServer.Body(new { name = "A/B" })));
            Assert.Contains("symbols /", (string)symbols[0]);
            Assert.True((bool)await AmServer.Json(await client.PostAsync(environment + "/isPackageCategoryNameValid", AmServer.Body(new { name = "Other" }))));

            await client.PostAsync($"{environment}/categories/{category["id"]}", AmServer.Body(new { name = "Utilities" }));
            Assert.Equal("Utilities", (string)(await AmServer.Json(await client.GetAsync($"{environment}/categories/{category["id"]}")))["name"]);
            // A package created with the renamed category's id reports the new name, so the rename
            // is visible through packages as well.
            await CreatePackage(client, environment, "Zip", (string)category["id"]);
            Assert.Equal("Utilities", (string)(await AmServer.Json(await client.GetAsync(environment + "/packages")))[0]["categoryName"]);

            await client.DeleteAsync($"{environment}/categories/{category["id"]}");
            Assert.Empty(await AmServer.Json(await client.GetAsync(environment + "/categories")));
        }

        [Fact]
        public async Task PackagesAndLayersAreReadFromTheSecondServer()
        {
            var client = await _server.Client();
            var server = await AmServer.Json(await client.PostAsync("/api/amservers", AmServer.Body(new { address = _server.Second.Url })));
            var second = await _server.Second.Admin();
            var environmentId = (string)(await AmServer.CreateEnvironment(second, "Remote packages", await AmServer.FirstTenant(second)))["id"];
            var environment = $"/api/data/environments/{environmentId}";
            var package = await CreatePackage(second, environment, "Remote zip");
            var layerId = Guid.NewGuid();
            // The layer is written straight into the second server's Layers.xml, referencing the
            // remote package by id. It is then read once through the second server's own API.
            File.WriteAllText(Path.Combine(_server.Second.CentralPath, environmentId, "config", "Layers.xml"),
                $"<ArrayOfAmLayer><AmLayer><Id>{layerId}</Id><Name>Base</Name><LayerPackages><AmEntityPackage>" +
                $"<PackageId>{package["id"]}</PackageId><OrderNumber>0</OrderNumber></AmEntityPackage></LayerPackages></AmLayer></ArrayOfAmLayer>");
            Assert.Equal("Base", (string)(await AmServer.Json(await second.GetAsync(environment + "/layers")))[0]["name"]);

            // The serverId query makes this server fetch the package and layer from the second
            // server. The layer's package list resolves the remote package's name.
            var remotePackage = await AmServer.Json(await client.GetAsync($"{environment}/packages/{package["id"]}?serverId={server["id"]}"));
            Assert.Equal("Remote zip", (string)remotePackage["name"]);
            var remoteLayer = await AmServer.Json(await client.GetAsync($"{environment}/layers/{layerId}?serverId={server["id"]}"));
            Assert.Equal("Remote zip", (string)remoteLayer["packageList"]["entityPackages"][0]["name"]);
            await client.DeleteAsync($"/api/amservers/{server["id"]}");
        }

        [Fact]
        public async Task PackageAndCollectionArchivesAreImportedWithTheirResultOverSignalR()
        {
            var (client, environment) = await NewEnvironment("Import source");
            var package = await CreatePackage(client, environment, "Imported");
            var packageArchive = await (await client.GetAsync($"{environment}/package/{package["id"]}/download")).Content.ReadAsByteArrayAsync();
            var sourceId = Guid.Parse(environment.Split('/').Last());
            var collectionId = Guid.NewGuid();
            // The collection is written directly to Collections.xml with the default event map and
            // the package. ExportAMData then writes its archive under the given temp file name,
            // and the bytes are read back for upload.
            File.WriteAllText(Path.Combine(_server.CentralPath, sourceId.ToString(), "config", "Collections.xml"),
                $"<ArrayOfAmCollection><AmCollection><Id>{collectionId}</Id><Name>Office</Name><EventMapId>{WellKnown.EventMaps.DefaultEventMap.Id}</EventMapId><CollectionPackages><AmEntityPackage>" +
                $"<PackageId>{package["id"]}</PackageId><OrderNumber>0</OrderNumber></AmEntityPackage></CollectionPackages></AmCollection></ArrayOfAmCollection>");
            var collectionFile = Guid.NewGuid().ToString();
            await AmRepository.GetDataManagerRepository(sourceId).ExportAMData(collectionId, false, null, CancellationToken.None, collectionFile);
            var collectionArchive = await File.ReadAllBytesAsync(AutomationMachine.Data.AmTemp.GetTempPath(collectionFile));

            var (_, target) = await NewEnvironment("Import target");
            var hub = new HubConnectionBuilder()
                .WithUrl(_server.Server.BaseAddress + "progressHub", o => o.HttpMessageHandlerFactory = _ => _server.Server.CreateHandler())
                .Build();
            var results = new List<AmTaskResult>();
            // Results are only collected here, not awaited. Both imports report through the fixed
            // "import-subscriber" group named in their request bodies.
            hub.On<AmTaskResult>("OnComplete", result => results.Add(result));
            await hub.StartAsync();
            await hub.InvokeAsync("RegisterGroup", "import-subscriber");

            var packageImport = await client.PostAsync(target + "/import/package", AmServer.Body(new
            {
                importId = Guid.NewGuid(), uploadId = await AmServer.Upload(client, "Imported.ampkg", packageArchive), subscriberId = "import-subscriber"
            }));
            packageImport.EnsureSuccessStatusCode();
            Assert.Equal("Imported", (string)(await AmServer.Json(await client.GetAsync(target + "/packages")))[0]["name"]);

            var collectionImport = await client.PostAsync(target + "/import/collection", AmServer.Body(new
            {
                importId = Guid.NewGuid(), uploadId = await AmServer.Upload(client, "Office.amcol", collectionArchive), subscriberId = "import-subscriber"
            }));
            Assert.True(collectionImport.IsSuccessStatusCode, await collectionImport.Content.ReadAsStringAsync());
            // The imported collection keeps its original id in the target environment, so it can
            // be looked up by that id.
            Assert.Equal("Office", AmRepository.GetDataManagerRepository(Guid.Parse(target.Split('/').Last())).GetCollection(collectionId).Name);

            // Waits up to 50 × 100 ms, which is 5 seconds, for both completion messages before
            // asserting. This allows for messages that arrive after the HTTP replies.
            for (var i = 0; i < 50 && results.Count < 2; i++)
            {
                await Task.Delay(100);
            }

            Assert.Equal(2, results.Count);
            Assert.All(results, r => Assert.Equal(AmTaskResultType.Success, r.ResultType));
            // The first result belongs to the package import and carries the package id as its
            // data.
            Assert.Equal((string)package["id"], results[0].Data.ToString());
            await hub.DisposeAsync();
        }

        [Fact]
        public async Task FiltersAndUploadsAreServed()
        {
            var (client, environment) = await NewEnvironment("Files");
            // A filter is planted in the environment's Filters.xml so the filters endpoint has
            // something to return.
            File.WriteAllText(Path.Combine(_server.CentralPath, environment.Split('/').Last(), "config", "Filters.xml"),
                "<ArrayOfFilter><Filter><Id>" + Guid.NewGuid() + "</Id><Name>Laptops</Name><Expression>Chassis = Laptop</Expression></Filter></ArrayOfFilter>");
            Assert.Equal("Laptops", (string)(await AmServer.Json(await client.GetAsync(environment + "/filters")))[0]["name"]);

            var uploadId = await AmServer.Upload(client, "notes.txt", "hello"u8.ToArray());
            // An upload is stored as a file of its original name inside a temp folder named by the
            // upload id. Deleting the upload removes that whole folder.
            var folder = AutomationMachine.Data.AmTemp.GetTempPath(uploadId);
            Assert.Equal("hello", File.ReadAllText(Path.Combine(folder, "notes.txt")));
            var fileId = Guid.NewGuid();
            // The download endpoint serves a temp file named by the given id.
            File.WriteAllText(AutomationMachine.Data.AmTemp.GetTempPath(fileId.ToString()), "download");
            Assert.Equal("download", await client.GetStringAsync($"/api/file/download/{fileId}"));
            await client.DeleteAsync($"/api/file/upload/{uploadId}");
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public async Task AnUploadNamedOutsideItsFolderIsRefused()
        {
            var client = await _server.Client();
            // The chunk's file name climbs out of the upload folder. The request must fail, and no
            // file named "outside" may appear in the central store.
            var form = new MultipartFormDataContent
            {
                { new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(new { id = Guid.NewGuid(), name = "outside", currentChunkIndex = 0, totalChunks = 1 })), "uploadFileDetails" },
                { new ByteArrayContent(new byte[] { 1 }), "chunk", "../../outside.tmp" }
            };
            Assert.False((await client.PostAsync("/api/file/upload", form)).IsSuccessStatusCode);
            Assert.False(File.Exists(Path.Combine(_server.CentralPath, "outside")));
        }
    }
}
