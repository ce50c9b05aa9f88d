using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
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
        public const string DomainPassword = "Domain-Pass1";

        public string CentralPath { get; } = Path.Combine(Path.GetTempPath(), "am-tests-" + Guid.NewGuid());

        public AmServer()
        {
            Directory.CreateDirectory(CentralPath);
            var domainFile = Path.Combine(CentralPath, "domain.json");
            File.WriteAllText(domainFile, "{ \"Name\": \"AMLAB\", \"Accounts\": [" +
                "{ \"Name\": \"jdoe\", \"Sid\": \"S-1-5-21-1000-1001\", \"Password\": \"" + DomainPassword + "\" }," +
                "{ \"Name\": \"asmith\", \"Sid\": \"S-1-5-21-1000-1002\", \"Password\": \"" + DomainPassword + "\" }] }");
            Environment.SetEnvironmentVariable("Registry__InstallPath", CentralPath);
            Environment.SetEnvironmentVariable("Domain__File", domainFile);
            Environment.SetEnvironmentVariable("TokenSecret", "tests-token-secret-of-thirty-two-bytes-or-more");
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.ConfigureServices(services => services.AddTransient<IStartupFilter, LoopbackCaller>());
        }

        public async Task<HttpResponseMessage> SignIn(string userName, string password)
        {
            return await CreateClient().PostAsJsonAsync("/account/authenticate", new { userName, password });
        }

        public async Task<HttpClient> Client(string userName = "admin", string password = "<default-password>")
        {
            var response = await SignIn(userName, password);
            response.EnsureSuccessStatusCode();
            var client = CreateClient();
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["token"]);
            return client;
        }

        public static StringContent Body(object body)
        {
            return new StringContent(body is JToken token ? token.ToString() : Newtonsoft.Json.JsonConvert.SerializeObject(body),
                System.Text.Encoding.UTF8, "application/json");
        }

        public static async Task<JToken> Json(HttpResponseMessage response)
        {
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }
    }

    /// <summary>
    /// The test server's requests come from no address: they come from this computer, as a local agent's would.
    /// </summary>
    public class LoopbackCaller : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        {
            return app =>
            {
                app.Use((context, nextMiddleware) =>
                {
                    context.Connection.RemoteIpAddress ??= IPAddress.Loopback;
                    return nextMiddleware();
                });
                next(app);
            };
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<AmServer>
    {
    }
}
