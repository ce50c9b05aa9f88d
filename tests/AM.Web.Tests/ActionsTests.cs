/*
 * Drives the server's computer actions end to end. Each test creates an environment with an Office
 * collection, a service account in its ActiveDirectory plugin and one saved computer per host
 * name, then calls /api/actions and /api/data routes. Remote actions are followed through the
 * progress hub: Execute joins a fresh subscriber group, posts one action id per computer and polls
 * the notifications until each id has a non-Running status or the wait runs out. Only host names
 * given a folder by Known answer remote calls, so leaving Known out gives an unreachable computer.
 * Maintenance, error and tracking files are written first and then read back through the dashboard
 * routes.
 */
using System.Collections.Concurrent;
using System.Management.Automation.Runspaces;
using System.Net;
using AM.Data.WellKnown;
using AutomationMachine.Data.Domain.Models;
using Credentials = AutomationMachine.Data.Types.Credentials;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AM.Web.Tests
{
    [Collection("server")]
    public class ActionsTests
    {
        private readonly AmServer _server;

        public ActionsTests(AmServer server)
        {
            _server = server;
        }

        /// <summary>
        /// An environment whose collection has a service account, with a computer per host name; the stand-in knows
        /// the computers that are given a folder.
        /// </summary>
        private async Task<(HttpClient Client, Guid EnvironmentId, Guid CollectionId, Guid[] ComputerIds)> Computers(string name, params string[] hostNames)
        {
            var client = await _server.Client();
            // The environment is created under the first tenant. Its id keys the action requests
            // and the dashboard routes used by the tests.
            var environmentId = (Guid)(await AmServer.CreateEnvironment(client, name, await AmServer.FirstTenant(client)))["id"];
            var collection = AmCollection.NewCollection(environmentId);
            collection.Name = "Office";
            collection.Save();
            // Sets the plugin's service account variable to a credentials value and saves the
            // plugin before any computer is saved.
            var plugin = AmPlugin.GetPlugin(WellKnown.Plugins.ActiveDirectory.Id, environmentId);
            plugin.GlobalVariables.GetItem(WellKnown.Plugins.ActiveDirectory.ServiceAccountVariable.Id).Value = new Credentials(@"AMLAB\am-service", "Service-Pass1");
            plugin.Save();
            // One computer is saved per host name in the Office collection. Ids come back in
            // host-name order, so computers[i] belongs to hostNames[i].
            var computerIds = hostNames.Select(hostName =>
            {
                var computer = AmComputer.NewAmComputer(environmentId);
                computer.Name = hostName;
                computer.CollectionId = collection.Id;
                computer.Save();
                return computer.Id;
            }).ToArray();
            return (client, environmentId, collection.Id, computerIds);
        }

        private string Known(string hostName)
        {
            // Creates the host's folder under the fixture's computers folder, or keeps it if it
            // already exists, and returns its full path. Remote calls to that host name run
            // against this folder, which the tests then read and write.
            return Directory.CreateDirectory(Path.Combine(_server.ComputersFolder, hostName)).FullName;
        }

        /// <summary>
        /// Runs an action on the computers for a subscriber of the progress hub, and gives how it ended on each.
        /// </summary>
        private async Task<string[]> Execute(HttpClient client, Guid environmentId, string actionName, Guid[] computerIds, ConcurrentQueue<JObject> notifications = null)
        {
            // A caller that wants to inspect the messages passes its own queue. Otherwise a local
            // queue is still needed to detect when each action ends.
            notifications ??= new ConcurrentQueue<JObject>();
            // The hub connection goes through the in-memory test server's handler rather than a
            // network socket.
            var hub = new HubConnectionBuilder()
                .WithUrl(_server.Server.BaseAddress + "progressHub", o => o.HttpMessageHandlerFactory = _ => _server.Server.CreateHandler())
                .Build();
            hub.On<string>("SendNotification", n => notifications.Enqueue(JObject.Parse(n)));
            await hub.StartAsync();
            var subscriberId = Guid.NewGuid().ToString();
            // The group is joined before the actions are posted, and the same id is sent as
            // subscriberId in the request body.
            await hub.InvokeAsync("RegisterGroup", subscriberId);

            // Each computer gets its own action id, so the returned statuses follow the order of
            // computerIds.
            var actionIds = computerIds.Select(_ => Guid.NewGuid()).ToArray();
            var computerActions = computerIds.Select((computerId, i) => new { computerId, actionId = actionIds[i] });
            var response = await client.PostAsync("/api/actions/execute", AmServer.Body(new { environmentId, subscriberId, actionName, computerActions }));
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            // An action has ended at the first notification for its id whose Status is anything
            // but Running, such as Completed or Failed.
            Func<Guid, JObject> end = id => notifications.FirstOrDefault(n => (Guid)n["ActionId"] == id && (string)n["Status"] != "Running");
            // Polls at most 100 times, 100 ms apart, for about ten seconds in all. An action still
            // running after that yields null in the result rather than failing here.
            for (var i = 0; i < 100 && actionIds.Any(id => end(id) == null); i++)
            {
                await Task.Delay(100);
            }

            // The hub is disposed before the statuses are read, and the queue keeps every message
            // received up to that point.
            await hub.DisposeAsync();
            return actionIds.Select(id => (string)end(id)?["Status"]).ToArray();
        }

        /// <summary>
        /// The sessions on a computer that are still open in this process.
        /// </summary>
        private static int OpenSessions(string hostName)
        {
            // Get-Runspace lists the runspaces of the whole process, including any the server
            // opened for remote calls.
            using var powerShell = System.Management.Automation.PowerShell.Create().AddCommand("Get-Runspace");
            // A runspace counts only while it is Opened and its initial session state has an
            // AMComputerName variable equal to the host name. The null-conditional compared with
            // true skips runspaces that have no initial session state.
            return powerShell.Invoke<Runspace>().Count(r => r.RunspaceStateInfo.State == RunspaceState.Opened
                && r.InitialSessionState?.Variables["AMComputerName"].Any(v => (string)v.Value == hostName) == true);
        }

        [Fact]
        public async Task RemoteActionsRunOnTheComputersAndTheSubscriberIsNotified()
        {
            // Both computers are given folders by Known before any action runs, so both can be
            // reached.
            var (client, environmentId, _, computers) = await Computers("Remote", "pc-a", "pc-b");
            var folders = new[] { Known("pc-a"), Known("pc-b") };
            var notifications = new ConcurrentQueue<JObject>();

            Assert.Equal(new[] { "Completed", "Completed" }, await Execute(client, environmentId, "initialize-am", computers, notifications));
            Assert.Contains(notifications, n => (string)n["Message"] == $"Automation Machine is initialized on pc-b for environment {environmentId}");
            // initialize-am leaves a restart line in the computer's AM.log, read here from pc-b's
            // folder.
            Assert.Contains("Restarting the computer", File.ReadAllText(Path.Combine(folders[1], "AM.log")));
            Assert.Equal(new[] { "Completed", "Completed" }, await Execute(client, environmentId, "initialize-am-no-reboot", computers));
            // Initialized.json is read after the no-reboot run, and it holds Reboot false and this
            // environment's id.
            var initialized = JObject.Parse(File.ReadAllText(Path.Combine(folders[0], "Initialized.json")));
            Assert.False((bool)initialized["Reboot"]);
            Assert.Equal(environmentId.ToString(), (string)initialized["EnvironmentId"]);

            Assert.Equal(new[] { "Completed", "Completed" }, await Execute(client, environmentId, "test-machine", computers));
            Assert.Equal(new[] { "Completed", "Completed" }, await Execute(client, environmentId, "track-data", computers));
        }

        [Fact]
        public async Task AnUnknownActionOrComputerIsReportedAndAnUnreachableComputerFails()
        {
            // pc-gone never gets a folder, so remote calls to it cannot connect.
            var (client, environmentId, _, computers) = await Computers("Unreachable", "pc-gone");
            var notifications = new ConcurrentQueue<JObject>();

            Assert.Equal(new[] { "Failed" }, await Execute(client, environmentId, "test-machine", computers, notifications));
            // The failure notification names the host that could not be reached.
            Assert.Contains(notifications, n => ((string)n["Message"]).Contains("Connecting to remote server pc-gone failed"));

            var unknownAction = await client.PostAsync("/api/actions/execute", AmServer.Body(new
            {
                environmentId, subscriberId = "tests", actionName = "format-disk", computerActions = new[] { new { computerId = computers[0], actionId = Guid.NewGuid() } }
            }));
            // The unknown action name is echoed in the response body; the status code is not
            // checked.
            Assert.Contains("format-disk", await unknownAction.Content.ReadAsStringAsync());
            var unknownComputer = await client.PostAsync("/api/actions/execute", AmServer.Body(new
            {
                environmentId, subscriberId = "tests", actionName = "test-machine", computerActions = new[] { new { computerId = Guid.NewGuid(), actionId = Guid.NewGuid() } }
            }));
            // A computer id that was never saved makes the request fail with 500 and a "not found"
            // message.
            Assert.Equal(HttpStatusCode.InternalServerError, unknownComputer.StatusCode);
            Assert.Contains("not found", await unknownComputer.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task TheMaintenanceOfEachComputersCollectionIsReset()
        {
            var (client, environmentId, collectionId, computers) = await Computers("Maintenance", "pc-m1", "pc-m2");
            // Maintenance files are named by computer id under the collection's maintenance folder
            // in the central path.
            var maintenance = Directory.CreateDirectory(Path.Combine(_server.CentralPath, environmentId.ToString(), "monitoring", "collections", collectionId.ToString(), "maintenance"));
            foreach (var computerId in computers)
            {
                File.WriteAllText(Path.Combine(maintenance.FullName, computerId + ".xml"), "<MaintenanceStatus><Status>In maintenance</Status></MaintenanceStatus>");
            }

            var dashboard = $"/api/data/environments/{environmentId}/computers";
            Assert.All(await AmServer.Json(await client.GetAsync(dashboard)), c => Assert.Equal("In maintenance", (string)c["maintenanceStatus"]));
            var reset = await client.PostAsync("/api/actions/reset-maintenance", AmServer.Body(computers.Select(computerId => new { environmentId, computerId })));
            Assert.Equal(HttpStatusCode.OK, reset.StatusCode);
            // After reset-maintenance the status is an empty string, not a missing value, for
            // every computer.
            Assert.All(await AmServer.Json(await client.GetAsync(dashboard)), c => Assert.Equal("", (string)c["maintenanceStatus"]));
        }

        [Fact]
        public async Task TheErrorsOfEachComputerAreCleared()
        {
            var (client, environmentId, _, computers) = await Computers("Errors", "pc-e1", "pc-e2");
            foreach (var computerId in computers)
            {
                // Writes one error file for each computer under its own errors folder, and the
                // dashboard then shows 1 error for each.
                var errors = Directory.CreateDirectory(Path.Combine(_server.CentralPath, environmentId.ToString(), "monitoring", "systems", computerId.ToString(), "errors"));
                File.WriteAllText(Path.Combine(errors.FullName, "1.xml"), "<Error />");
            }

            var dashboard = $"/api/data/environments/{environmentId}/computers";
            Assert.All(await AmServer.Json(await client.GetAsync(dashboard)), c => Assert.Equal(1, (int)c["errors"]));
            var clear = await client.PostAsync("/api/actions/clear-errors", AmServer.Body(computers.Select(computerId => new { environmentId, computerId })));
            Assert.Equal(HttpStatusCode.OK, clear.StatusCode);
            // clear-errors brings every computer's count to 0.
            Assert.All(await AmServer.Json(await client.GetAsync(dashboard)), c => Assert.Equal(0, (int)c["errors"]));
        }

        [Fact]
        public async Task AnRdpFileConnectsToTheComputersHostName()
        {
            var (client, environmentId, _, computers) = await Computers("Rdp", "pc-rdp.amlab.local");
            var rdp = await client.GetStringAsync($"/api/actions/download-rdp/environment/{environmentId}/computer/{computers[0]}");
            // The RDP file's full address is the computer name as saved, here a fully qualified
            // one, followed by CRLF.
            Assert.Contains("full address:s:pc-rdp.amlab.local\r\n", rdp);
        }

        [Fact]
        public async Task WhatAmRanOnAComputerIsReadAndPartlyReset()
        {
            var (client, environmentId, _, computers) = await Computers("Tracking", "pc-tracked", "pc-off");
            // Writes two packages to the tracked computer's folder. p1 has one completed action
            // set with actions a1 and a2; p2 has no action sets.
            File.WriteAllText(Path.Combine(Known("pc-tracked"), "Tracking.json"), @"[
                { ""Id"": ""p1"", ""Name"": ""7-Zip"", ""Category"": ""Tools"", ""ActionSets"": [ { ""Id"": ""s1"", ""Name"": ""Install"", ""Completed"": true,
                  ""Actions"": [ { ""Id"": ""a1"", ""Name"": ""Copy"", ""Completed"": true }, { ""Id"": ""a2"", ""Name"": ""Run setup"", ""Completed"": true } ] } ] },
                { ""Id"": ""p2"", ""Name"": ""Notepad"", ""Category"": ""Tools"", ""ActionSets"": [] } ]");
            var route = $"/api/data/environments/{environmentId}/computers/{computers[0]}/tracking-data";

            var tracked = await AmServer.Json(await client.GetAsync(route));
            Assert.Equal(new[] { "7-Zip", "Notepad" }, tracked.Select(p => (string)p["name"]));
            Assert.True((bool)tracked[0]["actionSets"][0]["completed"]);
            Assert.Equal(2, tracked[0]["actionSets"][0]["actions"].Count());

            // Resetting package p2 and action a2 removes p2 from the list and a2 from its set, and
            // the set is then no longer completed.
            var reset = await client.PostAsync(route + "/reset", AmServer.Body(new { packageIds = new[] { "p2" }, actionIds = new[] { "a2" } }));
            Assert.Equal(HttpStatusCode.OK, reset.StatusCode);
            var actionSet = Assert.Single(await AmServer.Json(await client.GetAsync(route)))["actionSets"][0];
            Assert.False((bool)actionSet["completed"]);
            Assert.Equal("a1", (string)Assert.Single(actionSet["actions"])["id"]);
            // The remote calls made by the read and the reset leave no runspace open for
            // pc-tracked.
            Assert.Equal(0, OpenSessions("pc-tracked"));

            // pc-off has no folder, so reading its tracking data puts the connection failure in
            // the response body.
            var unreachable = await client.GetAsync($"/api/data/environments/{environmentId}/computers/{computers[1]}/tracking-data");
            Assert.Contains("Connecting to remote server pc-off failed", await unreachable.Content.ReadAsStringAsync());
        }
    }
}
