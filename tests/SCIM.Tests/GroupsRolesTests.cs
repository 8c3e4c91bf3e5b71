/*
 * Drives the SCIM group and role endpoints with the fixture's application client, creating users
 * and reading back results through the stub's admin API. Small helpers build request bodies
 * (member value arrays, PatchOp documents), make uniquely named users and groups, and strip URN
 * prefixes to reach the stub's numeric ids. Most checks look at both the SCIM answer and the
 * stub's own records, so a change that only shows in the response is caught. Names come from a
 * Guid so tests sharing the fixture's stub data do not collide; the role tests work on seeded
 * roles instead of creating any.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCIM.Tests
{
    /// <summary>SCIM /v2/groups and /v2/roles jobs with the application token of the real login chain, against the stand-in.</summary>
    [Collection("service")]
    public class GroupsRolesTests
    {
        /// <summary>
        /// SCIM ids are one of these prefixes plus the stub's numeric id, so
        /// Substring(prefix.Length) gives the id the stub's API takes.
        /// </summary>
        private const string UserUrn = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:";
        private const string GroupUrn = "urn:ietf:params:scim:schemas:core:2.0:Group:";
        private const string RoleUrn = "urn:ietf:params:scim:schemas:2.0:Roles:";
        private readonly ServiceFixture _fx;
        public GroupsRolesTests(ServiceFixture fx) => _fx = fx;

        private static StringContent Json(JToken body) => ServiceFixture.Json(body);

        private static async Task<JObject> Read(HttpResponseMessage response, HttpStatusCode expected) => (JObject)await ServiceFixture.Read(response, expected);

        /// <summary>
        /// "g" plus the first ten hex digits of a Guid: an 11-character name that is unique in
        /// practice.
        /// </summary>
        private static string NewName() => "g" + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// Turns ids into SCIM multi-valued entries, e.g. ("a", "b") becomes
        /// [{"value":"a"},{"value":"b"}].
        /// </summary>
        private static JArray Values(params string[] values) => new JArray(values.Select(v => new JObject { ["value"] = v }));

        /// <summary>
        /// Sorted so comparisons ignore order; a group without a members array gives an empty
        /// array.
        /// </summary>
        private static string[] MemberValues(JObject group) => group["members"]?.Select(m => (string)m["value"]).OrderBy(v => v).ToArray() ?? new string[0];

        /// <summary>
        /// Wraps operations in a SCIM PatchOp message with its schema URN.
        /// </summary>
        private static JObject Patch(params JObject[] operations) => new JObject
        {
            ["schemas"] = new JArray("urn:ietf:params:scim:api:messages:2.0:PatchOp"), ["Operations"] = new JArray(operations)
        };

        /// <summary>
        /// A null path lets the value object name the attributes itself, as the role add test does.
        /// </summary>
        private static JObject Op(string op, string path, JToken value = null) => new JObject { ["op"] = op, ["path"] = path, ["value"] = value };

        /// <summary>A user made in the stand-in; its SCIM id.</summary>
        private async Task<string> StubUser(bool enabled = true)
        {
            // The user is made directly in the stub, bypassing the SCIM endpoints; enabled false
            // gives the disabled member the error tests need.
            var stub = await _fx.StubAdminClient();
            var user = JObject.Parse(await (await stub.PostAsync("/SecretServer/api/v1/users", Json(new JObject { ["userName"] = NewName(), ["enabled"] = enabled }))).Content.ReadAsStringAsync());
            return UserUrn + user["id"];
        }

        /// <summary>GET on the stand-in's own API as its admin.</summary>
        private async Task<JObject> Stub(string path) => JObject.Parse(await (await _fx.StubAdminClient()).GetStringAsync("/SecretServer/api/v1/" + path));

        /// <summary>
        /// Fails the calling test unless the group is created with 201.
        /// </summary>
        private async Task<JObject> CreateGroup(HttpClient app, string name, params string[] members) =>
            await Read(await app.PostAsync("/v2/groups", Json(new JObject { ["displayName"] = name, ["members"] = Values(members) })), HttpStatusCode.Created);

        /// <summary>The stand-in's seeded roles besides Administrator: only the role tests use them.</summary>
        private const string UserRole = RoleUrn + "2", BasicUserRole = RoleUrn + "3";

        [Fact]
        public async Task Post_creates_the_group_with_its_members()
        {
            var app = await _fx.ApplicationClient();
            string u1 = await StubUser(), u2 = await StubUser(), name = NewName();
            // u1 is sent twice; the answer must still list only two distinct members.
            var group = await CreateGroup(app, name, u1, u2, u1);
            Assert.Equal(name, (string)group["displayName"]);
            Assert.Equal(new[] { u1, u2 }.OrderBy(v => v), MemberValues(group));
            // The stub counts two users in the group, so the duplicate was not added again.
            Assert.Equal(2, (int)(await Stub("groups/" + ((string)group["id"]).Substring(GroupUrn.Length) + "/users"))["total"]);
        }

        [Fact]
        public async Task Get_lists_groups_by_filter_sort_paging_and_attributes()
        {
            var app = await _fx.ApplicationClient();
            string a = NewName(), b = NewName(), u = await StubUser();
            await CreateGroup(app, a, u);
            await CreateGroup(app, b);

            // attributes keeps only the named fields, so meta is absent from the result.
            var one = await Read(await app.GetAsync($"/v2/groups?filter=displayName eq \"{a}\"&attributes=displayName,members.value"), HttpStatusCode.OK);
            Assert.Equal(1, (int)one["totalResults"]);
            Assert.Equal(u, (string)one["Resources"][0]["members"][0]["value"]);
            Assert.Null(one["Resources"][0]["meta"]);

            // Both groups match; descending by displayName puts the larger name first, and
            // startIndex=2 with count=1 returns only the second, e.g. a < b gives [b, a] and the
            // page holds a.
            var sorted = await Read(await app.GetAsync($"/v2/groups?filter=displayName eq \"{a}\" or displayName eq \"{b}\"&sortBy=displayName&sortOrder=descending&startIndex=2&count=1&excludedAttributes=members"), HttpStatusCode.OK);
            // totalResults counts every match before paging, so it stays 2 while one resource is
            // returned.
            Assert.Equal(2, (int)sorted["totalResults"]);
            Assert.Equal(string.CompareOrdinal(a, b) < 0 ? a : b, (string)sorted["Resources"].Single()["displayName"]);
            Assert.Null(sorted["Resources"][0]["members"]);
        }

        [Fact]
        public async Task Search_takes_the_query_from_the_body()
        {
            var app = await _fx.ApplicationClient();
            string name = NewName();
            await CreateGroup(app, name);
            // The filter travels in the POST body instead of the query string.
            var found = await Read(await app.PostAsync("/v2/groups/search", Json(new JObject { ["filter"] = $"displayName eq \"{name}\"" })), HttpStatusCode.OK);
            Assert.Equal(name, (string)found["Resources"].Single()["displayName"]);
        }

        [Fact]
        public async Task Get_by_id_returns_the_group_and_its_members()
        {
            var app = await _fx.ApplicationClient();
            string u = await StubUser(), name = NewName();
            var id = (string)(await CreateGroup(app, name, u))["id"];
            var group = await Read(await app.GetAsync("/v2/groups/" + id), HttpStatusCode.OK);
            Assert.Equal(name, (string)group["displayName"]);
            Assert.Equal(new[] { u }, MemberValues(group));
        }

        [Fact]
        public async Task Put_renames_and_adds_and_removes_members_to_match()
        {
            var app = await _fx.ApplicationClient();
            string u1 = await StubUser(), u2 = await StubUser(), u3 = await StubUser(), name = NewName();
            var id = (string)(await CreateGroup(app, NewName(), u1, u2))["id"];
            // PUT replaces the member set: u1 is removed, u2 kept and u3 added.
            var group = await Read(await app.PutAsync("/v2/groups/" + id, Json(new JObject { ["displayName"] = name, ["members"] = Values(u2, u3) })), HttpStatusCode.OK);
            Assert.Equal(name, (string)group["displayName"]);
            Assert.Equal(new[] { u2, u3 }.OrderBy(v => v), MemberValues(group));
            // A fresh GET confirms the change was stored and not only echoed.
            Assert.Equal(new[] { u2, u3 }.OrderBy(v => v), MemberValues(await Read(await app.GetAsync("/v2/groups/" + id), HttpStatusCode.OK)));
        }

        [Fact]
        public async Task Patch_sets_displayName_and_adds_replaces_and_removes_members()
        {
            var app = await _fx.ApplicationClient();
            string u1 = await StubUser(), u2 = await StubUser(), u3 = await StubUser(), name = NewName();
            var id = (string)(await CreateGroup(app, NewName(), u1))["id"];

            // Both operations apply in one request: a rename and an add of two members.
            var group = await Read(await app.PatchAsync("/v2/groups/" + id, Json(Patch(Op("replace", "displayName", name), Op("add", "members", Values(u2, u3))))), HttpStatusCode.OK);
            Assert.Equal(name, (string)group["displayName"]);
            Assert.Equal(new[] { u1, u2, u3 }.OrderBy(v => v), MemberValues(group));

            // Members can be removed by a value array or by a filter in the path; here u1 and u2
            // go, leaving u3.
            group = await Read(await app.PatchAsync("/v2/groups/" + id, Json(Patch(Op("remove", "members", Values(u1)), Op("remove", $"members[value eq \"{u2}\"]")))), HttpStatusCode.OK);
            Assert.Equal(new[] { u3 }, MemberValues(group));

            // replace sets the members to exactly u1 and u2, dropping u3.
            group = await Read(await app.PatchAsync("/v2/groups/" + id, Json(Patch(Op("replace", "members", Values(u1, u2))))), HttpStatusCode.OK);
            Assert.Equal(new[] { u1, u2 }.OrderBy(v => v), MemberValues(group));
        }

        [Fact]
        public async Task Delete_removes_the_group_and_a_disabled_group_answers_no_content()
        {
            var app = await _fx.ApplicationClient();
            var id = (string)(await CreateGroup(app, NewName()))["id"];
            await Read(await app.DeleteAsync("/v2/groups/" + id), HttpStatusCode.NoContent);
            // After the delete the stub answers 400 for that group id.
            Assert.Equal(HttpStatusCode.BadRequest, (await (await _fx.StubAdminClient()).GetAsync("/SecretServer/api/v1/groups/" + id.Substring(GroupUrn.Length))).StatusCode);

            // SailPoint replays deletes: a group Secret Server has disabled is left as it is, with no content
            id = (string)(await CreateGroup(app, NewName()))["id"];
            var stub = await _fx.StubAdminClient();
            // Disables the group directly in the stub before the SCIM delete.
            await stub.PutAsync("/SecretServer/api/v1/groups/" + id.Substring(GroupUrn.Length), Json(new JObject { ["enabled"] = false }));
            await Read(await app.DeleteAsync("/v2/groups/" + id), HttpStatusCode.NoContent);
            // The disabled group still exists in the stub and stays disabled.
            Assert.False((bool)(await Stub("groups/" + id.Substring(GroupUrn.Length)))["enabled"]);
        }

        [Fact]
        public async Task Group_errors_member_not_a_user_disabled_member_immutable_id_missing_displayName()
        {
            var app = await _fx.ApplicationClient();
            var id = (string)(await CreateGroup(app, NewName()))["id"];
            string disabled = await StubUser(false);

            // A group id given as a member is refused with 404 because its resource type is not a
            // user.
            var error = await Read(await app.PostAsync("/v2/groups", Json(new JObject { ["displayName"] = NewName(), ["members"] = Values(id) })), HttpStatusCode.NotFound);
            Assert.Contains("resource type does not match", (string)error["detail"]);
            // A disabled user is refused as a member both in PUT and in PATCH add.
            error = await Read(await app.PutAsync("/v2/groups/" + id, Json(new JObject { ["displayName"] = NewName(), ["members"] = Values(disabled) })), HttpStatusCode.NotFound);
            Assert.Contains("disabled", (string)error["detail"]);
            error = await Read(await app.PatchAsync("/v2/groups/" + id, Json(Patch(Op("add", "members", Values(disabled))))), HttpStatusCode.NotFound);
            Assert.Contains("disabled", (string)error["detail"]);
            // Replacing id is refused with 400 and scimType "mutability".
            error = await Read(await app.PatchAsync("/v2/groups/" + id, Json(Patch(Op("replace", "id", "1")))), HttpStatusCode.BadRequest);
            Assert.Equal("mutability", (string)error["scimType"]);
            // A body without displayName is refused with 400 naming the missing field.
            error = await Read(await app.PostAsync("/v2/groups", Json(new JObject { ["members"] = new JArray() })), HttpStatusCode.BadRequest);
            Assert.Contains("displayName", (string)error["detail"]);
        }

        [Fact]
        public async Task Get_lists_roles_by_filter_sort_and_paging()
        {
            var app = await _fx.ApplicationClient();
            string a = UserRole, b = BasicUserRole;
            // The role filter works on the SCIM id.
            var one = await Read(await app.GetAsync($"/v2/roles?filter=id eq \"{a}\""), HttpStatusCode.OK);
            Assert.Equal(a, (string)one["Resources"].Single()["id"]);
            Assert.True((bool)one["Resources"][0]["enabled"]);

            // The two ids differ only in their last digit, so descending order is [3, 2] and the
            // second entry, a, is the one returned; totalResults is still 2.
            var sorted = await Read(await app.GetAsync($"/v2/roles?filter=id eq \"{a}\" or id eq \"{b}\"&sortBy=id&sortOrder=descending&startIndex=2&count=1"), HttpStatusCode.OK);
            Assert.Equal(2, (int)sorted["totalResults"]);
            Assert.Equal(a, (string)sorted["Resources"].Single()["id"]);
        }

        [Fact]
        public async Task Search_roles_takes_the_query_from_the_body()
        {
            var app = await _fx.ApplicationClient();
            // attributes in the body limit the result to value, so meta is absent.
            var found = await Read(await app.PostAsync("/v2/roles/search", Json(new JObject { ["filter"] = "value eq \"Administrator\"", ["attributes"] = new JArray("value") })), HttpStatusCode.OK);
            Assert.Equal("Administrator", (string)found["Resources"].Single()["value"]);
            Assert.Null(found["Resources"][0]["meta"]);
        }

        [Fact]
        public async Task Get_role_by_id_and_unknown_role_is_not_found()
        {
            var app = await _fx.ApplicationClient();
            // Role 1 is the seeded Administrator; an unknown numeric id gives 404.
            var role = await Read(await app.GetAsync("/v2/roles/" + RoleUrn + "1"), HttpStatusCode.OK);
            Assert.Equal("Administrator", (string)role["display"]);
            await Read(await app.GetAsync("/v2/roles/" + RoleUrn + "999999"), HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task Patch_role_adds_replaces_and_removes_users_and_groups()
        {
            var app = await _fx.ApplicationClient();
            string role = UserRole, u1 = await StubUser(), u2 = await StubUser();
            string g1 = (string)(await CreateGroup(app, NewName()))["id"], g2 = (string)(await CreateGroup(app, NewName()))["id"];
            // Reads the role's groups from the stub: personal groups are written as the user URN
            // plus "@" and the group name, others as the group URN plus groupId, sorted for
            // comparison.
            async Task<string[]> Assigned()
            {
                var records = (await Stub("roles/" + role.Substring(RoleUrn.Length) + "/groups"))["records"];
                return records.Select(r => (bool)r["personal"] ? UserUrn + "@" + r["name"] : GroupUrn + r["groupId"]).OrderBy(v => v).ToArray();
            }
            // Builds the same "@" form from the user's userName, so a user assigned through its
            // personal group compares equal to Assigned's entry.
            async Task<string> UserName(string user) => UserUrn + "@" + (await Stub("users/" + user.Substring(UserUrn.Length)))["userName"];

            // replace on a role that has neither users nor groups yet; a user gets the role through its personal group
            await Read(await app.PatchAsync("/v2/roles/" + role, Json(Patch(Op("replace", "users", Values(u1)), Op("replace", "groups", Values(g1))))), HttpStatusCode.OK);
            // The role now holds exactly u1 through its personal group and g1.
            Assert.Equal(new[] { await UserName(u1), g1 }.OrderBy(v => v), await Assigned());

            // An add with no path takes both users and groups from the value object.
            await Read(await app.PatchAsync("/v2/roles/" + role, Json(Patch(Op("add", null, new JObject { ["users"] = Values(u2), ["groups"] = Values(g2) })))), HttpStatusCode.OK);
            // replace users swaps u1 for u2 and the filtered remove drops g1, leaving u2 and g2.
            await Read(await app.PatchAsync("/v2/roles/" + role, Json(Patch(Op("replace", "users", Values(u2)), Op("remove", $"groups[value eq \"{g1}\"]")))), HttpStatusCode.OK);
            Assert.Equal(new[] { await UserName(u2), g2 }.OrderBy(v => v), await Assigned());

            // remove on groups with no value clears every group, so the role ends with no
            // assignments.
            await Read(await app.PatchAsync("/v2/roles/" + role, Json(Patch(Op("remove", "users", Values(u2)), Op("remove", "groups")))), HttpStatusCode.OK);
            Assert.Empty(await Assigned());
        }

        [Fact]
        public async Task Role_errors_member_not_a_user_disabled_user_immutable_id()
        {
            var app = await _fx.ApplicationClient();
            string role = BasicUserRole, group = (string)(await CreateGroup(app, NewName()))["id"], disabled = await StubUser(false);
            // A group id given as a user and a disabled user are both refused with 404.
            await Read(await app.PatchAsync("/v2/roles/" + role, Json(Patch(Op("add", "users", Values(group))))), HttpStatusCode.NotFound);
            await Read(await app.PatchAsync("/v2/roles/" + role, Json(Patch(Op("add", "users", Values(disabled))))), HttpStatusCode.NotFound);
            var error = await Read(await app.PatchAsync("/v2/roles/" + role, Json(Patch(Op("replace", "id", "1")))), HttpStatusCode.BadRequest);
            Assert.Equal("mutability", (string)error["scimType"]);
        }
    }
}
