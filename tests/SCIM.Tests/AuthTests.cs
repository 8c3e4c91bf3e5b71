/*
 * Checks login, token refresh, admin-only routes and the notification hub through the shared
 * ServiceFixture. Each test first obtains a token from the fixture's login helpers. It then uses
 * that token on /oauth2/token, on /Notifications, or as the SignalR access token. One test first
 * creates an ordinary user on the stub server, so the service has a non-admin account to log in
 * with.
 */
using System.Net;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCIM.Tests
{
    /// <summary>
    /// Joining the xUnit collection named service keeps these tests from running in parallel with
    /// other classes in it; the fixture arrives through the constructor.
    /// </summary>
    [Collection("service")]
    public class AuthTests
    {
        private readonly ServiceFixture _fx;
        public AuthTests(ServiceFixture fx) => _fx = fx;

        [Fact]
        public async Task Admin_login_gives_admin_token_and_records_the_endpoint()
        {
            var token = await _fx.AdminLogin();
            Assert.Equal("Admin", (string)token["role"]);
            Assert.False(string.IsNullOrEmpty((string)token["refresh_token"]));

            // The admin login also records the endpoint it used, so the endpoint list must now
            // contain SSBase, compared without regard to case.
            var endpoints = JArray.Parse(await _fx.Client.GetStringAsync("/SSEndpoint/SecretServerList"));
            Assert.Contains(endpoints, e => string.Equals((string)e, _fx.SSBase, StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public async Task Refresh_token_gives_a_new_pair()
        {
            var token = await _fx.AdminLogin();
            // A refresh_token grant on the same endpoint must answer 200 with a different access
            // token and the same Admin role.
            var response = await _fx.Client.PostAsync("/oauth2/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token", ["refresh_token"] = (string)token["refresh_token"]
            }));
            var refreshed = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.NotEqual((string)token["access_token"], (string)refreshed["access_token"]);
            Assert.Equal("Admin", (string)refreshed["role"]);
        }

        [Fact]
        public async Task Login_errors_for_wrong_password_and_missing_admin_permission()
        {
            // A wrong password is answered with 400, not 401, and the JSON body names the failure
            // in its key field.
            var wrong = await _fx.Login("admin", "not-the-password");
            Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
            Assert.Equal("Unauthorized", (string)JObject.Parse(await wrong.Content.ReadAsStringAsync())["key"]);

            var stub = await _fx.StubAdminClient();
            var created = await stub.PostAsync("/SecretServer/api/v1/users", new StringContent(
                "{\"userName\":\"plainuser\",\"displayName\":\"Plain\",\"password\":\"Plain+123\",\"enabled\":true}", System.Text.Encoding.UTF8, "application/json"));
            Assert.True(created.IsSuccessStatusCode);
            // first login to this Secret Server (another name for the stand-in): no SetUpSCIM secret yet, the admin permission decides
            var notAdmin = await _fx.Login("plainuser", "Plain+123", _fx.SSBase.Replace("127.0.0.1", "localhost"));
            Assert.Equal(HttpStatusCode.BadRequest, notAdmin.StatusCode);
            Assert.Equal("NotAdmin", (string)JObject.Parse(await notAdmin.Content.ReadAsStringAsync())["key"]);
        }

        [Fact]
        public async Task Notifications_need_the_admin_token()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await _fx.Client.GetAsync("/Notifications")).StatusCode);
            var admin = await _fx.AdminClient();
            var response = await admin.GetAsync("/Notifications");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.IsType<JArray>(JToken.Parse(await response.Content.ReadAsStringAsync()));
        }

        [Fact]
        public async Task Posted_message_reaches_a_connected_SignalR_client()
        {
            var admin = await _fx.AdminClient();
            var token = admin.DefaultRequestHeaders.Authorization.Parameter;
            // The hub client's requests go to the in-memory test server through the handler
            // factory, and long polling keeps every exchange a plain HTTP request that this
            // handler can carry.
            var connection = new HubConnectionBuilder()
                .WithUrl(new Uri(_fx.Factory.Server.BaseAddress, "hubs/notifications"), options =>
                {
                    options.Transports = HttpTransportType.LongPolling;
                    options.HttpMessageHandlerFactory = _ => _fx.Factory.Server.CreateHandler();
                    options.AccessTokenProvider = () => Task.FromResult(token);
                })
                .Build();
            var received = new TaskCompletionSource<string>();
            // The handler completes only on the exact text posted below and ignores other
            // broadcasts; TrySetResult keeps a repeated delivery from throwing.
            connection.On<string>("ReceiveMessage", message => { if (message == "hello hub") received.TrySetResult(message); });
            // The connection is started before the POST, so the broadcast has a connected client
            // to reach.
            await connection.StartAsync();

            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/message")).StatusCode);
            var post = await admin.PostAsync("/api/message", new StringContent("{\"message\":\"hello hub\"}", System.Text.Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, post.StatusCode);
            // WaitAsync throws after ten seconds if no matching message arrives, so the test fails
            // instead of hanging.
            Assert.Equal("hello hub", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            await connection.DisposeAsync();
        }
    }
}
