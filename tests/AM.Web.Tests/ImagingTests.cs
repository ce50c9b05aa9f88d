/*
 * Integration tests for image management and the VMware hypervisor routes, run against a JSON
 * inventory file at _server.VCenterFile that the tests edit beforehand and read afterwards to see
 * what the server changed. NewEnvironment creates an environment, places its disks in a datastore
 * folder of its own and stores a configuration with the fixture's passwords. Recipe, BuildRecipe
 * and SaveRecipe shape and save recipes, Deploy starts builds and Tasks collects task lists. The
 * build tests poll those task lists and listen on SignalR hubs until the server's background work
 * has finished.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using AM.Data.WellKnown;
using AutomationMachine.Data.Domain.Models;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AM.Web.Tests
{
    [Collection("server")]
    public class ImagingTests
    {
        private readonly AmServer _server;

        public ImagingTests(AmServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Changes the stand-in vCenter's inventory.
        /// </summary>
        private void VCenter(Action<JObject> change)
        {
            // The whole inventory is read, changed in memory and written back as indented JSON.
            var inventory = JObject.Parse(File.ReadAllText(_server.VCenterFile));
            change(inventory);
            File.WriteAllText(_server.VCenterFile, inventory.ToString());
        }

        /// <summary>
        /// Adds a disk at the datastore root under "&lt;name&gt;/&lt;name&gt;.vmdk" and a
        /// powered-on machine with id "vm-&lt;name&gt;" that uses it; AddMachine("VC-A") gives
        /// "VC-A/VC-A.vmdk" and "vm-VC-A".
        /// </summary>
        private void AddMachine(string name)
        {
            VCenter(v =>
            {
                ((JArray)v["DataStores"][0]["Files"]).Add($"{name}/{name}.vmdk");
                ((JArray)v["Machines"]).Add(JObject.FromObject(new
                {
                    Id = "vm-" + name, Name = name, Host = "esx01.amlab.local", DataStore = "datastore1", Network = "VM Network",
                    PowerState = "PoweredOn", Disks = new[] { $"[datastore1] {name}/{name}.vmdk" }
                }));
            });
        }

        /// <summary>
        /// Parsed again on each access, so it shows the server's latest writes to the file.
        /// </summary>
        private JObject Inventory => JObject.Parse(File.ReadAllText(_server.VCenterFile));

        /// <summary>
        /// The domain account is qualified with the AMLAB domain; image scheduling is off and the
        /// image location is the given folder on datastore1.
        /// </summary>
        private static object Configuration(string vCenterPassword, string domainPassword, string folder, string account = "jdoe")
        {
            return new
            {
                activeDirectoryConfiguration = new { serviceAccount = @"AMLAB\" + account, serviceAccountPassword = domainPassword, domainFqdn = "amlab.local" },
                vCenterConfiguration = new
                {
                    serviceAccount = "administrator@vsphere.local", serviceAccountPassword = vCenterPassword, server = "https://vcenter.amlab.local/sdk",
                    acceptAllCertificates = true, imageLocation = $"[datastore1] {folder}"
                },
                imageSchedulingConfiguration = new { schedulingEnabled = false }
            };
        }

        /// <summary>
        /// An environment whose image location is a folder of its own on the stand-in vCenter's datastore, holding the given disks.
        /// </summary>
        private async Task<(HttpClient Client, string Id, string Folder)> NewEnvironment(string name, params string[] disks)
        {
            var client = await _server.Client();
            var id = (string)(await AmServer.CreateEnvironment(client, name, await AmServer.FirstTenant(client)))["id"];
            // The folder name is lower-cased, so "BuildsB" gives "images-buildsb", the path
            // checked after the builds.
            var folder = "images-" + name.ToLowerInvariant();
            // A readme.txt is added next to the disks, so routes that list disks have to leave out
            // non-disk files.
            VCenter(v => disks.Select(d => $"{folder}/{d}").Append(folder + "/readme.txt").ToList().ForEach(f => ((JArray)v["DataStores"][0]["Files"]).Add(f)));
            (await client.PutAsync($"/api/imagemanagement/configuration/{id}",
                AmServer.Body(Configuration(AmServer.VCenterPassword, AmServer.DomainPassword, folder)))).EnsureSuccessStatusCode();
            return (client, id, folder);
        }

        /// <summary>
        /// A recipe built from the template; an empty id marks it as new, and the given packages
        /// become its package list.
        /// </summary>
        private static JObject Recipe(Guid id, string name, int cpu, string localPassword, params object[] packages)
        {
            return JObject.FromObject(new
            {
                recipeSelection = new { id, name, description = "Golden image", isNew = id == Guid.Empty },
                virtualMachine = new
                {
                    cpu, memory = 4096, host = "esx01.amlab.local", storage = "datastore1", network = "VM Network", createFromOption = "Template",
                    template = "W2019-TPL", guestOsFirmware = "EFI", efiSecureBootEnabled = true, vmName = "GOLD"
                },
                collectionOuPath = "AM/Golden images", targetPlatform = new { }, credentials = new { userName = "Administrator", password = localPassword },
                imageCapture = new { sealCommand = "sysprep.exe", waitForSealCmd = true, shouldShutdown = true, shouldCreateSnapshot = false, imageFinalizationAction = 1 },
                windowsUpdatesConfiguration = new { autoinstallWindowsUpdates = true },
                packageList = packages, layerList = new object[0],
                imageSchedulingConfiguration = new { schedulingEnabled = true, startTime = "2024-01-01T03:30:00Z", regularity = 1, buildRecurrence = 2 }
            });
        }

        private static async Task<JToken> SaveRecipe(HttpClient client, string environmentId, JObject recipe)
        {
            // The response is the saved recipe, whose "id" later calls use.
            var response = await client.PostAsync($"/api/imagemanagement/persist/recipe/{environmentId}", AmServer.Body(recipe));
            response.EnsureSuccessStatusCode();
            return await AmServer.Json(response);
        }

        [Fact]
        public async Task VCenterIsReachedWithTheEnvironmentsCredentials()
        {
            // The recipe id is needed because the virtual-disk and machine routes resolve the
            // environment's settings through it.
            var (client, env, folder) = await NewEnvironment("VCenter", "win2019.vmdk");
            var recipe = (string)(await SaveRecipe(client, env, Recipe(Guid.Empty, "VCenter recipe", 2, "Local-Pass1")))["id"];
            AddMachine("VC-A");
            AddMachine("VC-B");

            var connect = "/api/hypervisors/vmware/connect/" + env;
            // An empty password makes the server use the stored one, giving 204, while a wrong
            // password gives 400 and the hypervisor's login message.
            Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync(connect, AmServer.Body(new { server = "vcenter.amlab.local", user = "administrator@vsphere.local", password = "" }))).StatusCode);
            var refused = await client.PostAsync(connect, AmServer.Body(new { server = "vcenter.amlab.local", user = "administrator@vsphere.local", password = "wrong" }));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("incorrect user name or password", await refused.Content.ReadAsStringAsync());

            var resources = await AmServer.Json(await client.GetAsync("/api/hypervisors/vmware/resources?environment=" + env));
            Assert.Equal("esx01.amlab.local", (string)resources["hosts"][0]);
            Assert.Equal("W2019-TPL", (string)resources["templates"][0]);
            // Only the disk placed in the environment's folder is listed, and readme.txt is not.
            Assert.Equal(new[] { "win2019.vmdk" }, (await AmServer.Json(await client.GetAsync($"/api/hypervisors/vmware/virtualdisks?environment={env}&recipe={recipe}"))).Values<string>());
            var picker = new { environmentId = env, connectionInfo = new { server = "vcenter.amlab.local", user = "administrator@vsphere.local", password = "" }, path = "[datastore1]" };
            // Browsing the datastore root has to show the environment's image folder as a
            // directory.
            Assert.Contains(await AmServer.Json(await client.PostAsync("/api/hypervisors/vmware/directories", AmServer.Body(picker))), d => (string)d["path"] == $"[datastore1] {folder}");
            // The vSphere URL carries the machine's inventory id between colons.
            Assert.Contains(":vm-VC-A:", (string)(await AmServer.Json(await client.GetAsync($"/api/hypervisors/vmware/machine/VC-A/vsphere?environment={env}&recipe={recipe}")))["url"]);

            (await client.DeleteAsync($"/api/hypervisors/vmware/machine/VC-A?environment={env}&recipe={recipe}&detach=false&deleteFromDisk=true")).EnsureSuccessStatusCode();
            (await client.DeleteAsync($"/api/hypervisors/vmware/machine/VC-B?environment={env}&recipe={recipe}&detach=true&deleteFromDisk=true&subscriberId=s&actionId={Guid.NewGuid()}")).EnsureSuccessStatusCode();
            // Both machines leave the inventory. VC-A, deleted without detaching, loses its disk,
            // while VC-B's detached disk is moved into the environment's image folder.
            Assert.DoesNotContain(Inventory["Machines"], m => ((string)m["Name"]).StartsWith("VC-"));
            var files = Inventory["DataStores"][0]["Files"].Values<string>().ToList();
            Assert.DoesNotContain("VC-A/VC-A.vmdk", files);
            Assert.Contains($"{folder}/VC-B.vmdk", files);
        }

        [Fact]
        public async Task ConfigurationKeepsStoredPasswordsAndChecksTheDomain()
        {
            var (client, env, folder) = await NewEnvironment("Configuration");
            (await client.PutAsync($"/api/imagemanagement/configuration/{env}", AmServer.Body(Configuration("", "", folder)))).EnsureSuccessStatusCode();
            var configuration = await AmServer.Json(await client.GetAsync($"/api/imagemanagement/configuration/{env}"));
            Assert.True((bool)configuration["isVCenterPasswordSet"] && (bool)configuration["isServiceAccountPasswordSet"]);
            Assert.Equal("", (string)configuration["vCenterPassword"]);
            Assert.Equal($"[datastore1] {folder}", (string)configuration["imageLocationPath"]);
            Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/api/hypervisors/vmware/connect/" + env,
                AmServer.Body(new { server = "vcenter.amlab.local", user = "administrator@vsphere.local", password = "" }))).StatusCode);

            // Checks domain credentials; an empty password uses the stored one, so it passes only
            // for the configured domain.
            async Task<bool> Test(string password, string domain = "amlab.local") => (bool)await AmServer.Json(await client.PostAsync($"/api/imagemanagement/configuration/test/{env}",
                AmServer.Body(new { username = @"AMLAB\jdoe", password, domain })));
            Assert.True(await Test(""));
            Assert.False(await Test("wrong"));
            Assert.False(await Test("", "dc.other.local"));

            // The OU path is posted as a bare JSON string. The configured account may write to the
            // existing path, and an unknown path reports neither existence nor permission.
            async Task<JToken> Verify(string path) => await AmServer.Json(await client.PostAsync($"/api/imagemanagement/verifyCollectionOuPath/{env}", AmServer.Body(new JValue(path))));
            Assert.Equal(JObject.FromObject(new { pathExists = true, writingPermitted = true }), await Verify("AM/Golden images"));
            Assert.Equal(JObject.FromObject(new { pathExists = false, writingPermitted = false }), await Verify("AM/Servers"));
            (await client.PutAsync($"/api/imagemanagement/configuration/{env}", AmServer.Body(Configuration("", AmServer.DomainPassword, folder, "asmith")))).EnsureSuccessStatusCode();
            Assert.Equal(JObject.FromObject(new { pathExists = true, writingPermitted = false }), await Verify("AM/Golden images"));

            // The stored password goes to the stored server only
            var moved = JObject.FromObject(Configuration("", "", folder));
            // Only the vCenter server changes; the passwords stay empty so the stored ones would
            // be kept.
            moved["vCenterConfiguration"]["server"] = "https://vcenter2.amlab.local/sdk";
            (await client.PutAsync($"/api/imagemanagement/configuration/{env}", AmServer.Body(moved))).EnsureSuccessStatusCode();
            var blank = new { server = "vcenter.amlab.local", user = "administrator@vsphere.local", password = "" };
            // The connect call gives 400 and the directory browse any failing status, because both
            // ask for the old server with a blank password.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/hypervisors/vmware/connect/" + env, AmServer.Body(blank))).StatusCode);
            Assert.False((await client.PostAsync("/api/hypervisors/vmware/directories", AmServer.Body(new { environmentId = env, connectionInfo = blank, path = "[datastore1]" }))).IsSuccessStatusCode);
        }

        [Fact]
        public async Task ARecipeIsCreatedValidatedUpdatedAndDeleted()
        {
            var (client, env, _) = await NewEnvironment("Recipes");
            // The package is created first so the update below can reference its id.
            var package = await AmServer.Json(await client.PostAsync($"/api/data/environments/{env}/packages", AmServer.Body(new { name = "7-Zip", description = "d", categoryId = "" })));
            var created = await SaveRecipe(client, env, Recipe(Guid.Empty, "Win2019 Golden", 2, "Local-Pass1"));
            var id = (Guid)created["id"];
            Assert.Equal("AM/Golden images", (string)created["collectionOuPath"]);

            // Returns either a JSON array of messages or true. recipeId is "" for a new recipe or
            // the recipe's own id, so that name counts as free for itself.
            async Task<JToken> Validate(string name, object recipeId) => await AmServer.Json(await client.PostAsync($"/api/imagemanagement/isCollectionNameValid/{env}", AmServer.Body(new { name, recipeId })));
            Assert.Equal("Name \"Win2019 Golden\" is already in use", (string)(await Validate("Win2019 Golden", ""))[0]);
            Assert.True((bool)await Validate("Win2019 Golden", id));
            Assert.Contains("cannot contain the symbols", (string)(await Validate("Win/2019?", ""))[0]);

            // The update sends an empty local password, which keeps the stored one, and adds the
            // 7-Zip package.
            var updated = await SaveRecipe(client, env, Recipe(id, "Win2019 Golden", 4, "", new { id = package["id"], orderNumber = 0 }));
            Assert.Equal(4, (int)updated["virtualMachineDetailsModel"]["cpu"]);
            Assert.True((bool)updated["localAdminAccount"]["isPasswordSet"]);
            // The scheduling settings saved with the recipe come back unchanged.
            Assert.Equal(1, (int)updated["imageSchedulingConfiguration"]["regularity"]);
            Assert.Equal("7-Zip", (string)updated["packageListDetails"]["entityPackages"][0]["name"]);

            (await client.PostAsync($"/api/imagemanagement/persist/packages/{env}/{id}", AmServer.Body(new object[0]))).EnsureSuccessStatusCode();
            Assert.Equal("7-Zip", (string)(await AmServer.Json(await client.GetAsync($"/api/imagemanagement/packageListDetails/{env}/{id}")))["availablePackages"][0]["name"]);
            Assert.Empty((await AmServer.Json(await client.GetAsync($"/api/imagemanagement/layerListDetails/{env}/{id}")))["entityLayers"]);
            Assert.Equal("Win2019 Golden", (string)(await AmServer.Json(await client.GetAsync($"/api/imagemanagement/load/{env}/{id}")))["name"]);
            Assert.Equal(id, (Guid)(await AmServer.Json(await client.GetAsync($"/api/imagemanagement/recipes/{env}")))[0]["id"]);
            Assert.Contains(await AmServer.Json(await client.GetAsync("/api/imagemanagement/environments")), e => (string)e["id"] == env);

            (await client.DeleteAsync($"/api/imagemanagement/delete/{env}/{id}")).EnsureSuccessStatusCode();
            Assert.Empty(await AmServer.Json(await client.GetAsync($"/api/imagemanagement/recipes/{env}")));
        }

        [Fact]
        public async Task ImagesAreListedWithTheirDiskAndDeleted()
        {
            var (client, env, folder) = await NewEnvironment("Images", "kept.vmdk");
            var recipe = (string)(await SaveRecipe(client, env, Recipe(Guid.Empty, "Images recipe", 2, "Local-Pass1")))["id"];
            // Two image records are written straight into the environment's config. kept.vmdk
            // exists in the folder from NewEnvironment and lost.vmdk does not, which is why their
            // statuses differ.
            File.WriteAllText(Path.Combine(_server.CentralPath, env, "config", "RecipeImages.xml"), "<ArrayOfRecipeImage>" + string.Concat(new[] { "kept", "lost" }.Select(d =>
                $"<RecipeImage><CreationDate>2024-01-02T00:00:00Z</CreationDate><EnvironmentId>{env}</EnvironmentId><RecipeId>{recipe}</RecipeId>" +
                $"<ImagePath>[datastore1] {folder}/{d}.vmdk</ImagePath></RecipeImage>")) + "</ArrayOfRecipeImage>");

            var images = await AmServer.Json(await client.GetAsync($"/api/imagemanagement/images/{env}?includeRecipeInfo=true"));
            Assert.Equal("Images recipe", (string)images[0]["name"]);
            Assert.Equal(new[] { "kept.vmdk", "lost.vmdk" }, images[0]["images"].Select(i => (string)i["imageName"]));
            async Task<int[]> Statuses() => (await AmServer.Json(await client.GetAsync($"/api/imagemanagement/images/{env}/status")))[0]["imageStatuses"].Select(s => (int)s["imageStatus"]).ToArray();
            // Statuses come in record order, with kept.vmdk at 1 and lost.vmdk at 2.
            Assert.Equal(new[] { 1, 2 }, await Statuses());

            (await client.DeleteAsync($"/api/imagemanagement/images/{env}/{recipe}/kept.vmdk/delete?delete_disk=true")).EnsureSuccessStatusCode();
            Assert.DoesNotContain($"{folder}/kept.vmdk", Inventory["DataStores"][0]["Files"].Values<string>());
            Assert.Equal(new[] { 2 }, await Statuses());
            (await client.DeleteAsync($"/api/imagemanagement/images/{env}/{recipe}/lost.vmdk/delete?delete_disk=false")).EnsureSuccessStatusCode();
            Assert.Empty((await AmServer.Json(await client.GetAsync($"/api/imagemanagement/images/{env}")))[0]["images"]);
        }
        /// <summary>
        /// A golden-image recipe saved for a build: from the template, or from a disk when one is named; the recipe's VM name is unique.
        /// </summary>
        private static async Task<string> BuildRecipe(HttpClient client, string env, string vmName, int finalization, string disk = null, object schedule = null)
        {
            // The VM name is also the prefix of built machines, so "BLDB" yields "BLDB-0", which
            // keeps builds of different tests apart.
            var recipe = Recipe(Guid.Empty, vmName + " recipe", 2, "Local-Pass1");
            recipe["virtualMachine"]["vmName"] = vmName;
            recipe["imageCapture"]["imageFinalizationAction"] = finalization;
            // Without a schedule the recipe gets scheduling turned off, so it only builds when
            // deployed.
            recipe["imageSchedulingConfiguration"] = JObject.FromObject(schedule ?? new { schedulingEnabled = false });
            recipe["virtualMachine"]["guestOperatingSystem"] = "windows2019srv_64Guest";
            if (disk != null)
            {
                // Naming a disk switches the recipe from template to virtual-disk creation.
                recipe["virtualMachine"]["createFromOption"] = "VirtualDisk";
                recipe["virtualMachine"]["virtualDisk"] = disk;
            }

            return (string)(await SaveRecipe(client, env, recipe))["id"];
        }

        private static async Task<string> Deploy(HttpClient client, string env, string recipe, string disk = null)
        {
            // The caller chooses the task id, and the build reports its tasks and hub updates
            // under that id.
            var taskId = Guid.NewGuid().ToString();
            var response = await client.PostAsync($"/api/imagemanagement/deploy/{recipe}/{env}", AmServer.Body(new { taskId, virtualDiskName = disk }));
            // The response body is the assertion message, so a refused deploy shows the server's
            // reason.
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            // A started build answers with a task record holding a createVm step.
            Assert.NotNull((await AmServer.Json(response))["createVm"]);
            return taskId;
        }

        private static async Task<JToken[]> Tasks(HttpClient client, params string[] environments)
        {
            // Task lists are joined in the order the environments are given.
            var tasks = new List<JToken>();
            foreach (var env in environments)
            {
                tasks.AddRange(await AmServer.Json(await client.GetAsync($"/api/imagemanagement/tasks/{env}")));
            }

            return tasks.ToArray();
        }

        private HubConnection Hub(string path)
        {
            // Hub connections go through the in-memory test server handler, like those in the
            // other test classes.
            return new HubConnectionBuilder().WithUrl(_server.Server.BaseAddress + path, o => o.HttpMessageHandlerFactory = _ => _server.Server.CreateHandler()).Build();
        }

        [Fact]
        public async Task ImagesAreBuiltDeployedScheduledAndFollowedToTheirFinalization()
        {
            // The hub starts before any build so no ReceiveDeploymentTaskUpdate is missed;
            // ConcurrentQueue copes with handlers that may run on other threads.
            var hub = Hub("imageManagementHub");
            var updates = new ConcurrentQueue<JsonElement>();
            hub.On<JsonElement>("ReceiveDeploymentTaskUpdate", updates.Enqueue);
            await hub.StartAsync();
            var (client, a, folderA) = await NewEnvironment("BuildsA", "win2019.vmdk");
            var (_, b, _) = await NewEnvironment("BuildsB", "stored.vmdk");
            var (_, c, _) = await NewEnvironment("BuildsC");
            // BLDA1 builds from win2019.vmdk with finalization 1 and BLDA2 from the template with
            // 2; the checks below expect the first to leave only an image disk and the second a
            // template machine.
            var stored = await Deploy(client, a, await BuildRecipe(client, a, "BLDA1", 1, "win2019.vmdk"));
            var template = await Deploy(client, a, await BuildRecipe(client, a, "BLDA2", 2));
            var doNothing = await BuildRecipe(client, b, "BLDB", 0);
            var computer = Guid.NewGuid();
            // The recipe id serves as the collection id of the EXIST computer, so the create call
            // targets a computer already in that collection.
            File.WriteAllText(Path.Combine(_server.CentralPath, b, "config", "Computers.xml"), $"<ArrayOfAmComputer><AmComputer><Id>{computer}</Id>" +
                $"<Name>EXIST</Name><CollectionId>{doNothing}</CollectionId></AmComputer></ArrayOfAmComputer>");
            await Deploy(client, b, doNothing, "stored.vmdk");
            // The create request is not awaited here and only checked after the builds finish.
            var existing = client.PostAsync($"/api/imagemanagement/create/{b}/{doNothing}/{computer}/{Guid.NewGuid()}", null);
            var now = DateTime.UtcNow;
            // Due time is the next whole minute at least about 10 s ahead: at second 20 it adds 60
            // s and truncates to 40 s ahead; at second 55 it adds 120 s, landing 65 s ahead.
            var due = now.AddSeconds(now.Second > 50 ? 120 : 60);
            var schedule = new { schedulingEnabled = true, startTime = due.ToString("yyyy-MM-ddTHH:mm:00Z"), regularity = 1, buildRecurrence = 1 };
            // BLDX's collection is changed through the domain model, giving its build-start-time
            // variable text that is not a time.
            var unreadable = AmCollection.GetCollection(Guid.Parse(await BuildRecipe(client, c, "BLDX", 0, null, schedule)), Guid.Parse(c));
            unreadable.OverriddenVariables.First(v => v.Id == WellKnown.Plugins.Imaging.ImageBuildStartTimeVariable.Id).Value = "at night";
            unreadable.Save();
            // BLDC shares the schedule, so both scheduled recipes fall due together.
            await BuildRecipe(client, c, "BLDC", 0, null, schedule);

            // Waits up to 120 × 2 s for five tasks in A, B and C to reach state 2.
            for (var i = 0; i < 120 && (await Tasks(client, a, b, c)).Count(t => (int)t["state"] == 2) < 5; i++)
            {
                await Task.Delay(2000);
            }

            // Exactly five tasks, so the recipe with the unreadable start time must not have added
            // one.
            Assert.Equal(new[] { 2, 2, 2, 2, 2 }, (await Tasks(client, a, b, c)).Select(t => (int)t["state"]));
            Assert.True((await existing).IsSuccessStatusCode);
            var machines = Inventory["Machines"].ToDictionary(m => (string)m["Name"]);
            Assert.False(machines.ContainsKey("BLDA1-0"));
            // The only image recorded for environment A is BLDA1's disk in A's folder.
            Assert.Equal($"[datastore1] {folderA}/BLDA1-0.vmdk", (string)(await AmServer.Json(await client.GetAsync($"/api/imagemanagement/images/{a}")))
                .SelectMany(r => r["images"]).Single()["imagePath"]);
            Assert.True((bool)machines["BLDA2-0"]["IsTemplate"]);
            Assert.Equal("PoweredOff", (string)machines["BLDB-0"]["PowerState"]);
            // BLDB-0 is left powered off with its disk in B's image folder.
            Assert.Equal("[datastore1] images-buildsb/BLDB-0.vmdk", (string)machines["BLDB-0"]["Disks"][0]);
            Assert.True(machines.ContainsKey("EXIST") && machines.ContainsKey("BLDC-0"));
            // The new machine gets a folder in the fixture's computers folder, named after the
            // machine and the domain.
            Assert.Contains(_server.ComputersFolder + "/BLDB-0.amlab.local", Directory.GetDirectories(_server.ComputersFolder));
            Assert.Contains(updates, u => u.GetProperty("taskId").GetString() == stored && u.GetProperty("state").GetInt32() == 2);
            Assert.Contains(updates, u => u.GetProperty("taskId").GetString() == template && u.GetProperty("state").GetInt32() == 2);
            await hub.DisposeAsync();
        }

        [Fact]
        public async Task BuildTasksFailQueueAreCancelledAndRemoved()
        {
            var (client, env, _) = await NewEnvironment("Tasks");
            var recipe = await BuildRecipe(client, env, "TSK", 0);
            // The disk does not exist, so the build fails at the copy step.
            var failed = await Deploy(client, env, recipe, "missing.vmdk");
            await Task.Delay(3000);
            var failure = (await Tasks(client, env)).Single();
            Assert.Equal(3, (int)failure["state"]);
            Assert.Contains("missing.vmdk was not found", (string)failure["tasks"]["copyVirtualDisk"]["details"]);

            var hub = Hub("progressHub");
            var results = new ConcurrentQueue<string>();
            hub.On<string>("OnCompleted", results.Enqueue);
            await hub.StartAsync();
            // Three builds of the same recipe start; after clearing, one task has state 0 and two
            // state 1.
            var running = new[] { await Deploy(client, env, recipe), await Deploy(client, env, recipe) };
            var queued = await Deploy(client, env, recipe);
            await Task.Delay(3000);
            (await client.DeleteAsync($"/api/imagemanagement/tasks/{env}")).EnsureSuccessStatusCode();
            Assert.Equal(new[] { 0, 1, 1 }, (await Tasks(client, env)).Select(t => (int)t["state"]).OrderBy(s => s));
            foreach (var task in running.Append(queued))
            {
                // The task is registered on the progress hub before it is cancelled, so any
                // completion message for it would reach results.
                await hub.InvokeAsync("RegisterTask", task);
                (await client.DeleteAsync($"/api/imagemanagement/tasks/{env}/{task}")).EnsureSuccessStatusCode();
            }

            await Task.Delay(3000);
            Assert.Empty(await Tasks(client, env));
            // Two TSK machines remain in the inventory after every task is cancelled.
            Assert.Equal(2, Inventory["Machines"].Count(m => ((string)m["Name"]).StartsWith("TSK-")));
            Assert.Empty(results); // a cancelled build is not completed as failed

            var completed = new TaskCompletionSource<string>();
            // A second handler is added; results keeps receiving messages, but the test now reads
            // the first one through completed.
            hub.On<string>("OnCompleted", r => completed.TrySetResult(r));
            var taskId = Guid.NewGuid().ToString();
            await hub.InvokeAsync("RegisterTask", taskId);
            (await client.PostAsync($"/api/imagemanagement/create/{env}/{Guid.NewGuid()}/{Guid.NewGuid()}/{taskId}", null)).EnsureSuccessStatusCode();
            // The completion message is JSON whose ResultType must be 4 within 10 s.
            Assert.Equal(4, (int)JObject.Parse(await completed.Task.WaitAsync(TimeSpan.FromSeconds(10)))["ResultType"]);
            await hub.DisposeAsync();
        }
    }
}
