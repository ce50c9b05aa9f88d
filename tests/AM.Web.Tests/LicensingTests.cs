/*
 * Checks the licensing API on a server with no licence installed. The first test reads the three
 * status endpoints and expects each one to report that no licence is present. The second test
 * uploads two bad files through the multipart helper. It checks that each upload is refused with
 * its reason, that no licence file is written under the central path, and that the server still
 * reports an invalid licence afterwards.
 */
using System.Net;
using Xunit;

namespace AM.Web.Tests
{
    [Collection("server")]
    public class LicensingTests
    {
        private readonly AmServer _server;

        public LicensingTests(AmServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Sends the text as a multipart field named "file" with an .lic file name, which is the
        /// shape the upload endpoint reads.
        /// </summary>
        private async Task<HttpResponseMessage> Upload(HttpClient client, string content)
        {
            var form = new MultipartFormDataContent { { new StringContent(content), "file", "upload.lic" } };
            return await client.PostAsync("/api/licensing/uploadLicense", form);
        }

        [Fact]
        public async Task WithoutALicenceTheChecksSayThatNoneIsInstalled()
        {
            var client = await _server.Client();

            var initial = await AmServer.Json(await client.GetAsync("/api/licensing/initialCheck"));
            Assert.True((bool)initial["isInvalidLicense"]);
            Assert.Equal("No licence is installed.", (string)initial["licensingMessage"]);

            var check = await AmServer.Json(await client.GetAsync("/api/licensing/checkLicense"));
            // The status arrives as an integer, so the test maps it back through LicenseWebStatus
            // and compares names rather than comparing raw numbers.
            Assert.Equal("NoLicense", Enum.GetName(typeof(AM.Web.Models.Licensing.LicenseWebStatus), (int)check["status"]));
            Assert.Equal("No licence is installed.", (string)check["licensingMessage"]);

            var license = await AmServer.Json(await client.GetAsync("/api/licensing/getLicense"));
            Assert.Null((string)license["customer"]);
        }

        [Fact]
        public async Task AFileThatIsNoValidLicenceIsRefusedWithItsReason()
        {
            var client = await _server.Client();

            var garbage = await Upload(client, "not a licence");
            Assert.Equal(HttpStatusCode.InternalServerError, garbage.StatusCode);
            Assert.Contains("cannot be read", (string)(await AmServer.Json(garbage))["message"]);

            // The XML is well formed and licenses the current machine's user domain. That leaves
            // the missing signature as the only reason for the server to refuse it.
            var unsigned = await Upload(client, "<License><Customer>ACME</Customer><CustomerEmail>it@acme.test</CustomerEmail>" +
                "<Edition>Enterprise</Edition><CreationDate>2026-01-01</CreationDate><ExpirationDate>2099-01-01</ExpirationDate>" +
                "<MaxComputers>10</MaxComputers><MaxUserCount>10</MaxUserCount><IsExpressLicense>false</IsExpressLicense>" +
                "<LicensedDomains><Domain>" + Environment.UserDomainName + "</Domain></LicensedDomains></License>");
            Assert.Equal(HttpStatusCode.InternalServerError, unsigned.StatusCode);
            Assert.Contains("not signed", (string)(await AmServer.Json(unsigned))["message"]);

            // Both refusals must leave the installed-licence file absent, so a rejected upload
            // never replaces or creates a licence.
            Assert.False(File.Exists(Path.Combine(_server.CentralPath, "license", "AM.lic")));
            Assert.True((bool)(await AmServer.Json(await client.GetAsync("/api/licensing/initialCheck")))["isInvalidLicense"]);
        }
    }
}
