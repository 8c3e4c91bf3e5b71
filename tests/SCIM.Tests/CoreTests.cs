/*
 * Runs end-to-end checks of the service's shared endpoints through the fixture's HTTP clients: the
 * ping, the scheme probe, the exception filter's error body, concurrent logging, report failures
 * behind every list endpoint, and the schema catalogue. All tests share the one ServiceFixture of
 * the "service" collection, so records and reports changed in the stub persist for the other tests
 * of that collection.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCIM.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another and hands each the same fixture
    /// instance.
    /// </summary>
    [Collection("service")]
    public class CoreTests
    {
        private readonly ServiceFixture _fx;
        public CoreTests(ServiceFixture fx) => _fx = fx;

        [Fact]
        public async Task Ping_answers_ok_on_plain_http()
        {
            var response = await _fx.Client.GetAsync("/Ping");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }

        [Fact]
        public async Task PingSecretServer_answers_which_scheme_to_use()
        {
            // The baseURI points at the stub's host over http; the answer is a JSON string naming
            // the scheme to use.
            var response = await _fx.Client.PostAsync("/PingSecretServer", new StringContent(new JObject { ["baseURI"] = "http://" + _fx.SSBase }.ToString(), System.Text.Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // the stand-in answers on its port, so the https probe reaches it (and fails its handshake, not its connect)
            Assert.Equal("\"UseHTTPS\"", await response.Content.ReadAsStringAsync());

            // no baseURI: an unhandled exception, answered by the exception filter
            var failed = await _fx.Client.PostAsync("/PingSecretServer", new StringContent("{}", System.Text.Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
            Assert.Equal("An unhandled exception was thrown by service.", await failed.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Log_entries_written_at_once_are_all_kept()
        {
            var message = "at once " + Guid.NewGuid();
            // Twenty concurrent writes of the same message; the Guid keeps entries from other
            // tests or runs out of the count.
            await Task.WhenAll(Enumerable.Range(0, 20).Select(_ => Task.Run(() => SCIM.Helpers.LogManager.Add(message))));
            // The count must be exactly 20, so a lost or doubled entry fails the test.
            Assert.Equal(20, (await SCIM.Helpers.LogManager.GetLogs()).Count(l => l.Message == message));
        }

        [Fact]
        public async Task Lists_answer_an_error_when_their_report_fails()
        {
            var app = await _fx.ApplicationClient();
            var stub = await _fx.StubAdminClient();
            // Each pair maps a list endpoint to the name of the report it runs.
            foreach (var (url, report) in new[] { ("/v2/groups", "SCIM All Groups"), ("/v2/ContainerPermissions", "SCIM All Folders Permission"), ("/v2/PrivilegedData", "SCIM All Secrets"),
                ("/v2/PrivilegedDataPermissions", "SCIM All Secrets Permission"), ("/v2/users", "SCIM All Users"), ("/v2/roles", "SCIM All Roles") })
            {
                // the first list stores the connector's report in Secret Server
                Assert.Equal(HttpStatusCode.OK, (await app.GetAsync(url)).StatusCode);
                // Single throws unless exactly one stored report carries that name.
                var stored = JObject.Parse(await stub.GetStringAsync("/SecretServer/api/v1/reports"))["records"].Single(r => (string)r["name"] == report);
                var broken = stored.DeepClone();
                // A query on a table that does not exist makes the next run of this report fail.
                broken["reportSql"] = "SELECT * FROM NoSuchTable";
                await stub.PutAsync("/SecretServer/api/v1/reports/" + stored["id"], ServiceFixture.Json(broken));
                try
                {
                    Assert.Contains("running the report", (string)(await ServiceFixture.Read(await app.GetAsync(url), HttpStatusCode.InternalServerError))["detail"]);
                }
                finally
                {
                    // Restoring in finally keeps the report working for later loop passes and
                    // tests even when the assertion fails.
                    await stub.PutAsync("/SecretServer/api/v1/reports/" + stored["id"], ServiceFixture.Json(stored));
                }
            }
        }

        [Fact]
        public async Task Schemas_list_and_lookup()
        {
            var list = JObject.Parse(await _fx.Client.GetStringAsync("/v2/schemas"));
            Assert.Contains(list["Resources"], s => (string)s["id"] == "urn:ietf:params:scim:schemas:core:2.0:User");
            // totalResults must equal the number of returned schemas, so the list is not paged.
            Assert.Equal((int)list["totalResults"], list["Resources"].Count());

            var group = JObject.Parse(await _fx.Client.GetStringAsync("/v2/schemas/urn:ietf:params:scim:schemas:core:2.0:Group"));
            Assert.Equal("Group", (string)group["name"]);

            var unknown = await _fx.Client.GetAsync("/v2/schemas/NoSuchSchema");
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        }
    }
}
