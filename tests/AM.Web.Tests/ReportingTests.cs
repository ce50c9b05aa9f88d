/*
 * Integration tests for the usage reporting, application usage, housekeeping, metrics and log
 * endpoints, all run against one shared AmServer. Each test builds its own tenant, environment and
 * computer through the repositories, so the data of different tests stays apart by environment id.
 * An agent client is signed in for that computer with a bearer token and uploads raw sessions or
 * application uses. The summary job is then run in-process through dependency injection before any
 * report is queried with the admin client. Where the server works in the background, a test polls
 * the file system or a SQLite database for up to about five seconds.
 */
using AM.Data.WellKnown;
using System.Net;
using System.Net.Http.Headers;
using AM.Web.Services.Reporting;
using AM.Web.Services.Reporting.Summary;
using AutomationMachine.Data;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Models.Environment;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Logging;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AM.Web.Tests
{
    /// <summary>
    /// xUnit supplies the AmServer instance through the "server" collection, so these tests share
    /// one server and do not run in parallel with other tests of that collection.
    /// </summary>
    [Collection("server")]
    public class ReportingTests
    {
        /// <summary>
        /// Computed once when the class is first used, so every test and every expected date uses
        /// the same local midnight, even if the run crosses midnight.
        /// </summary>
        private static readonly DateTime Today = DateTime.Now.Date;
        private readonly AmServer _server;

        public ReportingTests(AmServer server)
        {
            _server = server;
        }

        /// <summary>
        /// A tenant of its own with one environment, whose computer is this one.
        /// </summary>
        private async Task<(Guid Environment, Guid Computer, HttpClient Admin)> NewEnvironment(string computerName = "localhost")
        {
            // The client from _server.Client() is the caller that the tests use for queries and
            // settings; the agent gets its own client from Agent.
            var admin = await _server.Client();
            var dtap = AmRepository.GetDtapRepository();
            // A fresh tenant per call, named with its own id, keeps the name unique across tests
            // that share the server.
            var tenant = AmDtapChain.NewAmDtapChain();
            tenant.Name = "Tenant " + tenant.Id;
            dtap.AddDtapChain(tenant);
            var environment = new AmEnvironment { Id = Guid.NewGuid(), Name = "Reporting", Prefix = "REP", Type = EnvironmentType.Production };
            // The environment is linked to the new tenant before it is stored in the DTAP
            // repository.
            environment.SetParent(tenant);
            dtap.AddEnvironment(environment);
            // The computer name matters to agent sign-in. With the default "localhost" the sign-in
            // in the other tests succeeds, while OnlyAComputerCallingFromItsOwnAddressReportsUsage
            // expects 401 for a name that cannot be the caller's.
            var computer = new AmComputer { Id = Guid.NewGuid(), Name = computerName, EnvironmentId = environment.Id };
            AmRepository.GetDataManagerRepository(environment.Id).AddComputer(computer);
            return (environment.Id, computer.Id, admin);
        }

        /// <summary>
        /// Uses a new client without credentials and returns the raw response, so callers can
        /// assert on the status instead of failing at once.
        /// </summary>
        private async Task<HttpResponseMessage> SignInAgent(Guid environment, Guid computer)
        {
            return await _server.CreateClient().PostAsync("/account/authenticate/reporting",
                AmServer.Body(new { environmentId = environment, computerId = computer }));
        }

        private async Task<HttpClient> Agent(Guid environment, Guid computer)
        {
            var response = await SignInAgent(environment, computer);
            // Throws on a failed sign-in, so a test stops here rather than failing later on an
            // upload.
            response.EnsureSuccessStatusCode();
            var client = _server.CreateClient();
            // The "token" property of the sign-in response becomes the bearer token on every
            // request of this client.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)(await AmServer.Json(response))["token"]);
            return client;
        }

        /// <summary>
        /// Timestamps are sent as ticks. The SID is built from the user name, so "alice" and "bob"
        /// get different SIDs. The computer name and collection id are fixed.
        /// </summary>
        private static object Session(Guid environment, Guid computer, string user, DateTime logon, DateTime logoff)
        {
            return new
            {
                userSID = "S-1-5-21-" + user, userName = user, logonTimeStamp = logon.Ticks, logoffTimeStamp = logoff.Ticks,
                computerID = computer.ToString(), computerName = "localhost", environmentID = environment.ToString(), collectionID = "c"
            };
        }

        /// <summary>
        /// processName is the part after the last backslash, e.g. C:\Office\WINWORD.EXE gives
        /// WINWORD.EXE. processId is the hour of start, e.g. 9 for a 09:00 use.
        /// </summary>
        private static object Use(string user, string path, DateTime start)
        {
            return new { userName = user, processPath = path, processName = path.Split('\\').Last(), startTime = start, processId = start.Hour };
        }

        /// <summary>
        /// Awaited, so raw data uploaded before this call is summarised before the reports are
        /// read.
        /// </summary>
        private async Task BuildSummaries()
        {
            await _server.Services.GetRequiredService<ISummaryReportMaintenanceService>().StartSummaryReportJob(CancellationToken.None);
        }

        /// <summary>
        /// Asks for the three days from Today-2 to Today and maps each returned "date" label to its
        /// count. ToDictionary throws if the API returns the same label twice.
        /// </summary>
        private static async Task<Dictionary<string, int>> Counts(HttpClient client, string report, Guid environment, string timeFrame)
        {
            var response = await client.PostAsync("/api/UsageReportingApi/" + report, AmServer.Body(new
            {
                environmentIds = new[] { environment.ToString() }, dateFrom = Today.AddDays(-2), dateTo = Today, timeFrame
            }));
            // "concurentUsers" is the property name the reporting API returns, for both the
            // concurrent and the unique reports.
            return (await AmServer.Json(response))["concurentUsers"].ToDictionary(i => (string)i["date"], i => (int)i["count"]);
        }

        [Fact]
        public async Task AnAgentsLogonSessionsBecomeTheUsersPerDayAndPerMonth()
        {
            var (environment, computer, admin) = await NewEnvironment();
            var agent = await Agent(environment, computer);
            var yesterday = Today.AddDays(-1);
            // Alice 09:00–17:00 and bob 10:00–11:00 yesterday. Carol runs from 22:00 the day
            // before yesterday to 10:30 yesterday, so she counts on both days. All three overlap
            // between 10:00 and 10:30.
            var sessions = new[]
            {
                Session(environment, computer, "alice", yesterday.AddHours(9), yesterday.AddHours(17)),
                Session(environment, computer, "bob", yesterday.AddHours(10), yesterday.AddHours(11)),
                Session(environment, computer, "carol", yesterday.AddHours(-2), yesterday.AddHours(10.5))
            };
            // The sendsession route answers with a JSON boolean, true when the sessions were
            // accepted.
            Assert.True((bool)await AmServer.Json(await agent.PostAsync("/api/UsageReportingApi/sendsession", AmServer.Body(sessions))));

            await BuildSummaries();

            var day = "yyyy-MM-dd";
            // Day labels use yyyy-MM-dd. The day before yesterday has only carol (1). Yesterday
            // has 3 concurrent users during the 10:00–10:30 overlap and 3 distinct users.
            var concurrent = await Counts(admin, "concurrent", environment, "perday");
            Assert.Equal(1, concurrent[yesterday.AddDays(-1).ToString(day)]);
            Assert.Equal(3, concurrent[yesterday.ToString(day)]);
            var unique = await Counts(admin, "unique", environment, "perday");
            Assert.Equal(1, unique[yesterday.AddDays(-1).ToString(day)]);
            Assert.Equal(3, unique[yesterday.ToString(day)]);
            // The month label is that of yesterday. It holds alice, bob and carol, 3 in both
            // reports, whether or not the day before yesterday falls in the same month.
            Assert.Equal(3, (await Counts(admin, "concurrent", environment, "permonth"))[yesterday.ToString("yyyy-MM")]);
            Assert.Equal(3, (await Counts(admin, "unique", environment, "permonth"))[yesterday.ToString("yyyy-MM")]);
        }

        [Fact]
        public async Task ADayWithoutUsersAddsNoUserToItsMonth()
        {
            var (environment, computer, admin) = await NewEnvironment();
            var agent = await Agent(environment, computer);
            await agent.PostAsync("/api/UsageReportingApi/sendsession", AmServer.Body(new[]
            {
                Session(environment, computer, "alice", Today.AddDays(-3).AddHours(9), Today.AddDays(-3).AddHours(10)),
                Session(environment, computer, "bob", Today.AddDays(-1), Today.AddDays(-1).AddHours(1)) // from midnight: the day before has none
            }));

            await BuildSummaries();

            var unique = await AmServer.Json(await admin.PostAsync("/api/UsageReportingApi/unique", AmServer.Body(new
            {
                environmentIds = new[] { environment.ToString() }, dateFrom = Today.AddDays(-3), dateTo = Today, timeFrame = "permonth"
            })));
            // Summing over all returned months gives one for alice and one for bob, so the total
            // is 2 whether the range covers one month or two.
            Assert.Equal(2, unique["concurentUsers"].Sum(i => (int)i["count"]));
        }

        [Fact]
        public async Task AnAgentsApplicationUseBecomesAReportWithItsTendency()
        {
            var (environment, computer, admin) = await NewEnvironment();
            var agent = await Agent(environment, computer);
            const string word = @"C:\Office\WINWORD.EXE", notepad = @"C:\Windows\notepad.exe";
            // Reported range Today-2..Today: WINWORD has alice -2, alice -1 and bob -1; notepad
            // has alice -1. The days -3 and -4 lie only before the range: WINWORD once (carol),
            // notepad three times (carol).
            var uses = new[]
            {
                Use("alice", word, Today.AddDays(-1).AddHours(9)), Use("bob", word, Today.AddDays(-1).AddHours(10)),
                Use("alice", word, Today.AddDays(-2).AddHours(9)), Use("alice", notepad, Today.AddDays(-1).AddHours(11)),
                Use("carol", word, Today.AddDays(-3).AddHours(9)), Use("carol", notepad, Today.AddDays(-3).AddHours(8)),
                Use("carol", notepad, Today.AddDays(-4).AddHours(8)), Use("carol", notepad, Today.AddDays(-4).AddHours(9))
            };
            var upload = await agent.PostAsync("/api/appusage/sendApplicationUsageReports",
                AmServer.Body(new { environmentId = environment, applicationUsages = uses }));
            Assert.Equal(HttpStatusCode.OK, upload.StatusCode);

            await BuildSummaries();

            var report = await AmServer.Json(await admin.PostAsync("/api/appusage/report", AmServer.Body(new
            {
                environmentIds = new[] { environment.ToString() }, dateFrom = Today.AddDays(-2), dateTo = Today
            })));
            var usages = report["usages"];
            // Both executables appear, named by processName.
            Assert.Equal(new[] { "WINWORD.EXE", "notepad.exe" }, usages.Select(u => (string)u["executableName"]));
            // WINWORD: 3 uses by 2 users. The tendency 2 matches 3 uses in the range minus the 1
            // use on days -4..-3.
            Assert.Equal(new[] { 3, 2, 2 }, new[] { (int)usages[0]["numberOfUse"], (int)usages[0]["numberOfUsers"], (int)usages[0]["tendency"] });
            // One point per day with data: day -2 has 1 use, day -1 has 2.
            Assert.Equal(new[] { 1, 2 }, usages[0]["chartData"]["points"].Select(p => (int)p["y"]));
            // Notepad: 1 use by 1 user. The tendency -2 matches 1 use in the range minus the 3
            // uses on days -4..-3.
            Assert.Equal(new[] { 1, 1, -2 }, new[] { (int)usages[1]["numberOfUse"], (int)usages[1]["numberOfUsers"], (int)usages[1]["tendency"] });
            // minDate is the earliest stored use of the environment, day -4, even though that day
            // lies outside the requested range.
            Assert.Equal(Today.AddDays(-4), (DateTime)report["minDate"]);

            // No use falls between 20:00 yesterday and 04:00 today. The expected point of 2 can
            // only be yesterday's two WINWORD uses taken as a whole day, so the range is counted
            // in whole days.
            var night = await AmServer.Json(await admin.PostAsync("/api/appusage/report", AmServer.Body(new
            {
                environmentIds = new[] { environment.ToString() }, dateFrom = Today.AddHours(-4), dateTo = Today.AddHours(4)
            })));
            Assert.Equal(new[] { 2 }, night["usages"][0]["chartData"]["points"].Select(p => (int)p["y"]));

            var longer = await AmServer.Json(await admin.PostAsync("/api/appusage/report", AmServer.Body(new
            {
                environmentIds = new[] { environment.ToString() }, dateFrom = Today.AddDays(-45), dateTo = Today
            })));
            // Over 45 days the chart may group points differently, but for each application the
            // points must still add up to its numberOfUse, e.g. 4 for WINWORD.
            Assert.All(longer["usages"], u => Assert.Equal((int)u["numberOfUse"], u["chartData"]["points"].Sum(p => (int)p["y"])));
        }

        [Fact]
        public async Task AnEnvironmentSyncedToATenantWithoutUsageKeepsItsUsageThere()
        {
            var (environment, computer, admin) = await NewEnvironment();
            var agent = await Agent(environment, computer);
            // Each call uploads one use by alice at 09:00 the given number of days ago and returns
            // only the status code.
            async Task<HttpStatusCode> Upload(string path, int daysAgo) => (await agent.PostAsync("/api/appusage/sendApplicationUsageReports",
                AmServer.Body(new { environmentId = environment, applicationUsages = new[] { Use("alice", path, Today.AddDays(-daysAgo).AddHours(9)) } }))).StatusCode;
            Assert.Equal(HttpStatusCode.OK, await Upload(@"C:\Office\WINWORD.EXE", 2));
            var tenant = AmDtapChain.NewAmDtapChain();
            tenant.Name = "Tenant " + tenant.Id;
            AmRepository.GetDtapRepository().AddDtapChain(tenant);

            // Moves the environment to a tenant that has no usage data yet. The sync is carried
            // out in the background, hence the polling below.
            await _server.CreateClient().PostAsync("/api/dataportal/sync", AmServer.Body(new[] { new { dtapId = tenant.Id, environmentId = environment } }));
            // The tenant id is written into the SQL text, while the environment id is bound to
            // $environment by Rows.
            var moved = $"select count(*) from Environments where Id = $environment and DtapId = '{tenant.Id}'";
            // Waits up to 50 × 100 ms for the move to show in ApplicationUsage.db. The loop ends
            // after that time either way, and the assertions below decide the outcome.
            for (var i = 0; i < 50 && Rows("ApplicationUsage.db", moved, environment) == 0; i++)
            {
                await Task.Delay(100);
            }

            // Uploaded after the move, so the report must hold the use from before the move
            // (WINWORD) and the one after it (notepad).
            Assert.Equal(HttpStatusCode.OK, await Upload(@"C:\Windows\notepad.exe", 1));
            await BuildSummaries();
            var report = await AmServer.Json(await admin.PostAsync("/api/appusage/report", AmServer.Body(new
            {
                environmentIds = new[] { environment.ToString() }, dateFrom = Today.AddDays(-3), dateTo = Today
            })));
            // Ordinal order puts uppercase before lowercase ('W' before 'n'), so WINWORD.EXE comes
            // first.
            Assert.Equal(new[] { "WINWORD.EXE", "notepad.exe" }, report["usages"].Select(u => (string)u["executableName"]).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public async Task OnlyAComputerCallingFromItsOwnAddressReportsUsage()
        {
            // A host name under the reserved .invalid domain cannot resolve to the address the
            // test calls from.
            var (environment, computer, admin) = await NewEnvironment("no-such-computer.invalid");

            // The agent sign-in is refused for that computer.
            Assert.Equal(HttpStatusCode.Unauthorized, (await SignInAgent(environment, computer)).StatusCode);
            var sessions = new[] { Session(environment, computer, "alice", Today.AddHours(-2), Today.AddHours(-1)) };
            // The admin client's credentials are rejected with 403 on the agent upload route.
            Assert.Equal(HttpStatusCode.Forbidden, (await admin.PostAsync("/api/UsageReportingApi/sendsession", AmServer.Body(sessions))).StatusCode);
        }

        /// <summary>
        /// Opens the server-side SQLite file by its database name on each call and binds the
        /// environment id as its string form to $environment. SQLite returns count(*) as a 64-bit
        /// integer, hence the cast to long.
        /// </summary>
        private long Rows(string database, string query, Guid environment)
        {
            using var connection = new SqliteConnection("Data Source=" + DataFilePath.GetServersidePathToDb(database));
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = query;
            command.Parameters.AddWithValue("$environment", environment.ToString());
            return (long)command.ExecuteScalar();
        }

        [Fact]
        public async Task TheCleanUpsDeleteTheSummarisedRawDataOlderThanTheDaysToKeep()
        {
            var (environment, computer, admin) = await NewEnvironment();
            var agent = await Agent(environment, computer);
            var old = Today.AddDays(-10).AddHours(9);
            var recent = Today.AddDays(-1).AddHours(9);
            // One session and one application use 10 days ago, and one of each yesterday, all for
            // alice.
            await agent.PostAsync("/api/UsageReportingApi/sendsession", AmServer.Body(new[]
            {
                Session(environment, computer, "alice", old, old.AddHours(1)), Session(environment, computer, "alice", recent, recent.AddHours(1))
            }));
            await agent.PostAsync("/api/appusage/sendApplicationUsageReports", AmServer.Body(new
            {
                environmentId = environment, applicationUsages = new[] { Use("alice", @"C:\x.exe", old), Use("alice", @"C:\x.exe", recent) }
            }));
            const string sessions = "select count(*) from UsageReportingSession s join UsageReportingComputer c on s.ComputerId = c.ComputerId where c.EnvironmentId = $environment";
            const string uses = "select count(*) from Applications a join Users u on a.UserEntryId = u.EntryId where u.EnvironmentId = $environment";

            // Before summaries exist, a cleanup with 5 days to keep must delete nothing: the
            // 10-day-old rows are not yet summarised.
            await _server.Services.GetRequiredService<IRawUserReportDataHouseKeepingService>().StartCleanupJob(5, CancellationToken.None);
            await _server.Services.GetRequiredService<IRawAppReportDataHouseKeepingService>().StartCleanupJob(5, CancellationToken.None);
            // Both raw rows remain in each database.
            Assert.Equal(2, Rows("UsageReporting.db", sessions, environment));
            Assert.Equal(2, Rows("ApplicationUsage.db", uses, environment));

            // Once summarised, the same cleanup removes the 10-day-old rows and keeps yesterday's.
            await BuildSummaries();
            await _server.Services.GetRequiredService<IRawUserReportDataHouseKeepingService>().StartCleanupJob(5, CancellationToken.None);
            await _server.Services.GetRequiredService<IRawAppReportDataHouseKeepingService>().StartCleanupJob(5, CancellationToken.None);
            // Only yesterday's session and use are left.
            Assert.Equal(1, Rows("UsageReporting.db", sessions, environment));
            Assert.Equal(1, Rows("ApplicationUsage.db", uses, environment));
            var unique = await AmServer.Json(await admin.PostAsync("/api/UsageReportingApi/unique", AmServer.Body(new
            {
                environmentIds = new[] { environment.ToString() }, dateFrom = Today.AddDays(-10), dateTo = Today, timeFrame = "perday"
            })));
            // The deleted day still counts through its summary: alice on day -10 plus alice on day
            // -1 gives 2.
            Assert.Equal(2, unique["concurentUsers"].Sum(i => (int)i["count"]));
        }

        [Fact]
        public async Task HousekeepingSettingsAreKeptAndOldLogFilesDeletedAtOnce()
        {
            var (environment, computer, admin) = await NewEnvironment();
            // The log files of this computer live under
            // CentralPath/<environment>/logging/systems/<computer>.
            var logs = Path.Combine(_server.CentralPath, environment.ToString(), "logging", "systems", computer.ToString());
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(logs, "old.log"), "old");
            // Forty days old, beyond the 30 days to keep; new.log keeps its current write time.
            File.SetLastWriteTime(Path.Combine(logs, "old.log"), DateTime.Now.AddDays(-40));
            File.WriteAllText(Path.Combine(logs, "new.log"), "new");
            var settings = new JObject
            {
                ["daysToKeepRawAppReportData"] = 60, ["daysToKeepRawUserReportData"] = -1, ["daysToKeepLogFiles"] = 30,
                ["logFilesMaintenenseServiceIsRunning"] = true, ["rawAppDataServiceIsRunning"] = true, ["rawUserDataServiceIsRunning"] = false
            };

            // A negative days-to-keep value is refused with a 500 whose message contains
            // "negative".
            var refused = await admin.PostAsync("/api/datahousekeeping", AmServer.Body(settings));
            Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
            Assert.Contains("negative", (string)(await AmServer.Json(refused))["message"]);
            // The refused save deleted no log file.
            Assert.True(File.Exists(Path.Combine(logs, "old.log")));

            settings["daysToKeepRawUserReportData"] = 90;
            Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/api/datahousekeeping", AmServer.Body(settings))).StatusCode);
            // GET returns exactly the saved settings, with the property names as the API spells
            // them.
            Assert.True(JToken.DeepEquals(settings, await AmServer.Json(await admin.GetAsync("/api/datahousekeeping"))));
            // Deletion happens without waiting for a schedule; the test polls up to 50 × 100 ms
            // for it.
            for (var i = 0; i < 50 && File.Exists(Path.Combine(logs, "old.log")); i++)
            {
                await Task.Delay(100);
            }

            Assert.False(File.Exists(Path.Combine(logs, "old.log")));
            Assert.True(File.Exists(Path.Combine(logs, "new.log")));
        }

        [Fact]
        public async Task AComputersMetricsAreThoseItsAgentLastReported()
        {
            var (environment, computer, admin) = await NewEnvironment();
            var url = $"/api/data/environments/{environment}/computers/{computer}/metrics";
            // Without a Metrics.xml the computer has an empty metrics list.
            Assert.Empty(await AmServer.Json(await admin.GetAsync(url)));

            // Metrics are read from Metrics.xml under
            // CentralPath/<environment>/monitoring/systems/<computer>.
            XmlStore.Save(Path.Combine(_server.CentralPath, environment.ToString(), "monitoring", "systems", computer.ToString(), "Metrics.xml"),
                new List<DashboardComputerParamaterData> { new DashboardComputerParamaterData { Name = "Processor", Value = "12 %" } });
            var metrics = await AmServer.Json(await admin.GetAsync(url));
            Assert.Equal("Processor=12 %", string.Join(";", metrics.Select(m => m["name"] + "=" + m["value"])));

            var unknown = await admin.GetAsync($"/api/data/environments/{environment}/computers/{Guid.NewGuid()}/metrics");
            // For an unknown computer id only the message is checked, not the status code.
            Assert.Contains("not found", (string)(await AmServer.Json(unknown))["message"]);
        }

        [Fact]
        public async Task AComputersLogFilesAreReadFromTheNewestBackAndForthAndItsLiveLogOnTheComputer()
        {
            var (environment, computer, admin) = await NewEnvironment("reporting-host");
            var url = $"/api/data/environments/{environment}/computers/{computer}/log";
            // The folder comes from LogFileReader, the same helper that reads it, so the test and
            // the server agree on the path.
            var logs = LogFileReader.GetLogFolder(environment, computer);
            Directory.CreateDirectory(logs);
            // An empty log folder yields 204 No Content.
            Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync(url)).StatusCode);
            // Written out of age order, so the expected order can only come from the write times:
            // AM.log is newest (1 minute), then Deployment_a.log (2), then Deployment_b.log (3).
            foreach (var (name, age) in new[] { ("Deployment_b.log", 3), ("AM.log", 1), ("Deployment_a.log", 2) })
            {
                File.WriteAllText(Path.Combine(logs, name), "text of " + name);
                File.SetLastWriteTime(Path.Combine(logs, name), DateTime.Now.AddMinutes(-age));
            }

            async Task<string> Name(string route) => (string)(await AmServer.Json(await admin.GetAsync(url + route)))["fileName"];
            // Without a route, the newest file is returned.
            Assert.Equal("AM.log", await Name(""));
            Assert.Equal("Deployment_a.log", await Name("/previous?currentFileName=AM.log"));
            Assert.Equal("AM.log", await Name("/next?currentFileName=Deployment_a.log"));
            // Deployment_b.log is the oldest, so asking for the one before it yields 204.
            Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync(url + "/previous?currentFileName=Deployment_b.log")).StatusCode);

            // The computer is put in a new collection and the Active Directory plugin gets a
            // service account before the live log is requested.
            var repository = AmRepository.GetDataManagerRepository(environment);
            var collection = AmCollection.NewCollection(environment);
            collection.Name = "Reporting";
            collection.Save();
            var amComputer = repository.GetComputer(computer);
            amComputer.CollectionId = collection.Id;
            repository.UpdateComputer(amComputer);
            var plugin = AmPlugin.GetPlugin(WellKnown.Plugins.ActiveDirectory.Id, environment);
            plugin.GlobalVariables.GetItem(WellKnown.Plugins.ActiveDirectory.ServiceAccountVariable.Id).Value = new AutomationMachine.Data.Types.Credentials(@"AMLAB\am-service", "Service-Pass1");
            plugin.Save();
            // The live log is read from a folder named after the computer name under
            // ComputersFolder, so the name "reporting-host" given in NewEnvironment must match.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_server.ComputersFolder, "reporting-host")).FullName, "AM.log"), "running package 7-Zip");
            Assert.Equal("running package 7-Zip", (string)(await AmServer.Json(await admin.GetAsync(url + "/active")))["content"]);
        }
    }
}
