/*
 * Tests of /v2/users listing, search, create, replace, PATCH, delete and error answers, made
 * through the fixture's application client against the in-memory connector. The fixture's Stub
 * server is called directly to seed groups and users and to check results on that side. User ids
 * are the enterprise User URN prefix followed by the Stub's id, so tests strip UserUrn to address
 * the Stub. Random names keep tests that share the fixture apart. FetchGroupsAndRoles rewrites the
 * temp appsettings.json and reloads configuration by hand, and the test that turns the flags on
 * turns them off again in finally.
 */
using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCIM.Tests
{
    /// <summary>SCIM /v2/users jobs with the application token of the real login chain, against the stand-in.</summary>
    [Collection("service")]
    public class UsersTests
    {
        /// <summary>
        /// Created user ids start with this text, colon included, so id.Substring(UserUrn.Length)
        /// gives the id the Stub uses.
        /// </summary>
        private const string UserUrn = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:";
        /// <summary>
        /// Group values are this prefix plus a Stub group id, e.g. GroupUrn + "1", as StubGroup
        /// builds them.
        /// </summary>
        private const string GroupUrn = "urn:ietf:params:scim:schemas:core:2.0:Group:";
        /// <summary>
        /// The same value is sent in "roles" and expected back, so the test never needs to
        /// interpret it.
        /// </summary>
        private const string AdministratorRole = "urn:ietf:params:scim:schemas:2.0:Roles:1";
        private readonly ServiceFixture _fx;
        public UsersTests(ServiceFixture fx) => _fx = fx;

        private static StringContent Json(JToken body) => ServiceFixture.Json(body);

        /// <summary>
        /// The cast to JObject suits object bodies; an empty body gives null.
        /// </summary>
        private static async Task<JObject> Read(HttpResponseMessage response, HttpStatusCode expected) => (JObject)await ServiceFixture.Read(response, expected);

        /// <summary>
        /// "u" plus 10 random hex digits; Search relies on the first 8 characters as a prefix.
        /// </summary>
        private static string NewName() => "u" + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// The one email is work and primary; the PATCH test replaces it by the path emails[primary
        /// eq true].
        /// </summary>
        private static JObject NewUser(string name) => new JObject
        {
            ["schemas"] = new JArray("urn:ietf:params:scim:schemas:core:2.0:User"),
            ["userName"] = name, ["displayName"] = "D " + name, ["active"] = true,
            ["emails"] = new JArray(new JObject { ["value"] = name + "@example.com", ["type"] = "work", ["primary"] = true })
        };

        private async Task<JObject> Create(HttpClient app, string name) => await Read(await app.PostAsync("/v2/users", Json(NewUser(name))), HttpStatusCode.Created);

        /// <summary>
        /// The group is made directly in the Stub, not through the connector, and its id is
        /// returned in the URN form the connector takes in "groups" values. The Stub's response
        /// status is not checked.
        /// </summary>
        private async Task<string> StubGroup()
        {
            var stub = await _fx.StubAdminClient();
            var group = JObject.Parse(await (await stub.PostAsync("/SecretServer/api/v1/groups", Json(new JObject { ["name"] = NewName() }))).Content.ReadAsStringAsync());
            return GroupUrn + group["id"];
        }

        private static JObject Patch(params JObject[] operations) => new JObject
        {
            ["schemas"] = new JArray("urn:ietf:params:scim:api:messages:2.0:PatchOp"), ["Operations"] = new JArray(operations)
        };

        private static JObject Op(string op, string path, JToken value) => new JObject { ["op"] = op, ["path"] = path, ["value"] = value };

        private static async Task<JObject> PatchUser(HttpClient app, string id, JObject body, HttpStatusCode expected = HttpStatusCode.OK) =>
            await Read(await app.PatchAsync("/v2/users/" + id, Json(body)), expected);

        /// <summary>Sets Fetch_User_Groups and Fetch_User_Roles in the connector's appsettings.json and reloads its configuration.</summary>
        private void FetchGroupsAndRoles(bool on)
        {
            // This is the temp copy under the fixture's ContentRoot, so the tracked file is never
            // changed.
            var file = Path.Combine(_fx.ContentRoot, "appsettings.json");
            var settings = JObject.Parse(File.ReadAllText(file));
            settings["Fetch_User_Groups"] = on;
            settings["Fetch_User_Roles"] = on;
            // An explicit Reload is needed because the fixture turned off reload-on-change. The
            // configuration comes from Factory.Services, the same host the application client
            // talks to.
            File.WriteAllText(file, settings.ToString());
            ((IConfigurationRoot)_fx.Factory.Services.GetRequiredService<IConfiguration>()).Reload();
        }

        [Fact]
        public async Task Get_lists_users_by_filter_sort_paging_and_attributes()
        {
            var app = await _fx.ApplicationClient();
            string a = NewName(), b = NewName();
            await Create(app, a);
            await Create(app, b);

            // With "attributes", only the listed ones are returned; profileUrl is asked for here.
            var one = await Read(await app.GetAsync($"/v2/users?filter=userName eq \"{a}\"&attributes=userName,emails,profileUrl"), HttpStatusCode.OK);
            Assert.Equal(1, (int)one["totalResults"]);
            Assert.Equal(a + "@example.com", (string)one["Resources"][0]["emails"][0]["value"]);
            Assert.EndsWith("v2/users/" + a, (string)one["Resources"][0]["profileUrl"]);
            // displayName is absent because it was not in "attributes".
            Assert.Null(one["Resources"][0]["displayName"]);

            // Both users match the filter. startIndex is 1-based: if a < b ordinally, descending
            // order gives [b, a], and startIndex=2 with count=1 returns a.
            var sorted = await Read(await app.GetAsync($"/v2/users?filter=emails co \"@example.com\" and (userName eq \"{a}\" or userName eq \"{b}\")&sortBy=userName&sortOrder=descending&startIndex=2&count=1&excludedAttributes=emails"), HttpStatusCode.OK);
            // totalResults counts every match, not only the one-item page.
            Assert.Equal(2, (int)sorted["totalResults"]);
            Assert.Equal(string.CompareOrdinal(a, b) < 0 ? a : b, (string)sorted["Resources"].Single()["userName"]);
            // excludedAttributes=emails drops emails from the returned user.
            Assert.Null(sorted["Resources"][0]["emails"]);
        }

        [Fact]
        public async Task Search_takes_the_query_from_the_body()
        {
            var app = await _fx.ApplicationClient();
            string name = NewName();
            await Create(app, name);
            // The filter takes the first 8 characters of the name ("u" plus 7 hex digits) with
            // "sw", combined with "active eq true".
            var found = await Read(await app.PostAsync("/v2/users/search", Json(new JObject
            {
                ["schemas"] = new JArray("urn:ietf:params:scim:api:messages:2.0:SearchRequest"),
                ["filter"] = $"userName sw \"{name.Substring(0, 8)}\" and active eq true", ["attributes"] = new JArray("userName"), ["count"] = 5
            })), HttpStatusCode.OK);
            Assert.Equal(name, (string)found["Resources"].Single()["userName"]);
        }

        [Fact]
        public async Task Get_by_id_holds_groups_and_roles_when_set()
        {
            var app = await _fx.ApplicationClient();
            var group = await StubGroup();
            var user = NewUser(NewName());
            user["groups"] = new JArray(new JObject { ["value"] = group });
            user["roles"] = new JArray(new JObject { ["value"] = AdministratorRole });
            // The user is created with a group and a role while the fetch flags are still off.
            var id = (string)(await Read(await app.PostAsync("/v2/users", Json(user)), HttpStatusCode.Created))["id"];
            try
            {
                // Inside try, so finally turns the flags back off even when an assertion fails;
                // other tests share this configuration.
                FetchGroupsAndRoles(true);
                var got = await Read(await app.GetAsync("/v2/users/" + id), HttpStatusCode.OK);
                Assert.Equal((string)user["userName"], (string)got["userName"]);
                Assert.Equal(group, (string)got["groups"].Single()["value"]);
                Assert.Equal(AdministratorRole, (string)got["roles"].Single()["value"]);
            }
            finally
            {
                FetchGroupsAndRoles(false);
            }
            // With the flags off again, the same GET returns no "groups".
            Assert.Null((await Read(await app.GetAsync("/v2/users/" + id), HttpStatusCode.OK))["groups"]);
        }

        [Fact]
        public async Task Post_creates_and_refuses_duplicates_and_missing_userName()
        {
            var app = await _fx.ApplicationClient();
            string name = NewName();
            var created = await Create(app, name);
            // A new user's id is UserUrn plus the Stub id.
            Assert.StartsWith(UserUrn, (string)created["id"]);
            Assert.True((bool)created["active"]);

            var sameName = NewUser(name);
            sameName["emails"][0]["value"] = NewName() + "@example.com";
            // Same userName with another email answers 409 with scimType "uniqueness".
            Assert.Equal("uniqueness", (string)(await Read(await app.PostAsync("/v2/users", Json(sameName)), HttpStatusCode.Conflict))["scimType"]);
            var sameEmail = NewUser(NewName());
            sameEmail["emails"][0]["value"] = name + "@example.com";
            // Same email under a new name is refused as well.
            await Read(await app.PostAsync("/v2/users", Json(sameEmail)), HttpStatusCode.Conflict);
            // A userName that is itself an email with a plus sign is created once, then refused
            // the second time.
            var plus = NewUser("a+" + name + "@example.com");
            await Create(app, (string)plus["userName"]);
            await Read(await app.PostAsync("/v2/users", Json(plus)), HttpStatusCode.Conflict);
            var noName = NewUser(NewName());
            noName.Remove("userName");
            // Without userName the request answers 400.
            await Read(await app.PostAsync("/v2/users", Json(noName)), HttpStatusCode.BadRequest);

            // a user name that is an email another account holds answers that account, not the first one the search finds
            var stub = await _fx.StubAdminClient();
            string email = NewName() + "@example.com", holder = NewName();
            // This account's userName contains the email as a substring, but its own email address
            // is different.
            await stub.PostAsync("/SecretServer/api/v1/users", Json(new JObject { ["userName"] = "a" + email, ["emailAddress"] = NewName() + "@example.com" }));
            // This account holds the email as its email address.
            await stub.PostAsync("/SecretServer/api/v1/users", Json(new JObject { ["userName"] = holder, ["emailAddress"] = email }));
            var byEmail = NewUser(email);
            byEmail["emails"][0]["value"] = email;
            // The POST answers 201 with the holder's userName instead of creating a user under the
            // new name.
            Assert.Equal(holder, (string)(await Read(await app.PostAsync("/v2/users", Json(byEmail)), HttpStatusCode.Created))["userName"]);
        }

        [Fact]
        public async Task Put_replaces_the_user()
        {
            var app = await _fx.ApplicationClient();
            string name = NewName();
            var id = (string)(await Create(app, name))["id"];
            var user = NewUser(name);
            user["displayName"] = "Replaced";
            user["emails"][0]["value"] = "new." + name + "@example.com";
            var put = await Read(await app.PutAsync("/v2/users/" + id, Json(user)), HttpStatusCode.OK);
            Assert.Equal("Replaced", (string)put["displayName"]);
            // A fresh GET confirms the replaced email was stored, not only echoed in the PUT
            // answer.
            Assert.Equal("new." + name + "@example.com", (string)(await Read(await app.GetAsync("/v2/users/" + id), HttpStatusCode.OK))["emails"][0]["value"]);
        }

        [Fact]
        public async Task Patch_adds_replaces_and_removes()
        {
            var app = await _fx.ApplicationClient();
            string name = NewName();
            var id = (string)(await Create(app, name))["id"];
            var group = await StubGroup();

            // One PATCH carries five operations: plain replace, a filtered email path, two adds of
            // arrays, and a boolean replace.
            var user = await PatchUser(app, id, Patch(
                Op("replace", "displayName", "Patched"),
                Op("replace", "emails[primary eq true].value", "p." + name + "@example.com"),
                Op("add", "groups", new JArray(new JObject { ["value"] = group })),
                Op("add", "roles", new JArray(new JObject { ["value"] = AdministratorRole })),
                Op("replace", "active", false)));
            Assert.Equal("Patched", (string)user["displayName"]);
            Assert.Equal("p." + name + "@example.com", (string)user["emails"][0]["value"]);
            Assert.Contains(user["groups"], g => (string)g["value"] == group);
            Assert.False((bool)user["active"]);

            // This removes by a filtered path, removes roles with no "value" key at all, and adds
            // with no path, taking an object as the value.
            user = await PatchUser(app, id, Patch(
                Op("remove", $"groups[value eq \"{group}\"]", null),
                new JObject { ["op"] = "remove", ["path"] = "roles" },
                Op("add", null, new JObject { ["active"] = true })));
            // "groups" may be missing altogether once the last group is removed, hence the
            // empty-array fallback.
            Assert.DoesNotContain(user["groups"] ?? new JArray(), g => (string)g["value"] == group);
            Assert.True((bool)user["active"]);
            var stub = await _fx.StubAdminClient();
            // Role removal is checked on the Stub's side: the user's role list there must total 0.
            Assert.Equal(0, (int)JObject.Parse(await stub.GetStringAsync("/SecretServer/api/v1/users/" + id.Substring(UserUrn.Length) + "/roles"))["total"]);
        }

        [Fact]
        public async Task Delete_removes_the_user()
        {
            var app = await _fx.ApplicationClient();
            var id = (string)(await Create(app, NewName()))["id"];
            // 204 with an empty body, for which Read returns null.
            await Read(await app.DeleteAsync("/v2/users/" + id), HttpStatusCode.NoContent);
            var stub = await _fx.StubAdminClient();
            // The Stub no longer answers a GET for the deleted user's id.
            Assert.False((await stub.GetAsync("/SecretServer/api/v1/users/" + id.Substring(UserUrn.Length))).IsSuccessStatusCode);
        }

        [Fact]
        public async Task Errors_bad_filter_invalid_op_immutable_id_unknown_urn()
        {
            var app = await _fx.ApplicationClient();
            var id = (string)(await Create(app, NewName()))["id"];

            // A filter missing its value answers 400 with scimType "invalidFilter".
            Assert.Equal("invalidFilter", (string)(await Read(await app.GetAsync("/v2/users?filter=userName eq"), HttpStatusCode.BadRequest))["scimType"]);
            // "move" is not a PATCH op, so the request answers 400.
            await PatchUser(app, id, Patch(Op("move", "active", true)), HttpStatusCode.BadRequest);
            // The capitalised "Replace" is expected to get past the op check; the 400 comes from
            // the missing "value" key.
            Assert.Equal("Attribute 'value' is required.", (string)(await PatchUser(app, id, Patch(new JObject { ["op"] = "Replace", ["path"] = "displayName" }), HttpStatusCode.BadRequest))["detail"]);
            // Changing "id" answers 400 with scimType "mutability".
            Assert.Equal("mutability", (string)(await PatchUser(app, id, Patch(Op("replace", "id", "5")), HttpStatusCode.BadRequest))["scimType"]);
            // A group URN on the users route is not found.
            await Read(await app.GetAsync("/v2/users/" + GroupUrn + "1"), HttpStatusCode.NotFound);
            // An id that is not a user URN is not found either.
            await Read(await app.DeleteAsync("/v2/users/not-a-urn"), HttpStatusCode.NotFound);
        }
    }
}
