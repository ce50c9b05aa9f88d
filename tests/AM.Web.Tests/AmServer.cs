/*
 * Starts the AM web program in-process for the tests and, when asked, a second copy of it as a
 * separate dotnet process. The AmServer constructor writes JSON data files into a new temporary
 * folder and passes their paths to the program through environment variables. The factory builds
 * its host only when a client is first created, so these variables are already set when the
 * program reads its configuration. Static helpers sign in and put the returned token on a client
 * as a Bearer header, build JSON bodies, parse responses, and create tenants, environments and
 * uploads. ServerCollection lets xUnit share one AmServer across every test class marked with the
 * "server" collection.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AM.Web.Tests
{
    /// <summary>
    /// The program as it starts, on a central folder of its own with a stand-in domain.
    /// </summary>
    public class AmServer : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Password given to both accounts written into domain.json.
        /// </summary>
        public const string DomainPassword = "Domain-Pass1";
        /// <summary>
        /// Set as the TokenSecret setting here and passed again to the second process, so both
        /// servers work from the same secret.
        /// </summary>
        public const string TokenSecret = "tests-token-secret-of-thirty-two-bytes-or-more";

        /// <summary>
        /// Lazy, so the second process starts only when a test first reads Second; Dispose checks
        /// IsValueCreated so it never starts a process just to kill it.
        /// </summary>
        private readonly Lazy<SecondServer> _second = new Lazy<SecondServer>(() => new SecondServer());

        /// <summary>
        /// Written as the Password of the VCenterFile JSON.
        /// </summary>
        public const string VCenterPassword = "VCenter-Pass1";

        /// <summary>
        /// A new GUID per instance keeps each factory's folder apart; as a property initializer it
        /// is set before the constructor body uses it.
        /// </summary>
        public string CentralPath { get; } = Path.Combine(Path.GetTempPath(), "am-tests-" + Guid.NewGuid());

        /// <summary>
        /// Kept as a property so tests can find or rewrite the file that the VCenter__File setting
        /// points to.
        /// </summary>
        public string VCenterFile => Path.Combine(CentralPath, "vcenter.json");

        /// <summary>
        /// The stand-in computers: a folder per host name.
        /// </summary>
        public string ComputersFolder => CentralPath + "-computers";

        /// <summary>
        /// Writes the data files and points the program's configuration at them. Environment
        /// variables are process-wide, so another AmServer built later in the same process would
        /// overwrite them, and a SecondServer started afterwards inherits them.
        /// </summary>
        public AmServer()
        {
            // Created first, because every file below is written into it.
            Directory.CreateDirectory(CentralPath);
            var domainFile = Path.Combine(CentralPath, "domain.json");
            // A domain with two accounts sharing DomainPassword and one organizational unit that
            // lists a single writer.
            File.WriteAllText(domainFile, "{ \"Name\": \"AMLAB\", \"Accounts\": [" +
                "{ \"Name\": \"jdoe\", \"Sid\": \"S-1-5-21-1000-1001\", \"Password\": \"" + DomainPassword + "\" }," +
                "{ \"Name\": \"asmith\", \"Sid\": \"S-1-5-21-1000-1002\", \"Password\": \"" + DomainPassword + "\" }]," +
                "\"OrganizationalUnits\": [ { \"Path\": \"AM/Golden images\", \"Writers\": [ \"jdoe\" ] } ] }");
            // An inventory with one host, network, guest type and datastore, and one machine
            // marked as a template whose disk path names a file in that datastore's templates
            // folder.
            File.WriteAllText(VCenterFile, Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                Server = "vcenter.amlab.local", User = "administrator@vsphere.local", Password = VCenterPassword, InstanceUuid = "c0ffee00-0000-4000-8000-000000000001",
                Hosts = new[] { "esx01.amlab.local" }, Networks = new[] { "VM Network" }, GuestOperatingSystems = new[] { "windows2019srv_64Guest" },
                DataStores = new[] { new { Name = "datastore1", Folders = new[] { "templates" }, Files = new[] { "templates/W2019-TPL.vmdk" } } },
                Machines = new[] { new { Id = "vm-1001", Name = "W2019-TPL", IsTemplate = true, Host = "esx01.amlab.local", DataStore = "datastore1",
                    Network = "VM Network", CpuNum = 2, MemoryMb = 4096, Disks = new[] { "[datastore1] templates/W2019-TPL.vmdk" } } }
            }));
            // Double underscores in an environment variable name stand for the ':' section
            // separator of ASP.NET Core configuration, so this sets VCenter:File.
            Environment.SetEnvironmentVariable("VCenter__File", VCenterFile);
            var sccmFile = Path.Combine(CentralPath, "sccm.json");
            File.WriteAllText(sccmFile, "{ \"Server\": \"sccm.amlab.local\", \"UserName\": \"AMLAB\\\\sccm\", \"Password\": \"Sccm-Pass1\", \"Programs\": [" +
                "{ \"PackageId\": \"AML00001\", \"PackageName\": \"7-Zip\", \"ProgramName\": \"Install\", \"UniqueId\": \"AML00001-Install\" }," +
                "{ \"PackageId\": \"AML00002\", \"PackageName\": \"Notepad\", \"ProgramName\": \"Install\", \"UniqueId\": \"AML00002-Install\" }] }");
            Environment.SetEnvironmentVariable("Sccm__File", sccmFile);
            // Registry:InstallPath becomes CentralPath, the same folder that tests hand to
            // AddTenant when they edit the DTAP file.
            Environment.SetEnvironmentVariable("Registry__InstallPath", CentralPath);
            Environment.SetEnvironmentVariable("Domain__File", domainFile);
            Environment.SetEnvironmentVariable("TokenSecret", TokenSecret);
            // Only the path is set; this code does not create the folder.
            Environment.SetEnvironmentVariable("Computers__Folder", ComputersFolder);
        }

        /// <summary>
        /// Another AM server: this same program in a process of its own.
        /// </summary>
        public SecondServer Second => _second.Value;

        /// <summary>
        /// Startup filters wrap the program's own Configure, so the loopback middleware runs ahead
        /// of the program's whole pipeline.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // The test server has no connection: its requests come from this machine.
            builder.ConfigureServices(services => services.AddSingleton<IStartupFilter, LoopbackStartupFilter>());
        }

        /// <summary>
        /// Stops the second process only if one was started, then lets the base class stop the
        /// in-process host.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_second.IsValueCreated)
            {
                _second.Value.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns the raw response without checking its status, so a test can assert on a failed
        /// sign-in; a given client is used as is.
        /// </summary>
        public async Task<HttpResponseMessage> SignIn(string userName, string password, HttpClient client = null)
        {
            return await (client ?? CreateClient()).PostAsJsonAsync("/account/authenticate", new { userName, password });
        }

        /// <summary>
        /// A new client for the in-process server, already signed in, by default as admin.
        /// </summary>
        public async Task<HttpClient> Client(string userName = "admin", string password = "<default-password>")
        {
            return await Authenticated(CreateClient(), userName, password);
        }

        /// <summary>
        /// Mutates and returns the same client, so every later request on it carries the token; the
        /// second server reuses this with its own client.
        /// </summary>
        public static async Task<HttpClient> Authenticated(HttpClient client, string userName = "admin", string password = "<default-password>")
        {
            var response = await client.PostAsJsonAsync("/account/authenticate", new { userName, password });
            // Throws HttpRequestException on any non-success status, so a failed sign-in stops the
            // test here.
            response.EnsureSuccessStatusCode();
            // Reads the "token" property of the JSON reply and sets it as the default Bearer
            // authorization.
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["token"]);
            return client;
        }

        /// <summary>
        /// A JToken is sent as its own JSON text; any other object is serialized with Newtonsoft,
        /// so anonymous types keep their property names as written.
        /// </summary>
        public static StringContent Body(object body)
        {
            return new StringContent(body is JToken token ? token.ToString() : Newtonsoft.Json.JsonConvert.SerializeObject(body),
                System.Text.Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Parses the whole body whatever the status code; a body that is not JSON throws.
        /// </summary>
        public static async Task<JToken> Json(HttpResponseMessage response)
        {
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// A tenant written into the DTAP file, as the AM console adds them.
        /// </summary>
        public static Guid AddTenant(string centralPath, string name)
        {
            // The id is made here, so the caller knows the tenant's id without asking the server.
            var id = Guid.NewGuid();
            // The file must already exist under CentralPath/DTAP, otherwise ReadAllText throws.
            var file = Path.Combine(centralPath, "DTAP", "Dtap.xml");
            // A plain text replace inserts the new record just before the closing tag, with an
            // empty EnvironmentIds list.
            File.WriteAllText(file, File.ReadAllText(file).Replace("</DtapChains>",
                $"<DtapChainRecord><Id>{id}</Id><Name>{name}</Name><EnvironmentIds /></DtapChainRecord></DtapChains>"));
            return id;
        }

        /// <summary>
        /// Posts a new environment with a fixed template environment id; throws on a failed status
        /// and returns the parsed reply, whose "id" callers read.
        /// </summary>
        public static async Task<JToken> CreateEnvironment(HttpClient client, string name, Guid tenantId, int type = 0)
        {
            // The prefix is the name without spaces: for example "Compare Dev" gives "CompareDev".
            var response = await client.PostAsync("/api/data/environments", Body(new
            {
                templateEnvironmentId = "00000000-0000-0000-0000-000000000001", dtapId = tenantId, name, prefix = name.Replace(" ", ""), type
            }));
            response.EnsureSuccessStatusCode();
            return await Json(response);
        }

        /// <summary>
        /// Takes the "id" of element 0 of the tenant list; an empty list throws.
        /// </summary>
        public static async Task<Guid> FirstTenant(HttpClient client)
        {
            return (Guid)(await Json(await client.GetAsync("/api/data/tenants")))[0]["id"];
        }

        /// <summary>
        /// Uploads a file in one chunk, as the web app does, and gives the upload's id.
        /// </summary>
        public static async Task<string> Upload(HttpClient client, string fileName, byte[] content)
        {
            // The client makes the upload id, and the same id goes back to the caller to refer to
            // the file later.
            var uploadId = Guid.NewGuid().ToString();
            // The details part describes chunk 0 of a total of 1, and the bytes follow in a
            // "chunk" part named after the file with ".tmp" added.
            var form = new MultipartFormDataContent
            {
                { new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(new { id = uploadId, name = fileName, currentChunkIndex = 0, totalChunks = 1 })), "uploadFileDetails" },
                { new ByteArrayContent(content), "chunk", fileName + ".tmp" }
            };
            (await client.PostAsync("/api/file/upload", form)).EnsureSuccessStatusCode();
            // Returned only after the post succeeded, since EnsureSuccessStatusCode throws
            // otherwise.
            return uploadId;
        }

        /// <summary>
        /// The in-process test server leaves the remote address null, and this filter fills it with
        /// the loopback address.
        /// </summary>
        private class LoopbackStartupFilter : IStartupFilter
        {
            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
            {
                return app =>
                {
                    app.Use((context, nextMiddleware) =>
                    {
                        // ??= sets the address only when it is null, so a request that already has
                        // one keeps it.
                        context.Connection.RemoteIpAddress ??= IPAddress.Loopback;
                        return nextMiddleware(context);
                    });
                    // Called after Use, so this middleware comes before everything the program
                    // registers.
                    next(app);
                };
            }
        }
    }

    /// <summary>
    /// Runs the built program as a child process on a free local port; the constructor blocks until
    /// the server answers or the polling runs out.
    /// </summary>
    public sealed class SecondServer : IDisposable
    {
        private readonly Process _process;

        public SecondServer()
        {
            // Port 0 lets the operating system pick a free port; the listener is stopped right
            // after reading it, so the child process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            Directory.CreateDirectory(CentralPath);
            // Runs AM.Web.dll through the dotnet host from the test output folder, listening only
            // on the chosen URL.
            var start = new ProcessStartInfo("dotnet", $"AM.Web.dll --urls {Url}")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true
            };
            // ProcessStartInfo.Environment starts as a copy of this process's environment, so the
            // child inherits the file settings from AmServer's constructor and only the install
            // path and secret are set here.
            start.Environment["Registry__InstallPath"] = CentralPath;
            start.Environment["TokenSecret"] = AmServer.TokenSecret;
            _process = Process.Start(start);
            // Reading the redirected output keeps the pipe drained so the child does not block on
            // a full buffer; the lines themselves are dropped.
            _process.OutputDataReceived += (_, _) => { };
            _process.BeginOutputReadLine();
            using var probe = new HttpClient { BaseAddress = new Uri(Url) };
            // At most 150 tries, 200 ms apart: about 30 seconds of waiting.
            for (var i = 0; i < 150; i++)
            {
                try
                {
                    // Any HTTP reply, even an error status, counts as ready, because GetAsync
                    // throws only when no response arrives; Wait wraps that exception in an
                    // AggregateException.
                    probe.GetAsync("/api/data/tenants").Wait();
                    return;
                }
                catch (AggregateException)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public string Url { get; }

        /// <summary>
        /// Its own folder, apart from AmServer's, given to the child as Registry__InstallPath.
        /// </summary>
        public string CentralPath { get; } = Path.Combine(Path.GetTempPath(), "am-tests-second-" + Guid.NewGuid());

        /// <summary>
        /// A new client on each call, signed in with the default admin credentials against the
        /// second server's URL.
        /// </summary>
        public async Task<HttpClient> Admin()
        {
            return await AmServer.Authenticated(new HttpClient { BaseAddress = new Uri(Url) });
        }

        public void Dispose()
        {
            // true kills the whole process tree, not only the dotnet host.
            _process.Kill(true);
        }
    }

    /// <summary>
    /// xUnit creates one AmServer for all classes in the "server" collection and disposes it after
    /// the last of them.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<AmServer>
    {
    }
}
