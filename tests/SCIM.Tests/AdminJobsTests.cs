using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCIM.Tests
{
    /// <summary>Admin jobs behind the real login: SetUpSCIM, /SSEndpoint, /Subscriber, application tokens, settings, verify, access requests, logs.</summary>
    [Collection("service")]
    public class AdminJobsTests
    {
        private readonly ServiceFixture _fx;
        public AdminJobsTests(ServiceFixture fx) => _fx = fx;

        private static StringContent Json(JToken body) => ServiceFixture.Json(body);

        private static Task<JToken> Read(HttpResponseMessage response, HttpStatusCode expected) => ServiceFixture.Read(response, expected);

        private async Task<JObject> Endpoint(HttpClient admin) => (JObject)await Read(await admin.GetAsync("/SSEndpoint"), HttpStatusCode.OK);

        private JObject NewSubscriber(string name, string url = "https://idp.example/scim") =>
            new JObject { ["name"] = name, ["baseURI"] = url, ["userName"] = "idp", ["password"] = "idp-secret", ["serverUrl"] = _fx.SSBase };

        [Fact]
        public async Task SetUpScim_saves_the_scim_folder_and_secret_on_the_endpoint()
        {
            await _fx.ApplicationClient();
            var endpoint = await Endpoint(await _fx.AdminClient());
            Assert.Equal(ServiceFixture.AppUserName, (string)endpoint["userName"]);

            var secret = JObject.Parse(await (await _fx.StubAdminClient()).GetStringAsync("/SecretServer/api/v1/secrets/" + endpoint["secretId"]));
            Assert.StartsWith("SCIMSecret", (string)secret["name"]);
            Assert.Equal((int)endpoint["folderId"], (int)secret["folderId"]);
            Assert.True((bool)secret["requiresApprovalForAccess"]);
        }

        [Fact]
        public async Task SetUpScim_sites_lists_the_active_sites()
        {
            var admin = await _fx.AdminClient();
            var sites = await Read(await admin.PostAsync("/SetUpSCIM/Sites", Json(await Endpoint(admin))), HttpStatusCode.OK);
            Assert.Contains(sites, s => (int)s["siteId"] == 1 && (bool)s["active"]);
        }

        [Fact]
        public async Task RefreshReports_creates_every_scim_report_and_each_runs()
        {
            await _fx.ApplicationClient();
            var admin = await _fx.AdminClient();
            await Read(await admin.PostAsync("/SetUpSCIM/RefreshReports", Json(await Endpoint(admin))), HttpStatusCode.OK);
            await Read(await admin.PostAsync("/SetUpSCIM/RefreshReports", Json(await Endpoint(admin))), HttpStatusCode.OK);

            var stub = await _fx.StubAdminClient();
            var reports = JObject.Parse(await stub.GetStringAsync("/SecretServer/api/v1/reports"))["records"];
            foreach (var name in SCIM.Helpers.ScimConstants.SS_URL.SS_Reports.Keys)
            {
                var report = Assert.Single(reports, r => (string)r["name"] == name);
                var run = await stub.PostAsync("/SecretServer/api/v1/reports/execute", new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = (string)report["id"] }));
                Assert.True(run.IsSuccessStatusCode, name + ": " + await run.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task SSEndpoint_lists_gets_adds_updates_and_deletes()
        {
            var admin = await _fx.AdminClient();
            var endpoint = await Endpoint(admin);
            Assert.Equal("Working!", (string)await Read(await admin.GetAsync("/SSEndpoint/TokenTest"), HttpStatusCode.OK));
            Assert.Contains(await Read(await _fx.Client.GetAsync("/SSEndpoint/SecretServerList"), HttpStatusCode.OK), u => (string)u == (string)endpoint["baseURI"]);
            Assert.Equal((string)endpoint["id"], (string)(await Read(await admin.GetAsync("/SSEndpoint/" + endpoint["id"]), HttpStatusCode.OK))["id"]);
            Assert.Single(await Read(await admin.GetAsync("/SSEndpoint/GetEndpointsByServerUrl?serverUrl=" + endpoint["baseURI"]), HttpStatusCode.OK));
            await Read(await admin.GetAsync("/SSEndpoint/GetEndpointsByServerUrl"), HttpStatusCode.BadRequest);

            var added = await Read(await admin.PostAsync("/SSEndpoint", Json(new JObject { ["baseURI"] = "other.example/secretserver", ["platformURL"] = "" })), HttpStatusCode.Created);
            await Read(await admin.PostAsync("/SSEndpoint", Json(new JObject { ["baseURI"] = "other.example/secretserver" })), HttpStatusCode.BadRequest);
            var updated = await Read(await admin.PutAsync("/SSEndpoint/" + added["id"], Json(new JObject { ["baseURI"] = "other.example/secretserver", ["platformURL"] = "", ["userName"] = "u2" })), HttpStatusCode.OK);
            Assert.Equal("u2", (string)updated["userName"]);
            await Read(await admin.DeleteAsync("/SSEndpoint/" + added["id"]), HttpStatusCode.OK);
        }

        [Fact]
        public async Task SSEndpoint_unknown_id_is_not_found_and_not_changed()
        {
            var admin = await _fx.AdminClient();
            await Read(await admin.GetAsync("/SSEndpoint/" + Guid.NewGuid()), HttpStatusCode.NotFound);
            await Read(await admin.PutAsync("/SSEndpoint/" + Guid.NewGuid(), Json(new JObject { ["baseURI"] = "x.example" })), HttpStatusCode.BadRequest);
            await Read(await admin.DeleteAsync("/SSEndpoint/" + Guid.NewGuid()), HttpStatusCode.BadRequest);
        }

        [Fact]
        public async Task Subscriber_create_list_get_update_delete()
        {
            await _fx.ApplicationClient();
            var admin = await _fx.AdminClient();
            var created = await Read(await admin.PostAsync("/Subscriber", Json(NewSubscriber("Crud IdP"))), HttpStatusCode.Created);
            var id = (int)created["id"];
            Assert.Contains(await Read(await admin.GetAsync("/Subscriber?serverUrl=" + _fx.SSBase), HttpStatusCode.OK), s => (int)s["id"] == id);

            var update = NewSubscriber("Crud IdP 2", "https://idp2.example/scim");
            update["id"] = id;
            await Read(await admin.PutAsync("/Subscriber/" + id, Json(update)), HttpStatusCode.Created);
            update.Remove("id");
            await Read(await admin.PutAsync("/Subscriber/" + id, Json(update)), HttpStatusCode.Created);
            var got = await Read(await admin.GetAsync($"/Subscriber/{id}?serverUrl={_fx.SSBase}"), HttpStatusCode.OK);
            Assert.Equal("Crud IdP 2", (string)got["name"]);
            Assert.Equal("https://idp2.example/scim", (string)got["baseURI"]);

            await Read(await admin.DeleteAsync($"/Subscriber/{id}?serverUrl={_fx.SSBase}"), HttpStatusCode.OK);
            await Read(await admin.GetAsync($"/Subscriber/{id}?serverUrl={_fx.SSBase}"), HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task Subscriber_with_a_taken_name_is_refused()
        {
            await _fx.ApplicationClient();
            var admin = await _fx.AdminClient();
            var error = await Read(await admin.PostAsync("/Subscriber", Json(NewSubscriber(((string)_fx.Subscriber["name"]).ToUpperInvariant()))), HttpStatusCode.BadRequest);
            Assert.Equal("Endpoint_Uniqueness", (string)error["type"]);
        }

        [Fact]
        public async Task Subscriber_http_url_is_refused_when_http_endpoints_are_not_allowed()
        {
            await _fx.ApplicationClient();
            var admin = await _fx.AdminClient();
            var config = _fx.Factory.Services.GetRequiredService<ConfigManager>();
            var path = Path.Combine(_fx.ContentRoot, "appsettings.json");
            void Allow(bool allow)
            {
                var json = JObject.Parse(File.ReadAllText(path));
                json["Allow_Endpoint_HTTP"] = allow;
                File.WriteAllText(path, json.ToString());
                config.ReloadConfigurations();
            }
            Allow(false);
            try
            {
                var error = await Read(await admin.PostAsync("/Subscriber", Json(NewSubscriber("Plain http IdP", "http://idp.example/scim"))), HttpStatusCode.BadRequest);
                Assert.Equal("Endpoint_Requires_HTTPS", (string)error["type"]);
            }
            finally
            {
                Allow(true);
            }
        }

        [Fact]
        public async Task Application_token_has_role_Application_and_reads_the_logs()
        {
            var app = await _fx.ApplicationClient();
            var logs = await Read(await app.GetAsync("/Logs"), HttpStatusCode.OK);
            Assert.Contains(logs, l => ((string)l["requestURI"]).EndsWith("/SetUpSCIM"));
            await Read(await (await _fx.AdminClient()).GetAsync("/Logs"), HttpStatusCode.Forbidden);
            await Read(await app.GetAsync("/Subscriber?serverUrl=" + _fx.SSBase), HttpStatusCode.Forbidden);

            var withoutAdmin = await _fx.Client.PostAsync("/oauth2/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password", ["nonExpiry"] = "true", ["subscriberId"] = (string)_fx.Subscriber["id"], ["serverUrl"] = _fx.SSBase
            }));
            Assert.Equal(HttpStatusCode.BadRequest, withoutAdmin.StatusCode);
        }

        [Fact]
        public async Task NonExpiryTokens_issues_a_working_token_marks_the_subscriber_and_lists()
        {
            await _fx.ApplicationClient();
            var admin = await _fx.AdminClient();
            var id = (int)(await Read(await admin.PostAsync("/Subscriber", Json(NewSubscriber("Token IdP"))), HttpStatusCode.Created))["id"];
            var token = (string)await Read(await admin.PostAsync("/NonExpiryTokens", Json(new JObject { ["id"] = id, ["serverUrl"] = _fx.SSBase })), HttpStatusCode.OK);
            var got = await Read(await admin.GetAsync($"/Subscriber/{id}?serverUrl={_fx.SSBase}"), HttpStatusCode.OK);
            Assert.Equal("NonExpiryToken", (string)got["notes"]["authenticationType"]);
            Assert.Equal(token, (string)got["notes"]["token"]);
            var application = _fx.Factory.CreateClient();
            application.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            Assert.NotEmpty((JArray)(await Read(await application.GetAsync("/v2/users"), HttpStatusCode.OK))["Resources"]);
            await Read(await admin.PostAsync("/NonExpiryTokens", Json(new JObject { ["id"] = 99999, ["serverUrl"] = _fx.SSBase })), HttpStatusCode.BadRequest);
            Assert.Contains(token, ((JArray)await Read(await admin.GetAsync("/NonExpiryTokens"), HttpStatusCode.OK)).Select(t => (string)t["token"]));
            Assert.False((await Read(await admin.GetAsync("/Settings"), HttpStatusCode.OK))["nonExpiringAccessTokens"]?.HasValues ?? false);
        }

        [Fact]
        public async Task Settings_get_and_post()
        {
            var admin = await _fx.AdminClient();
            var saved = await Read(await admin.PostAsync("/Settings", Json(new JObject { ["logFrequency"] = "Weekly" })), HttpStatusCode.Created);
            Assert.Equal((int)SCIM.Helpers.LogFrequency.Weekly, (int)saved["logFrequency"]);
            var settings = await Read(await admin.GetAsync("/Settings"), HttpStatusCode.OK);
            Assert.Equal((int)SCIM.Helpers.LogFrequency.Weekly, (int)settings["logFrequency"]);
        }

        [Fact]
        public async Task VerifyEndpoint_checks_the_credentials()
        {
            var admin = await _fx.AdminClient();
            var ok = await Read(await admin.PostAsync("/VerifyEndpoint", Json(new JObject { ["baseURI"] = "http://" + _fx.SSBase, ["userName"] = "admin", ["password"] = _fx.AdminPassword })), HttpStatusCode.OK);
            Assert.False(string.IsNullOrEmpty((string)ok["access_token"]));
            await Read(await admin.PostAsync("/VerifyEndpoint", Json(new JObject { ["baseURI"] = "http://" + _fx.SSBase, ["userName"] = "admin", ["password"] = "wrong" })), HttpStatusCode.BadRequest);
        }

        [Fact]
        public async Task SecretAccessRequest_files_one_pending_request_for_the_scim_secret()
        {
            await _fx.ApplicationClient();
            var stub = await _fx.StubAdminClient();
            var user = "requester-" + Guid.NewGuid().ToString("N")[..8];
            Assert.True((await stub.PostAsync("/SecretServer/api/v1/users", Json(new JObject { ["userName"] = user, ["password"] = "Req#12345" }))).IsSuccessStatusCode);
            var request = new JObject { ["baseURI"] = "http://" + _fx.SSBase, ["userName"] = user, ["password"] = "Req#12345" };

            await Read(await _fx.Client.PostAsync("/SecretAccessRequest", Json(request)), HttpStatusCode.Created);
            var again = await Read(await _fx.Client.PostAsync("/SecretAccessRequest", Json(request)), HttpStatusCode.BadRequest);
            Assert.Equal("SecretApprovalPending", (string)again["type"]);
        }
    }
}
