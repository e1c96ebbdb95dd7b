using System.Net;
using System.Text;
using System.Threading.Tasks;
using BELVIVEL;
using LicensingPortal;
using Xunit;
using static BELVIVEL.Tests.LicenceValidatorTests;

namespace BELVIVEL.Tests
{
    public class ActivationThroughApiTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own database file.
        /// </summary>
        public ActivationThroughApiTests()
        {
            UseNewDatabase();
        }

        [Fact]
        public async Task ActivationThroughThePortalStandInIsRefusedAndStoresNothing()
        {
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            var portal = Portal.Start(prefix);
            try
            {
                PLAMain.apiurl = prefix;
                Assert.Equal("Invalid And Expired License Key", await LicenceValidator.ValidateAndStoreLicenceAsync("MACHINE-1", "KEY-1"));
                Assert.Empty(await LicenceValidator.GetAllLicenceRecordsAsync());

                PLAMain.apiurl = prefix + "unserved/";
                Assert.Equal("API call failed.", await LicenceValidator.ValidateAndStoreLicenceAsync("MACHINE-1", "KEY-1"));
                Assert.Contains("Error LicenceValidator.ValidateLicenceFromApi: API call failed.", LoggedEvents());
            }
            finally
            {
                // Stopping in finally frees the port and ends the listening loop even when an
                // assertion fails.
                portal.Stop();
            }
        }

        // Answers the stand-in never gives; no responder answers "S".
        [Theory]
        [InlineData("{\"Result\":\"V\"}", "This license is being used by another machine.")]
        [InlineData("{\"Result\":\"A\"}", "Accept the client machine via licensing-portal.example")]
        [InlineData("{\"Result\":\"E\"}", "An error occurred during licensing.")]
        [InlineData("{\"Result\":\"X\"}", "An error occurred during licensing.")]
        [InlineData("null", "An error occurred during licensing.")]
        public async Task ActivationReportsEachApiAnswer(string answer, string message)
        {
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            var responder = new HttpListener();
            responder.Prefixes.Add(prefix);
            responder.Start();
            try
            {
                PLAMain.apiurl = prefix;
                // The call is started without awaiting, so the responder below can accept its
                // request; awaiting here would wait for a reply that only the next lines send.
                var activation = LicenceValidator.ValidateAndStoreLicenceAsync("MACHINE-1", "KEY-1");
                // The request's body and headers are not checked, and the status stays at the
                // default 200.
                var context = await responder.GetContextAsync();
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                // An unknown code such as "X", or the JSON literal null, falls back to the generic
                // error message.
                Assert.Equal(message, await activation);
                Assert.Empty(await LicenceValidator.GetAllLicenceRecordsAsync());
            }
            finally
            {
                responder.Stop();
            }
        }
    }
}
