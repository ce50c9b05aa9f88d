/*
 * Tests moving packages, layers and collections between environments, both on one server and
 * across a second registered server. The Move helper joins a fresh SignalR group on the progress
 * hub and starts the move over HTTP. It then waits for the hub's OnComplete result, so each test
 * asserts on the task's final outcome rather than on the HTTP reply. Request builds the move body
 * used by the simpler cases. Cross-server tests register the second server through /api/amservers,
 * pass its id as amServerId on the source or target key, and delete the registration at the end.
 */
using System.Net;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AM.Web.Tests
{
    [Collection("server")]
    public class MoveTests
    {
        private readonly AmServer _server;

        public MoveTests(AmServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Starts a move and gives its end result, as the subscriber's SignalR group receives it.
        /// </summary>
        private async Task<AmTaskResult> Move(HttpClient client, object request)
        {
            // A fresh group per call keeps completion messages from other moves, including ones
            // run by other tests on the same server, out of this result.
            var group = Guid.NewGuid().ToString();
            // The hub is reached through the test server's in-memory handler rather than a real
            // socket, so the connection works without a listening port.
            var hub = new HubConnectionBuilder()
                .WithUrl(_server.Server.BaseAddress + "progressHub", o => o.HttpMessageHandlerFactory = _ => _server.Server.CreateHandler())
                .Build();
            var complete = new TaskCompletionSource<AmTaskResult>();
            // The handler is attached and the group is registered before the move is posted, so a
            // completion that arrives quickly cannot be missed. TrySetResult ignores any second
            // OnComplete message.
            hub.On<AmTaskResult>("OnComplete", result => complete.TrySetResult(result));
            await hub.StartAsync();
            await hub.InvokeAsync("RegisterGroup", group);
            var response = await client.PostAsync($"/api/entity/move/{group}", AmServer.Body(request));
            // The HTTP reply only says the move was accepted. A refusal here fails the test with
            // the response body as the message.
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            // A move that never reports completion makes WaitAsync throw a TimeoutException after
            // 30 seconds instead of hanging the test run.
            var result = await complete.Task.WaitAsync(TimeSpan.FromSeconds(30));
            await hub.DisposeAsync();
            return result;
        }

        /// <summary>
        /// Builds a move body with no media filtering and an empty variable list by default.
        /// amServerId is Guid.Empty unless both a server id and a non-empty source are given. For
        /// example, Request(dev, test, pkg, 1) sends amServerId Guid.Empty, while passing serverId
        /// s with a non-empty source sends s. The target key never carries a server id.
        /// </summary>
        private static object Request(Guid source, Guid target, Guid entityId, int objectType, Guid serverId = default, object variables = null)
        {
            return new
            {
                sourceEnvironmentKey = new { id = source, amServerId = serverId == default || source == Guid.Empty ? Guid.Empty : serverId },
                targetEnvironmentKey = new { id = target },
                entityId, objectType, includeMedia = true, modifiedPackageVariables = variables ?? new object[0]
            };
        }

        [Fact]
        public async Task APackageALayerAndACollectionMoveBetweenEnvironmentsWithTheVariableEdits()
        {
            var client = await _server.Client();
            var stages = await Stages.Create(_server, client, "Move");
            var development = AmRepository.GetDataManagerRepository(stages.Development);
            var variable = development.GetPackage(stages.Package).GlobalVariables[0];
            // Gives the package's Files folder under the given environment in the central store.
            // The same package id is used in both environments.
            string Files(Guid environment) => Path.Combine(_server.CentralPath, environment.ToString(), "config", "packages", stages.Package.ToString(), "Files");
            // A file placed in the development copy must reach the Test copy, because the move is
            // requested with includeMedia true.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Files(stages.Development)).FullName, "setup.cmd"), "install");

            // Object type 1 is used with the package here, 3 with the layer and 2 with the
            // collection. The single modified variable carries the package's own variable id, so
            // the move applies the new value F:\Editor to that variable in the target.
            var result = await Move(client, Request(stages.Development, stages.Test, stages.Package, 1, variables: new[]
            {
                new { id = variable.Id, originId = stages.Package, name = variable.Name, value = @"F:\Editor", type = 1, variableScope = 1 }
            }));
            Assert.Equal(AmTaskResultType.Success, result.ResultType);
            var test = AmRepository.GetDataManagerRepository(stages.Test);
            Assert.Equal(@"F:\Editor", test.GetPackage(stages.Package).GlobalVariables[0].Value);
            Assert.Equal("changed", test.GetPackage(stages.Package).Description);
            Assert.True(File.Exists(Path.Combine(Files(stages.Test), "setup.cmd")));

            // The layer and the collection are changed only in Development, so the later asserts
            // on Test show that each move carried the change across.
            var layer = development.GetLayer(stages.Layer);
            layer.Name = "Base 2";
            development.UpdateLayer(layer, true);
            Assert.Equal(AmTaskResultType.Success, (await Move(client, Request(stages.Development, stages.Test, stages.Layer, 3))).ResultType);
            Assert.Equal("Base 2", test.GetLayer(stages.Layer).Name);

            var collection = development.GetCollection(stages.Collection);
            collection.Description = "moved";
            collection.Save();
            Assert.Equal(AmTaskResultType.Success, (await Move(client, Request(stages.Development, stages.Test, stages.Collection, 2))).ResultType);
            Assert.Equal("moved", test.GetCollection(stages.Collection).Description);
        }

        [Fact]
        public async Task ACollectionMovesWithItsSubCollectionAndKeepsItsVersionHereAndBetweenServers()
        {
            var client = await _server.Client();
            var stages = await Stages.Create(_server, client, "SubMove");
            var development = AmRepository.GetDataManagerRepository(stages.Development);
            // A sub-collection holding the stage package is added under the existing collection.
            // Moving the parent must therefore bring the child along.
            var sub = AutomationMachine.Data.Domain.Models.AmCollection.NewCollection(stages.Development);
            sub.Name = "Office Sub";
            sub.Parent = development.GetCollection(stages.Collection);
            sub.CollectionPackages.Add(new AutomationMachine.Data.Domain.Models.AmEntityPackage(development.GetPackage(stages.Package), 0));
            development.InsertCollection(sub);
            // The registration returns the id that the move and compare bodies use as amServerId
            // to address the second server.
            var server = (Guid)(await AmServer.Json(await client.PostAsync("/api/amservers", AmServer.Body(new { address = _server.Second.Url }))))["id"];
            var second = await _server.Second.Admin();
            var remote = (Guid)(await AmServer.CreateEnvironment(second, "SubMoveRemote", await AmServer.FirstTenant(second)))["id"];
            var pulled = (Guid)(await AmServer.CreateEnvironment(client, "SubMovePulled", await AmServer.FirstTenant(client)))["id"];

            // Moves the collection from source to target and asks the compare API for both sides.
            // It then requires compare state 0 for both the parent "Office" and "Office Sub".
            // First throws if either name is missing from the model, so an absent sub-collection
            // also fails the test.
            async Task MovedAndEqual(Guid source, Guid target, Guid sourceServer = default, Guid targetServer = default)
            {
                Assert.Equal(AmTaskResultType.Success, (await Move(client, new
                {
                    sourceEnvironmentKey = new { id = source, amServerId = sourceServer },
                    targetEnvironmentKey = new { id = target, amServerId = targetServer },
                    entityId = stages.Collection, objectType = 2, includeMedia = false
                })).ResultType);
                var model = await AmServer.Json(await client.PostAsync("/api/compare/comparemodel", AmServer.Body(new
                {
                    sourceEnvironmentKey = new { id = source, amServerId = sourceServer }, targetEnvironmentKey = new { id = target, amServerId = targetServer }
                })));
                foreach (var name in new[] { "Office", "Office Sub" })
                {
                    Assert.Equal(0, (int)model.SelectTokens("$..compareObjects[*]").First(o => (string)o["sourceObjectInfo"]["name"] == name)["sourceCompareState"]);
                }
            }

            // The three legs cover a move within this server, a push into an environment on the
            // second server, and a pull from that remote environment into a new local one.
            await MovedAndEqual(stages.Development, stages.Test);
            await MovedAndEqual(stages.Development, remote, targetServer: server);
            await MovedAndEqual(remote, pulled, sourceServer: server);
            await client.DeleteAsync($"/api/amservers/{server}");
        }

        [Fact]
        public async Task RedundantPicksAreArrangedAwayAndALockedTargetRefusesTheMove()
        {
            var client = await _server.Client();
            var stages = await Stages.Create(_server, client, "Arrange");
            // With the collection, its layer and its package all picked from Development, arrange
            // returns only the collection. The other two picks are treated as covered by it.
            var arranged = await AmServer.Json(await client.PostAsync("/api/entity/arrange", AmServer.Body(new[]
            {
                new { entityId = stages.Collection, objectType = 2, sourceEnvironmentId = stages.Development },
                new { entityId = stages.Layer, objectType = 3, sourceEnvironmentId = stages.Development },
                new { entityId = stages.Package, objectType = 1, sourceEnvironmentId = stages.Development }
            })));
            Assert.Equal(stages.Collection, (Guid)Assert.Single(arranged)["entityId"]);
            // Posts the picks to arrange and reduces each returned entry to "objectType
            // environmentId", so the order and type of the survivors can be compared as strings.
            async Task<string[]> Arranged(params (Guid Id, int Type, Guid Environment)[] picks)
            {
                var result = await AmServer.Json(await client.PostAsync("/api/entity/arrange", AmServer.Body(picks.Select(p => new { entityId = p.Id, objectType = p.Type, sourceEnvironmentId = p.Environment }))));
                return result.Select(e => $"{e["objectType"]} {e["sourceEnvironmentId"]}").ToArray();
            }

            // the same layer and package in Test are not held by Development's collection or layer
            Assert.Equal(new[] { $"2 {stages.Development}", $"3 {stages.Test}" },
                await Arranged((stages.Collection, 2, stages.Development), (stages.Layer, 3, stages.Test), (stages.Package, 1, stages.Test)));
            // With the layer picked from Development, only the collection and the Test package
            // remain. The Development layer is dropped as redundant.
            Assert.Equal(new[] { $"2 {stages.Development}", $"1 {stages.Test}" },
                await Arranged((stages.Collection, 2, stages.Development), (stages.Layer, 3, stages.Development), (stages.Package, 1, stages.Test)));

            var test = AmRepository.GetDataManagerRepository(stages.Test);
            var package = test.GetPackage(stages.Package);
            package.Locked = true;
            test.UpdatePackage(package, false);
            var refused = await client.PostAsync($"/api/entity/move/{Guid.NewGuid()}", AmServer.Body(Request(stages.Development, stages.Test, stages.Package, 1)));
            Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
            Assert.Contains("locked", await refused.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task APackageIsPushedToTheSecondServerWithItsMediaAndPulledBack()
        {
            var client = await _server.Client();
            var (_, environment) = (0, (Guid)(await AmServer.CreateEnvironment(client, "Push", await AmServer.FirstTenant(client)))["id"]);
            var package = await AmServer.Json(await client.PostAsync($"/api/data/environments/{environment}/packages", AmServer.Body(new { name = "Pushed", description = "p", categoryId = "" })));
            var repository = AmRepository.GetDataManagerRepository(environment);
            var amPackage = repository.GetPackage((Guid)package["id"]);
            var mediaId = Guid.NewGuid();
            // The package is given a media revision whose info XML and revision folder are written
            // by hand. A push with includeMedia then has real media to send.
            amPackage.MediaRevision = new AutomationMachine.Data.Domain.Models.Media.AmMediaRevision { MediaId = mediaId, RevisionNo = 1 };
            repository.UpdatePackage(amPackage, false);
            AutomationMachine.Data.XmlStore.Save(AutomationMachine.Data.Domain.Models.Media.AmMediaInfo.GetMediaXmlPath(mediaId),
                new AutomationMachine.Data.Domain.Models.Media.AmMediaInfo { Id = mediaId, Name = "Setup" });
            Directory.CreateDirectory(amPackage.MediaRevision.GetRevisionFolder());
            File.WriteAllText(Path.Combine(amPackage.MediaRevision.GetRevisionFolder(), "setup.exe"), "media");

            var second = await _server.Second.Admin();
            var remoteEnvironment = (Guid)(await AmServer.CreateEnvironment(second, "Pushed to", await AmServer.FirstTenant(second)))["id"];
            var server = await AmServer.Json(await client.PostAsync("/api/amservers", AmServer.Body(new { address = _server.Second.Url })));
            var push = new
            {
                sourceEnvironmentKey = new { id = environment },
                targetEnvironmentKey = new { id = remoteEnvironment, amServerId = (Guid)server["id"] },
                entityId = (Guid)package["id"], objectType = 1, includeMedia = true
            };
            Assert.Equal(AmTaskResultType.Success, (await Move(client, push)).ResultType);
            Assert.Equal("Pushed", (string)(await AmServer.Json(await second.GetAsync($"/api/data/environments/{remoteEnvironment}/packages")))[0]["name"]);
            // The media must arrive in the second server's central store under
            // media/<mediaId>/<revision>, here revision 1.
            Assert.True(File.Exists(Path.Combine(_server.Second.CentralPath, "media", mediaId.ToString(), "1", "setup.exe")));

            // A package that exists only on the second server is pulled back without media. That
            // shows data flowing in the other direction through the same registration.
            var pulledId = (Guid)(await AmServer.Json(await second.PostAsync($"/api/data/environments/{remoteEnvironment}/packages",
                AmServer.Body(new { name = "Pulled", description = "p", categoryId = "" }))))["id"];
            var pull = new
            {
                sourceEnvironmentKey = new { id = remoteEnvironment, amServerId = (Guid)server["id"] },
                targetEnvironmentKey = new { id = environment },
                entityId = pulledId, objectType = 1, includeMedia = false
            };
            Assert.Equal(AmTaskResultType.Success, (await Move(client, pull)).ResultType);
            Assert.NotNull(repository.GetPackage(pulledId));
            // The local temp folder is expected to exist after the pull completes.
            Assert.True(Directory.Exists(AutomationMachine.Data.AmTemp.GetTempPath()));
            await client.DeleteAsync($"/api/amservers/{server["id"]}");
        }

        [Fact]
        public async Task AMoveThatFailsAtTheOtherServerEndsInAnError()
        {
            var client = await _server.Client();
            var environment = (Guid)(await AmServer.CreateEnvironment(client, "Failing", await AmServer.FirstTenant(client)))["id"];
            // A server entry is registered at an address where the move cannot succeed. The pull
            // below uses random ids against it.
            var down = (Guid)(await AmServer.Json(await client.PostAsync("/api/amservers", AmServer.Body(new { address = "http://127.0.0.1:9" }))))["id"];
            // The failure must come back as an Error result over SignalR. Move still requires the
            // HTTP call itself to succeed.
            var pull = await Move(client, new
            {
                sourceEnvironmentKey = new { id = Guid.NewGuid(), amServerId = down },
                targetEnvironmentKey = new { id = environment },
                entityId = Guid.NewGuid(), objectType = 1, includeMedia = false
            });
            Assert.Equal(AmTaskResultType.Error, pull.ResultType);
            await client.DeleteAsync($"/api/amservers/{down}");

            // a package whose media revision is not on the share
            var package = await AmServer.Json(await client.PostAsync($"/api/data/environments/{environment}/packages", AmServer.Body(new { name = "No media", description = "p", categoryId = "" })));
            var repository = AmRepository.GetDataManagerRepository(environment);
            var amPackage = repository.GetPackage((Guid)package["id"]);
            // The revision points at a media id that has no folder or info on the share. Pushing
            // it with includeMedia must therefore end in an Error result rather than a partial
            // success.
            amPackage.MediaRevision = new AutomationMachine.Data.Domain.Models.Media.AmMediaRevision { MediaId = Guid.NewGuid(), RevisionNo = 1 };
            repository.UpdatePackage(amPackage, false);
            var second = await _server.Second.Admin();
            var remoteEnvironment = (Guid)(await AmServer.CreateEnvironment(second, "Failing to", await AmServer.FirstTenant(second)))["id"];
            var server = (Guid)(await AmServer.Json(await client.PostAsync("/api/amservers", AmServer.Body(new { address = _server.Second.Url }))))["id"];
            var push = await Move(client, new
            {
                sourceEnvironmentKey = new { id = environment },
                targetEnvironmentKey = new { id = remoteEnvironment, amServerId = server },
                entityId = amPackage.Id, objectType = 1, includeMedia = true
            });
            Assert.Equal(AmTaskResultType.Error, push.ResultType);
            await client.DeleteAsync($"/api/amservers/{server}");
        }
    }
}
