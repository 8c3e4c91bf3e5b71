/*
 * Tests of the /v2/SCIMConnectorSync jobs, which make outbound HTTP calls back to the connector
 * and to a third-party SCIM server, so they need real sockets rather than the in-memory test
 * server. Connector() starts a second connector host on a loopback Kestrel port, with the
 * fixture's content root, and gets a non-expiring application token from it. ThirdParty() runs a
 * throwaway WebApplication whose routes return canned SCIM lists and record what the job sends,
 * and stops it when the job returns. Each test uses fresh random names, so data left in the shared
 * fixture by other tests does not collide, and checks results through the fixture's application
 * client or through what the fake server recorded.
 */
using System.Net;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCIM.Tests
{
    /// <summary>
    /// v2/SCIMConnectorSync jobs. They call this connector back at its own url and the third-party SCIM server at
    /// another, so the connector runs here on Kestrel too (same content root, so the application token holds); the
    /// third party is that connector itself, or a small list server made in the test.
    /// </summary>
    [Collection("service")]
    public class SyncTests : IDisposable
    {
        private readonly ServiceFixture _fx;
        /// <summary>
        /// Set only by Connector, so it stays null in tests that never call it; that is why Dispose
        /// uses ?. on it.
        /// </summary>
        private WebApplicationFactory<scim.Program> _kestrel;
        public SyncTests(ServiceFixture fx) => _fx = fx;

        public void Dispose() => _kestrel?.Dispose();

        /// <summary>
        /// "s" plus the first 10 hex digits of a new GUID, e.g. "s3f9a0c12be". The random part
        /// keeps user and group names apart across tests that share the fixture's Stub data.
        /// </summary>
        private static string NewName() => "s" + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// The connector on a loopback port (set up by ApplicationClient); a client to it and an application token it
        /// issued (tokens name their issuer's url), through admin login and the subscriber's token, as in ApplicationClient.
        /// </summary>
        private async Task<(HttpClient client, string token)> Connector()
        {
            // Awaited first so that SetUpSCIM has run and Subscriber is set before this host
            // starts; Subscriber["id"] is read below.
            await _fx.ApplicationClient();
            // An empty configure callback still yields a separate factory derived from the
            // fixture's one, with the same content root, so the fixture's in-memory Client and
            // Factory are left untouched.
            _kestrel = _fx.Factory.WithWebHostBuilder(_ => { });
            // Port 0 lets the OS choose a free port. The jobs call the connector back at the
            // client's base address, which has to be a real listening socket.
            _kestrel.UseKestrel(o => o.Listen(IPAddress.Loopback, 0));
            // Started before CreateClient, so the client's BaseAddress is the bound Kestrel
            // address that tests pass on as ThirdParty_Url.
            _kestrel.StartServer();
            var client = _kestrel.CreateClient();
            // The admin bearer token is set first because the token request below, with nonExpiry
            // and subscriberId, is made while carrying it, as SetUpApplication does.
            var admin = await Token(client, new() { ["username"] = "admin", ["password"] = _fx.AdminPassword, ["baseurl"] = _fx.SSBase, ["allowHttp"] = "true" });
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", admin);
            var token = await Token(client, new() { ["nonExpiry"] = "true", ["subscriberId"] = (string)_fx.Subscriber["id"], ["serverUrl"] = _fx.SSBase });
            // Removed so the returned client sends no Authorization header; the job bodies carry
            // the application token as SCIM_Token instead.
            client.DefaultRequestHeaders.Authorization = null;
            return (client, token);
        }

        private static async Task<string> Token(HttpClient client, Dictionary<string, string> form)
        {
            // This adds grant_type to the caller's dictionary. Every caller passes a fresh one, so
            // nothing is shared between requests.
            form["grant_type"] = "password";
            // Read asserts a 200 and puts the response body in the failure message; access_token
            // is then read from the parsed JSON.
            return (string)(await ServiceFixture.Read(await client.PostAsync("/oauth2/token", new FormUrlEncodedContent(form)), HttpStatusCode.OK))["access_token"];
        }

        /// <summary>
        /// Read returns null for an empty body and a JValue for a body that is not JSON, so callers
        /// cast the result to what the job answers.
        /// </summary>
        private static async Task<JToken> Post(HttpClient client, string job, JObject body, HttpStatusCode expected = HttpStatusCode.OK) =>
            await ServiceFixture.Read(await client.PostAsync("/v2/SCIMConnectorSync/" + job, ServiceFixture.Json(body)), expected);

        [Fact]
        public async Task Applications_lists_the_third_party_apps()
        {
            // Only the fixture's in-memory application client is needed here; no Kestrel host or
            // third-party server is started for this job.
            var list = (JObject)await ServiceFixture.Read(await (await _fx.ApplicationClient()).GetAsync("/v2/SCIMConnectorSync/applications"), HttpStatusCode.OK);
            Assert.Equal(2, (int)list["totalResults"]);
            Assert.Contains("Slack", list["Resources"].Select(a => (string)a["name"]));
        }

        /// <summary>A small third-party server on a loopback port, mapped by <paramref name="map"/>, for the length of <paramref name="job"/> (given its url).</summary>
        private static async Task ThirdParty(Action<WebApplication> map, Func<string, Task> job)
        {
            // Created with no arguments, so its only address is the one added below.
            var other = WebApplication.Create();
            other.Urls.Add("http://127.0.0.1:0");
            // Routes are mapped before StartAsync; the callback receives the unstarted app.
            map(other);
            await other.StartAsync();
            try
            {
                // The url has no trailing slash, so callers append "/Users" or "/" as their job
                // expects.
                await job(other.Urls.Single());
            }
            finally
            {
                // In finally, so the server stops even when the job or an assertion inside it
                // throws.
                await other.StopAsync();
            }
        }

        /// <summary>A user made in the connector, with a primary work email.</summary>
        private async Task<JToken> ConnectorUser(string name) => await ServiceFixture.Read(await (await _fx.ApplicationClient()).PostAsync("/v2/users", ServiceFixture.Json(new JObject
        {
            ["userName"] = name, ["emails"] = new JArray(new JObject { ["value"] = name + "@example.com", ["type"] = "work", ["primary"] = true })
        })), HttpStatusCode.Created);

        /// <summary>
        /// The list holds only a "Resources" array, with no totalResults. List() with no arguments
        /// gives an empty array.
        /// </summary>
        private static IResult List(params JObject[] resources) => Results.Text(new JObject { ["Resources"] = new JArray(resources) }.ToString(), "application/json");

        /// <summary>SyncSCIMUsers from a third party that lists these users and groups; the job's answer.</summary>
        private static async Task<bool> SyncSCIMUsers(HttpClient client, string token, JObject[] users, JObject[] groups)
        {
            // Captured by the lambda below; the job's answer is cast with (bool), so it must be a
            // JSON boolean or the cast throws.
            bool done = false;
            await ThirdParty(other => { other.MapGet("/Users", () => List(users)); other.MapGet("/Groups", () => List(groups)); }, async url =>
                done = (bool)await Post(client, "SyncSCIMUsers", new JObject { ["SCIM_Token"] = token, ["ListUsersURL"] = url + "/Users", ["ListGroupsURL"] = url + "/Groups" }));
            return done;
        }

        [Fact]
        public async Task SyncSCIMUsers_adds_the_missing_users_and_groups_of_the_other_server()
        {
            var (client, token) = await Connector();
            string user = NewName(), group = NewName();
            // The group's member refers to the third-party user by that server's id "7", not by
            // user name.
            Assert.True(await SyncSCIMUsers(client, token,
                new[] { new JObject { ["id"] = "7", ["userName"] = user, ["displayName"] = "D " + user, ["active"] = true, ["emails"] = new JArray(new JObject { ["value"] = user + "@example.com", ["type"] = "work" }) } },
                new[] { new JObject { ["id"] = "8", ["displayName"] = group, ["members"] = new JArray(new JObject { ["value"] = "7", ["display"] = user }) } }));
            var app = await _fx.ApplicationClient();
            var added = (JObject)await ServiceFixture.Read(await app.GetAsync($"/v2/users?filter=userName eq \"{user}\""), HttpStatusCode.OK);
            Assert.Equal(user + "@example.com", (string)added["Resources"].Single()["emails"][0]["value"]);
            var groups = (JObject)await ServiceFixture.Read(await app.GetAsync("/v2/groups?count=1000"), HttpStatusCode.OK);
            // The member value must equal the connector's id of the added user, not "7", so the
            // job has to map third-party ids to connector ids.
            Assert.Equal((string)added["Resources"][0]["id"], (string)groups["Resources"].Single(g => (string)g["displayName"] == group)["members"].Single()["value"]);
        }

        [Fact]
        public async Task SyncSCIMUsers_reports_a_user_it_could_not_add_and_adds_the_group_without_it()
        {
            // The third party's user "7" has an email without a type, while "9" has no email at
            // all.
            var (client, token) = await Connector();
            string user = NewName(), noEmail = NewName(), group = NewName();
            // the connector refuses a user without an email (Is_Emailid_Optional is false)
            Assert.False(await SyncSCIMUsers(client, token,
                new[] { new JObject { ["id"] = "7", ["userName"] = user, ["emails"] = new JArray(new JObject { ["value"] = user + "@example.com" }) }, new JObject { ["id"] = "9", ["userName"] = noEmail } },
                new[] { new JObject { ["id"] = "8", ["displayName"] = group, ["members"] = new JArray(new JObject { ["value"] = "7", ["display"] = user }, new JObject { ["value"] = "9", ["display"] = noEmail }) } }));
            // Filtering by the random displayName isolates this test's group from groups made by
            // other tests.
            var groups = (JObject)await ServiceFixture.Read(await (await _fx.ApplicationClient()).GetAsync($"/v2/groups?filter=displayName eq \"{group}\""), HttpStatusCode.OK);
            // Single() over members checks both that the user with an email was added and that the
            // refused one is absent.
            Assert.Equal(user, (string)groups["Resources"].Single()["members"].Single()["display"]);
        }

        [Fact]
        public async Task SyncThirdPartyUsers_updates_the_users_the_third_party_holds()
        {
            // In the first half of this test the third party is this connector itself: the same
            // token and its own Kestrel base address.
            var (client, token) = await Connector();
            string name = NewName();
            await ConnectorUser(name);
            var done = await Post(client, "SyncThirdPartyUsers", new JObject
            {
                ["SCIM_Token"] = token, ["ThirdParty_Token"] = token, ["ThirdParty_Url"] = client.BaseAddress.ToString()
            });
            // The job reports per-user results as text in "detail", so the test looks for the line
            // for this user.
            Assert.Contains($"User : {name} updated successfully", (string)done["detail"]);

            // of a third-party user's emails, one that is neither primary nor work is not taken over
            var held = new JObject { ["id"] = "5", ["userName"] = name, ["emails"] = new JArray(
                new JObject { ["value"] = name + "@home.example", ["type"] = "home", ["primary"] = false },
                new JObject { ["value"] = name + "@work.example", ["type"] = "work", ["primary"] = true }) };
            // ThirdParty_Url gets a trailing slash, the same form as the Kestrel BaseAddress used
            // above. The list and the by-id route return the same held user.
            await ThirdParty(other => { other.MapGet("/v2/Users", () => List(held)); other.MapGet("/v2/Users/5", () => Results.Text(held.ToString(), "application/json")); }, async url =>
                await Post(client, "SyncThirdPartyUsers", new JObject { ["SCIM_Token"] = token, ["ThirdParty_Token"] = "t", ["ThirdParty_Url"] = url + "/" }));
            var synced = (JObject)await ServiceFixture.Read(await (await _fx.ApplicationClient()).GetAsync($"/v2/users?filter=userName eq \"{name}\""), HttpStatusCode.OK);
            // Single() shows the home address was dropped and the work address replaced the
            // connector's original @example.com one.
            Assert.Equal(name + "@work.example", (string)synced["Resources"].Single()["emails"].Single()["value"]);
        }

        [Fact]
        public async Task SyncUser_creates_the_connector_users_in_the_third_party()
        {
            var (client, token) = await Connector();
            string name = NewName(), group = NewName();
            var app = await _fx.ApplicationClient();
            var user = await ConnectorUser(name);
            // The group is made in the connector with the new user as its only member, so the job
            // has a group to carry over.
            await ServiceFixture.Read(await app.PostAsync("/v2/groups", ServiceFixture.Json(new JObject
            {
                ["displayName"] = group, ["members"] = new JArray(new JObject { ["value"] = user["id"] })
            })), HttpStatusCode.Created);
            var created = new List<JObject>();
            var groupsPosted = new List<string>();
            await ThirdParty(other =>
            {
                // Both User and Group are offered as resource types, so the job deals with groups
                // as well as users.
                other.MapGet("/v2/ResourceTypes", () => List(new JObject { ["name"] = "User" }, new JObject { ["name"] = "Group" }));
                // The third party already holds a group with this displayName, under its own id
                // "tp-9".
                other.MapGet("/v2/Groups", () => List(new JObject { ["id"] = "tp-9", ["displayName"] = group }));
                // Every POST body is recorded and answered 409, as if the group already existed.
                other.MapPost("/v2/Groups", async (HttpRequest request) =>
                {
                    groupsPosted.Add(await new StreamReader(request.Body).ReadToEndAsync());
                    return Results.StatusCode(409);
                });
                // No users are held, so every connector user counts as missing and is POSTed
                // below.
                other.MapGet("/v2/Users", () => List());
                other.MapPost("/v2/Users", async (HttpRequest request) =>
                {
                    created.Add(JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync()));
                    return Results.StatusCode(201);
                });
            }, async url =>
            {
                var done = await Post(client, "SyncUser", new JObject { ["SCIM_Token"] = token, ["ThirdParty_Token"] = "t", ["ThirdParty_Url"] = url + "/" });
                // The detail text is passed as the assertion message, so a failure shows what the
                // job reported.
                Assert.True(((string)done["detail"]).Contains($"User : {name} created successfully"), (string)done["detail"]);
            });
            var arrived = created.Single(u => (string)u["userName"] == name);
            Assert.Equal(name + "@example.com", (string)arrived["emails"][0]["value"]);
            // The created user's group must carry the third party's id "tp-9", matched by
            // displayName, rather than the connector's group id.
            Assert.Equal("tp-9", (string)arrived["groups"].Single()["value"]);
            // No group POST may have had an empty body.
            Assert.DoesNotContain("", groupsPosted);
            // The job route only answers POST, so a GET answers 405.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await client.GetAsync("/v2/SCIMConnectorSync/SyncUser")).StatusCode);
        }

        [Fact]
        public async Task SyncUser_sets_the_primary_email_of_a_user_the_third_party_holds()
        {
            var (client, token) = await Connector();
            string name = NewName();
            await ConnectorUser(name);
            var held = new JObject { ["id"] = "tp-1", ["userName"] = name, ["emails"] = new JArray(
                new JObject { ["value"] = "old@example.com", ["primary"] = true }, new JObject { ["value"] = "other@example.com", ["primary"] = false }) };
            JObject updated = null;
            await ThirdParty(other =>
            {
                // Only User is listed as a resource type here.
                other.MapGet("/v2/ResourceTypes", () => List(new JObject { ["name"] = "User" }));
                other.MapGet("/v2/Users", () => List(held));
                other.MapGet("/v2/Users/tp-1", () => Results.Text(held.ToString(), "application/json"));
                // The PUT body is kept so the test can check it, and it is echoed back as the
                // third party's answer.
                other.MapPut("/v2/Users/tp-1", async (HttpRequest request) =>
                {
                    updated = JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync());
                    return Results.Text(updated.ToString(), "application/json");
                });
            }, async url => await Post(client, "SyncUser", new JObject { ["SCIM_Token"] = token, ["ThirdParty_Token"] = "t", ["ThirdParty_Url"] = url + "/" }));
            // updated stays null if no PUT arrived. After the sync, the email marked primary must
            // be the connector's address.
            Assert.Equal(name + "@example.com", (string)updated["emails"].Single(e => (bool?)e["primary"] == true)["value"]);
        }
    }
}
