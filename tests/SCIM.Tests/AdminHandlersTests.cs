using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCIM.Tests
{
    /// <summary>The handlers joined from the classic Web API version: /appuser, /CheckUpdates, /HelpLink.</summary>
    [Collection("service")]
    public class AdminHandlersTests
    {
        private readonly ServiceFixture _fx;
        public AdminHandlersTests(ServiceFixture fx) => _fx = fx;

        private static StringContent Json(JObject body) => ServiceFixture.Json(body);

        private static async Task<JObject> CreateAppUser(HttpClient admin)
        {
            var response = await admin.PostAsync("/appuser", Json(new JObject { ["userName"] = "u" + Guid.NewGuid().ToString("N"), ["firstName"] = "Ann", ["role"] = "Admin" }));
            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task AppUser_list_holds_the_created_user()
        {
            var admin = await _fx.AdminClient();
            var user = await CreateAppUser(admin);
            var list = JArray.Parse(await admin.GetStringAsync("/appuser"));
            Assert.Contains(list, u => (string)u["id"] == (string)user["id"] && (string)u["userName"] == (string)user["userName"]);
        }

        [Fact]
        public async Task AppUser_get_by_id()
        {
            var admin = await _fx.AdminClient();
            var user = await CreateAppUser(admin);
            var found = JObject.Parse(await admin.GetStringAsync("/appuser/" + user["id"]));
            Assert.Equal((string)user["userName"], (string)found["userName"]);
        }

        [Fact]
        public async Task AppUser_update_changes_the_stored_user()
        {
            var admin = await _fx.AdminClient();
            var user = await CreateAppUser(admin);
            user["firstName"] = "Bea";
            var response = await admin.PutAsync("/appuser/" + user["id"], Json(user));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("Bea", (string)JObject.Parse(await admin.GetStringAsync("/appuser/" + user["id"]))["firstName"]);
        }

        [Fact]
        public async Task AppUser_delete_removes_the_user()
        {
            var admin = await _fx.AdminClient();
            var user = await CreateAppUser(admin);
            Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync("/appuser/" + user["id"])).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/appuser/" + user["id"])).StatusCode);
        }

        [Fact]
        public async Task AppUser_delete_of_the_logged_in_user_is_refused()
        {
            // the token answer names the logged-in user: its "id" is the token's UserID claim
            var tokens = await _fx.AdminLogin();
            var admin = _fx.Factory.CreateClient();
            admin.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)tokens["access_token"]);
            var response = await admin.DeleteAsync("/appuser/" + tokens["id"]);
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Contains("Cannot delete currently logged in user.", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task CheckUpdates_records_a_notification_for_a_newer_release()
        {
            // the update source is the stand-in here: point the connector's setting at it and publish a newer release
            var settingsFile = Path.Combine(_fx.ContentRoot, "appsettings.json");
            var settings = JObject.Parse(File.ReadAllText(settingsFile));
            settings["UPDATE_CHECK_URL"] = _fx.StubUrl + "/SecretServer/updates/scim-connector";
            File.WriteAllText(settingsFile, settings.ToString());
            _fx.Factory.Services.GetRequiredService<ConfigManager>().ReloadConfigurations();
            _fx.Stub.Configuration["LatestConnectorVersion"] = "9.9.9";

            Assert.Equal(HttpStatusCode.OK, (await _fx.Client.GetAsync("/CheckUpdates")).StatusCode);
            var notifications = JArray.Parse(await (await _fx.AdminClient()).GetStringAsync("/Notifications"));
            Assert.Contains(notifications, n => ((string)n["message"]).Contains("SCIM Connector 9.9.9 is available"));
        }

        [Fact]
        public async Task HelpLink_answers_ok()
        {
            var response = await _fx.Client.GetAsync("/HelpLink/users");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("", await response.Content.ReadAsStringAsync());
        }
    }
}
