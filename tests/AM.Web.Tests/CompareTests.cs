/*
 * Integration tests of environment comparison, variable views and change management, run against
 * the shared in-process AmServer. Stages.Create builds the common fixture. It writes a tenant into
 * the DTAP file and creates two environments over HTTP. It then uses the data repositories
 * directly to build a package, layer and collection in Development, copy them to Test by export
 * and import, and change the package afterwards. Each test checks the JSON replies of the web API,
 * sometimes after editing repository data further; tests using Stages pass their own name, keeping
 * their tenants apart in the shared server.
 */
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AM.Web.Tests
{
    /// <summary>
    /// A tenant whose Development environment holds a package in a layer in a collection, moved as a whole to Test,
    /// after which the package changed in Development.
    /// </summary>
    public class Stages
    {
        /// <summary>
        /// Ids of what Create builds, so tests can address each object in API calls.
        /// </summary>
        public Guid Tenant, Development, Test, Package, Layer, Collection;

        /// <summary>
        /// Environment names are the given name plus "Dev" or "Test", so tests that pass different
        /// names get different environments.
        /// </summary>
        public static async Task<Stages> Create(AmServer server, HttpClient client, string name)
        {
            var stages = new Stages { Tenant = AmServer.AddTenant(server.CentralPath, name) };
            // Development uses the default type 0 and Test type 1.
            stages.Development = (Guid)(await AmServer.CreateEnvironment(client, name + "Dev", stages.Tenant))["id"];
            stages.Test = (Guid)(await AmServer.CreateEnvironment(client, name + "Test", stages.Tenant, 1))["id"];
            // Works on the Development data through the repository, not through the HTTP API.
            var repository = AmRepository.GetDataManagerRepository(stages.Development);

            var package = AmPackage.NewPackage(stages.Development);
            package.Name = "Editor";
            package.GlobalVariables.Add(new AmVariable { Id = Guid.NewGuid(), Name = "InstallDir", Type = typeof(string), Value = @"C:\Editor", OriginId = package.Id, VariableScope = VariableScope.Global });
            // The package holds the global variable InstallDir with the value C:\Editor.
            repository.InsertPackage(package);
            // Takes the package's EnvironmentInfo, so the layer belongs to the same environment.
            var layer = new AmLayer { Id = Guid.NewGuid(), Name = "Base", EnvironmentInfo = package.EnvironmentInfo };
            layer.LayerPackages.Add(new AmEntityPackage(package, 0));
            repository.InsertLayer(layer);
            var collection = AmCollection.NewCollection(stages.Development);
            collection.Name = "Office";
            collection.CollectionLayers.Add(new AmCollectionLayer(layer, 0));
            // The override holds E:\Editor for the collection only; the package itself keeps
            // C:\Editor.
            var setting = AmOverriddenVariable.OverrideVariable(package.GlobalVariables[0]);
            setting.Value = @"E:\Editor";
            collection.OverriddenVariables.Add(setting);
            repository.InsertCollection(collection);
            (stages.Package, stages.Layer, stages.Collection) = (package.Id, layer.Id, collection.Id);

            // A new GUID names the temporary export file, so runs do not share a file.
            var file = Guid.NewGuid().ToString();
            // The collection is exported and imported into Test before any change, so at this
            // point both environments hold the same objects.
            await repository.ExportAMData(collection.Id, false, null, CancellationToken.None, file);
            await AmRepository.GetDataManagerRepository(stages.Test).ImportRemoteExport(AutomationMachine.Data.AmTemp.GetTempPath(file), null, CancellationToken.None);

            package = repository.GetPackage(package.Id);
            package.Description = "changed";
            package.GlobalVariables[0].Value = @"D:\Editor";
            package.Save();
            // After the save, Development differs from Test only in the package: new description
            // and InstallDir D:\Editor.
            return stages;
        }
    }

    /// <summary>
    /// Gets the shared AmServer fixture through the constructor.
    /// </summary>
    [Collection("server")]
    public class CompareTests
    {
        private readonly AmServer _server;

        public CompareTests(AmServer server)
        {
            _server = server;
        }

        /// <summary>
        /// The recursive JSONPath gathers every compareObjects element at any depth; the first one
        /// with a matching source name wins, and none at all throws.
        /// </summary>
        private static JToken Find(JToken root, string name)
        {
            return root.SelectTokens("$..compareObjects[*]").First(o => (string)o["sourceObjectInfo"]["name"] == name);
        }

        /// <summary>
        /// Compares the stages within this server, then Development against an empty environment on
        /// the second server.
        /// </summary>
        [Fact]
        public async Task TwoEnvironmentsAreComparedHereAndWithTheSecondServer()
        {
            var client = await _server.Client();
            var stages = await Stages.Create(_server, client, "Compare");

            var model = await AmServer.Json(await client.PostAsync("/api/compare/comparemodel", AmServer.Body(new
            {
                sourceEnvironmentKey = new { id = stages.Development }, targetEnvironmentKey = new { id = stages.Test }
            })));
            // Only the changed package gets a state other than 0; the layer and collection that
            // contain it still compare as 0.
            Assert.Equal(3, (int)Find(model, "Editor")["sourceCompareState"]);
            Assert.Equal(0, (int)Find(model, "Base")["sourceCompareState"]);
            Assert.Equal(0, (int)Find(model, "Office")["sourceCompareState"]);

            // Registering the second server starts its process through the lazy Second property.
            var server = await AmServer.Json(await client.PostAsync("/api/amservers", AmServer.Body(new { address = _server.Second.Url })));
            var second = await _server.Second.Admin();
            // A new, empty environment in the second server's first tenant.
            var remoteEnvironment = (string)(await AmServer.CreateEnvironment(second, "CompareRemote", await AmServer.FirstTenant(second)))["id"];
            var remote = await AmServer.Json(await client.PostAsync("/api/compare/comparemodel", AmServer.Body(new
            {
                sourceEnvironmentKey = new { id = stages.Development }, targetEnvironmentKey = new { id = remoteEnvironment, amServerId = server["id"] }
            })));
            // Against the empty remote environment the collection gets state 2.
            Assert.Equal(2, (int)Find(remote, "Office")["sourceCompareState"]);
            // The registration lives in the shared fixture, so it is removed at the end of the
            // test.
            await client.DeleteAsync($"/api/amservers/{server["id"]}");
        }

        [Fact]
        public async Task TheVariablesOfAnObjectAreShownBeforeItMoves()
        {
            var client = await _server.Client();
            var stages = await Stages.Create(_server, client, "Variables");
            // Posts to the variables endpoint for one object kind, comparing Development with
            // Test.
            async Task<JToken> Variables(string kind, Guid entityId, int objectType, bool preferSourceValues = false)
            {
                return await AmServer.Json(await client.PostAsync($"/api/variables/{kind}/", AmServer.Body(new
                {
                    sourceEnvironmentKey = new { id = stages.Development }, targetEnvironmentKey = new { id = stages.Test }, entityId, objectType, preferSourceValues
                })));
            }

            // By default the value comes from Test (C:\Editor, as imported); with
            // preferSourceValues it is Development's changed D:\Editor.
            Assert.Equal(@"C:\Editor", (string)(await Variables("package", stages.Package, 1))[0]["packageVariable"]["value"]);
            Assert.Equal(@"D:\Editor", (string)(await Variables("package", stages.Package, 1, true))[0]["packageVariable"]["value"]);
            Assert.Contains("InstallDir", (await Variables("layer", stages.Layer, 3)).ToString());
            // ToString gives JSON text, where the backslash is escaped, so the verbatim string
            // holds two backslashes.
            Assert.Contains(@"E:\\Editor", (await Variables("collection", stages.Collection, 2)).ToString());

            var development = AmRepository.GetDataManagerRepository(stages.Development);
            // A second package with its own variable, added directly to the collection rather than
            // through a layer.
            var viewer = AmPackage.NewPackage(stages.Development);
            viewer.Name = "Viewer";
            viewer.GlobalVariables.Add(new AmVariable { Id = Guid.NewGuid(), Name = "ViewerDir", Type = typeof(string), Value = @"C:\Viewer", OriginId = viewer.Id, VariableScope = VariableScope.Global });
            development.InsertPackage(viewer);
            var collection = development.GetCollection(stages.Collection);
            collection.CollectionPackages.Add(new AmEntityPackage(viewer, 1));
            development.UpdateCollection(collection);
            var perPackage = await AmServer.Json(await client.GetAsync($"/api/remote/collection/variables/{stages.Development}/{stages.Collection}"));
            // Viewer has no override, while Editor has exactly one, the E:\Editor setting;
            // "overridenVariableModels" is spelled as the API returns it.
            Assert.Empty(perPackage["result"].Single(p => (string)p["packageName"] == "Viewer")["overridenVariableModels"]);
            Assert.Single(perPackage["result"].Single(p => (string)p["packageName"] == "Editor")["overridenVariableModels"]);
        }

        [Fact]
        public async Task AStoredValueIsReadBackOnlyAsAVariableType()
        {
            var client = await _server.Client();
            var environment = (Guid)(await AmServer.CreateEnvironment(client, "StoredValues", await AmServer.FirstTenant(client)))["id"];
            // The package is built in an environment of the first tenant, not through Stages.
            var package = AmPackage.NewPackage(environment);
            package.Name = "Stored";
            package.PrivateVariables.Add(new AmVariable { Id = Guid.NewGuid(), Name = "Host", Value = new AmComputer { Name = "pc-1" }, OriginId = package.Id });
            AmRepository.GetDataManagerRepository(environment).InsertPackage(package);

            var variables = await AmServer.Json(await client.GetAsync($"/api/remote/package/variables/{environment}/{package.Id}"));
            // Reading the variables back gives an error message, not values.
            Assert.NotNull((string)variables["errorMessage"]);
        }

        [Fact]
        public async Task ChangeManagementReportsAndApprovesTheChangesOfATenant()
        {
            var client = await _server.Client();
            var stages = await Stages.Create(_server, client, "Changes");

            var report = await AmServer.Json(await client.PostAsync("/api/data/environments/changes/getChangeManagementModel", AmServer.Body(new { tenantId = stages.Tenant })));
            // Only the package changed after the import, so Development reports one difference.
            Assert.Equal(1, (int)report["environmentChainModel"]["development"]["differencesCount"]);
            var row = report["tableModel"]["tableElements"].Single(e => (string)e["id"] == stages.Package.ToString());
            // The package row reports version 2 after its one change.
            Assert.Equal("2", (string)row["version"]);

            var details = await AmServer.Json(await client.GetAsync(
                $"/api/data/environments/changes/items/{stages.Package}?itemType=Package&environment={stages.Development}&destinationEnvironment={stages.Test}"));
            Assert.Contains(details["changes"], c => (string)c["property"] == "Description" && (string)c["newValue"] == "changed");

            var saved = await AmServer.Json(await client.PostAsync("/api/data/environments/changes/items/status", AmServer.Body(new[]
            {
                new { itemId = stages.Package, itemType = "Package", version = "2", status = "Approved", environmentId = stages.Development }
            })));
            // This reply names the key "ItemId" with a capital I; JToken indexing is
            // case-sensitive, so the key must match as written.
            Assert.Contains(saved, c => (Guid)c["ItemId"] == stages.Package && (int)c["status"] == 1);
            report = await AmServer.Json(await client.PostAsync("/api/data/environments/changes/getChangeManagementModel", AmServer.Body(new { tenantId = stages.Tenant })));
            // A new report shows the approval, status 1, on the package row.
            Assert.Equal(1, (int)report["tableModel"]["tableElements"].Single(e => (string)e["id"] == stages.Package.ToString())["status"]);

            var chart = await AmServer.Json(await client.GetAsync($"/api/data/environments/{stages.Development}/changes/chart"));
            Assert.Equal(1, (int)chart["packageCount"]);
            // A lower bound, not an exact count.
            Assert.True((int)chart["currentWeekChangeCount"] >= 4);
        }

        [Fact]
        public async Task RejectingAndRevokingReachEveryLevelOfNestedCollections()
        {
            var client = await _server.Client();
            var stages = await Stages.Create(_server, client, "Nested");
            var development = AmRepository.GetDataManagerRepository(stages.Development);
            // Builds a collection under a parent, optionally holding a package; a given id
            // replaces the new one, so the same collection can exist with one id in two
            // environments.
            AmCollection Insert(Guid environment, string name, AmCollection parent, AmPackage package = null, Guid id = default)
            {
                var collection = AmCollection.NewCollection(environment);
                collection.Id = id == default ? collection.Id : id;
                collection.Name = name;
                collection.Parent = parent;
                if (package != null)
                {
                    collection.CollectionPackages.Add(new AmEntityPackage(package, 0));
                }

                AmRepository.GetDataManagerRepository(environment).InsertCollection(collection);
                return collection;
            }
            // Posts one status change for an item of Development and returns the affected items.
            async Task<JToken> Status(Guid id, string itemType, string version, string status)
            {
                return await AmServer.Json(await client.PostAsync("/api/data/environments/changes/items/status", AmServer.Body(new[]
                {
                    new { itemId = id, itemType, version, status, environmentId = stages.Development }
                })));
            }

            // Office > A > A1 and Office > B > B1: rejecting Office rejects the children of both
            var office = development.GetCollection(stages.Collection);
            var a1 = Insert(stages.Development, "A1", Insert(stages.Development, "A", office));
            var b1 = Insert(stages.Development, "B1", Insert(stages.Development, "B", office));
            // Rejecting Office (version 1) returns status 2 for the grandchildren A1 and B1, so
            // rejection reaches every level below.
            var rejected = await Status(stages.Collection, "Collection", "1", "Rejected");
            Assert.Contains(rejected, c => (Guid)c["ItemId"] == a1.Id && (int)c["status"] == 2);
            Assert.Contains(rejected, c => (Guid)c["ItemId"] == b1.Id && (int)c["status"] == 2);

            // Root > Sub > Player, alike in both environments: a new change of the approved Player revokes Root's approval too
            var player = AmPackage.NewPackage(stages.Development);
            player.Name = "Player";
            var (rootId, subId) = (Guid.NewGuid(), Guid.NewGuid());
            // The same package object and the same Root and Sub ids go into both environments, so
            // the tree matches across them.
            foreach (var environment in new[] { stages.Test, stages.Development })
            {
                AmRepository.GetDataManagerRepository(environment).InsertPackage(player);
                Insert(environment, "Sub", Insert(environment, "Root", null, id: rootId), player, subId);
            }

            // Root gets a change of its own in Development.
            var root = development.GetCollection(rootId);
            root.Description = "changed";
            root.Save();
            // Each call appends to the description, saves, and returns the reloaded package with
            // its new version.
            AmPackage Change()
            {
                var package = development.GetPackage(player.Id);
                package.Description += "changed";
                package.Save();
                return package;
            }

            // Approving the package's current version also returns Root with status 1, two levels
            // up.
            var approved = await Status(player.Id, "Package", Change().Version.ToString(), "Approved");
            Assert.Contains(approved, c => (Guid)c["ItemId"] == rootId && (int)c["status"] == 1);
            // A further change of the package makes a newer version than the approved one.
            Change();
            var report = await AmServer.Json(await client.PostAsync("/api/data/environments/changes/getChangeManagementModel", AmServer.Body(new { tenantId = stages.Tenant })));
            // Root's status is back to 0: the package's new change revoked the approval further
            // up.
            Assert.Equal(0, (int)report["tableModel"]["tableElements"].Single(e => (string)e["id"] == rootId.ToString())["status"]);
        }
    }
}
