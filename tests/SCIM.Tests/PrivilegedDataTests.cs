/*
 * Exercises the SCIM secret and secret-permission endpoints through the fixture's application
 * client, using the stub's admin API only to make users, groups and a secret outside the
 * application account. Secret builds request bodies on template 9 with default Username and
 * Password items, Create posts them, and Fields reads them back through the GetFields routes.
 * Permission tests start from CreatePermission, which returns the client together with a new
 * permission for a fresh user on a fresh secret. Names come from a Guid so tests sharing the
 * fixture's stub data do not see each other's records.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCIM.Tests
{
    /// <summary>SCIM /v2/PrivilegedData and /v2/PrivilegedDataPermissions jobs with the application token of the real login chain, against the stand-in.</summary>
    [Collection("service")]
    public class PrivilegedDataTests
    {
        private const string Url = "/v2/PrivilegedData";
        private const string PermissionsUrl = "/v2/PrivilegedDataPermissions";
        private const string UserUrn = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:";
        private const string GroupUrn = "urn:ietf:params:scim:schemas:core:2.0:Group:";
        private readonly ServiceFixture _fx;
        public PrivilegedDataTests(ServiceFixture fx) => _fx = fx;

        private static StringContent Json(JToken body) => ServiceFixture.Json(body);

        private static Task<JToken> Read(HttpResponseMessage response, HttpStatusCode expected) => ServiceFixture.Read(response, expected);

        /// <summary>
        /// "pd" plus the first ten hex digits of a Guid.
        /// </summary>
        private static string NewName() => "pd" + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>A Web Password secret (template 9) with the given items (field name, value).</summary>
        private static JObject Secret(string name, string templateId = "9", params (string Field, string Value)[] items) => new JObject
        {
            ["name"] = name,
            ["customPrivilegeddata"] = new JObject
            {
                ["templateId"] = templateId,
                ["items"] = new JArray((items.Length > 0 ? items : new[] { (Field: "Username", Value: "bob"), (Field: "Password", Value: "S3cret!") })
                    .Select(i => new JObject { ["fieldName"] = i.Field, ["itemValue"] = i.Value }))
            }
        };

        /// <summary>
        /// Posts a default secret, requires 201 and returns its SCIM id.
        /// </summary>
        private static async Task<string> Create(HttpClient app, string name) =>
            (string)(await Read(await app.PostAsync(Url, Json(Secret(name))), HttpStatusCode.Created))["id"];

        /// <summary>
        /// path follows /GetFields: "/{id}" for all fields, "/{id}/{slug}" for one field, or
        /// "/{slug}?filter=..." for that field across a list.
        /// </summary>
        private static async Task<JToken> Fields(HttpClient app, string path, HttpStatusCode expected = HttpStatusCode.OK) => await Read(await app.GetAsync(Url + "/GetFields" + path), expected);

        /// <summary>A user and a group made in the stand-in, as SCIM ids.</summary>
        private async Task<(string User, string Group)> StubUserAndGroup()
        {
            var stub = await _fx.StubAdminClient();
            // The user gets a password at creation; both records come straight from the stub's
            // API.
            var user = JObject.Parse(await (await stub.PostAsync("/SecretServer/api/v1/users", Json(new JObject { ["userName"] = NewName(), ["password"] = "Pw#12345" }))).Content.ReadAsStringAsync());
            var group = JObject.Parse(await (await stub.PostAsync("/SecretServer/api/v1/groups", Json(new JObject { ["name"] = NewName() }))).Content.ReadAsStringAsync());
            return (UserUrn + user["id"], GroupUrn + group["id"]);
        }

        /// <summary>
        /// Returns the same client with the permission so the caller reads and changes it under the
        /// same token; the right defaults to Edit.
        /// </summary>
        private async Task<(HttpClient App, JToken Permission)> CreatePermission(string right = "Edit")
        {
            var app = await _fx.ApplicationClient();
            var secret = await Create(app, NewName());
            var (user, _) = await StubUserAndGroup();
            var permission = await Read(await app.PostAsync(PermissionsUrl, Json(new JObject
            {
                ["privilegedData"] = new JObject { ["value"] = secret }, ["user"] = new JObject { ["value"] = user }, ["rights"] = new JArray(right)
            })), HttpStatusCode.Created);
            return (app, permission);
        }

        [Fact]
        public async Task Post_creates_a_secret_from_the_template_fields()
        {
            var app = await _fx.ApplicationClient();
            var name = NewName();
            var created = await Read(await app.PostAsync(Url, Json(Secret(name))), HttpStatusCode.Created);
            // The id carries the PrivilegedData URN prefix and the type is the template's name.
            Assert.StartsWith("urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:", (string)created["id"]);
            Assert.Equal("Web Password", (string)created["type"]);
            // The username slug returns that single field, holding the value given at creation.
            Assert.Equal("bob", (string)(await Fields(app, "/" + created["id"] + "/username"))["customPrivilegeddata"]["items"].Single()["itemValue"]);
        }

        [Fact]
        public async Task Post_refuses_missing_templateId_unknown_template_and_missing_required_field()
        {
            var app = await _fx.ApplicationClient();
            // A null templateId, an unknown template id and a template 9 body without its Password
            // field are each refused with 400, the detail naming the cause.
            Assert.Contains("templateId", (string)(await Read(await app.PostAsync(Url, Json(Secret(NewName(), null))), HttpStatusCode.BadRequest))["detail"]);
            Assert.Contains("77", (string)(await Read(await app.PostAsync(Url, Json(Secret(NewName(), "77"))), HttpStatusCode.BadRequest))["detail"]);
            Assert.Contains("Password", (string)(await Read(await app.PostAsync(Url, Json(Secret(NewName(), "9", ("Username", "bob")))), HttpStatusCode.BadRequest))["detail"]);
        }

        [Fact]
        public async Task Get_lists_secrets_by_filter_sort_paging_and_attributes()
        {
            var app = await _fx.ApplicationClient();
            var prefix = NewName();
            await Create(app, prefix + "a");
            await Create(app, prefix + "b");

            // attributes=name leaves type out of the resource.
            var one = await Read(await app.GetAsync($"{Url}?filter=name eq \"{prefix}a\"&attributes=name"), HttpStatusCode.OK);
            Assert.Equal(1, (int)one["totalResults"]);
            Assert.Null(one["Resources"][0]["type"]);

            // sw matches both secrets; descending by name gives [prefix+"b", prefix+"a"], and
            // startIndex=2 with count=1 returns prefix+"a" while totalResults stays 2.
            var page = await Read(await app.GetAsync($"{Url}?filter=name sw \"{prefix}\"&sortBy=name&sortOrder=descending&startIndex=2&count=1"), HttpStatusCode.OK);
            Assert.Equal(2, (int)page["totalResults"]);
            Assert.Equal(prefix + "a", (string)page["Resources"].Single()["name"]);
        }

        [Fact]
        public async Task Get_by_id_returns_the_secret_or_404()
        {
            var app = await _fx.ApplicationClient();
            var name = NewName();
            var id = await Create(app, name);
            // The secret's name comes back as displayName.
            Assert.Equal(name, (string)(await Read(await app.GetAsync(Url + "/" + id), HttpStatusCode.OK))["displayName"]);
            await Read(await app.GetAsync(Url + "/urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:999999"), HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task Stub_gives_the_template_items_and_requires_secretTemplateId()
        {
            var app = await _fx.ApplicationClient();
            // The stub route lists template 9's items in the template's field order.
            var stub = await Read(await app.GetAsync(Url + "/stub?secretTemplateId=9"), HttpStatusCode.OK);
            Assert.Equal(new[] { "URL", "Username", "Password", "Notes" }, stub["items"].Select(i => (string)i["fieldName"]));
            // Without secretTemplateId the route answers 400 naming the parameter.
            Assert.Contains("secretTemplateId", (string)(await Read(await app.GetAsync(Url + "/stub"), HttpStatusCode.BadRequest))["detail"]);
        }

        [Fact]
        public async Task Put_replaces_the_secret()
        {
            var app = await _fx.ApplicationClient();
            var id = await Create(app, NewName());
            var name = NewName();
            // PUT replaces the name and the item values together.
            var replaced = await Read(await app.PutAsync(Url + "/" + id, Json(Secret(name, "9", ("Username", "carol"), ("Password", "x")))), HttpStatusCode.OK);
            Assert.Equal(name, (string)replaced["name"]);
            // The field read shows the new username was stored.
            Assert.Equal("carol", (string)(await Fields(app, "/" + id + "/username"))["customPrivilegeddata"]["items"].Single()["itemValue"]);
        }

        [Fact]
        public async Task Patch_is_not_implemented()
        {
            var app = await _fx.ApplicationClient();
            var id = await Create(app, NewName());
            var patch = new JObject { ["schemas"] = new JArray("urn:ietf:params:scim:api:messages:2.0:PatchOp"), ["Operations"] = new JArray(new JObject { ["op"] = "replace", ["path"] = "name", ["value"] = "x" }) };
            // PATCH on a secret is answered 501.
            await Read(await app.PatchAsync(Url + "/" + id, Json(patch)), HttpStatusCode.NotImplemented);
        }

        [Fact]
        public async Task Delete_removes_the_secret()
        {
            var app = await _fx.ApplicationClient();
            var id = await Create(app, NewName());
            // After the delete, reading the same id gives 404.
            await Read(await app.DeleteAsync(Url + "/" + id), HttpStatusCode.NoContent);
            await Read(await app.GetAsync(Url + "/" + id), HttpStatusCode.NotFound);

            // a secret of Secret Server's admin that the application account may not delete
            var stub = await _fx.StubAdminClient();
            // Made by the stub's admin, so the application account does not own this secret.
            var theirs = JObject.Parse(await (await stub.PostAsync("/SecretServer/api/v1/secrets", Json(new JObject { ["name"] = NewName(), ["secretTemplateId"] = 9, ["folderId"] = -1 }))).Content.ReadAsStringAsync());
            // Deleting it through SCIM is refused with 403.
            await Read(await app.DeleteAsync(Url + "/urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:" + theirs["id"]), HttpStatusCode.Forbidden);
        }

        [Fact]
        public async Task GetFields_by_id_gives_the_fields_without_password_values()
        {
            var app = await _fx.ApplicationClient();
            var id = await Create(app, NewName());
            var items = (await Fields(app, "/" + id))["customPrivilegeddata"]["items"];
            Assert.Equal(new[] { "URL", "Username", "Password", "Notes" }, items.Select(i => (string)i["fieldName"]));
            // Single requires exactly one password field, and its value is left out.
            Assert.Null(items.Single(i => (bool)i["isPassword"])["itemValue"]);
        }

        [Fact]
        public async Task GetFields_by_slug_gives_that_field_of_the_listed_secrets()
        {
            var app = await _fx.ApplicationClient();
            var name = NewName();
            var id = await Create(app, name);
            // The slug route with a filter answers an array with one entry per matching secret.
            var list = await Fields(app, $"/username?filter=name eq \"{name}\"");
            Assert.Equal(id, (string)list.Single()["id"]);
            Assert.Equal("bob", (string)list.Single()["customPrivilegeddata"]["items"].Single()["itemValue"]);
        }

        [Fact]
        public async Task GetFields_refuses_a_slug_with_forbidden_characters()
        {
            var app = await _fx.ApplicationClient();
            // A slug holding a quote, a semicolon and dashes is refused with 400 naming SlugName.
            Assert.Contains("SlugName", (string)(await Fields(app, "/urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:1/user';--", HttpStatusCode.BadRequest))["detail"]);
        }

        [Fact]
        public async Task PostPermission_gives_a_user_rights_on_the_secret()
        {
            var (_, permission) = await CreatePermission();
            Assert.StartsWith("urn:ietf:params:scim:schemas:pam:1.0:PrivilegedDataPermission:", (string)permission["id"]);
            // The permission comes back with its own URN prefix and the single right asked for.
            Assert.Equal("Edit", (string)permission["rights"].Single());
        }

        [Fact]
        public async Task PostPermission_for_a_group_with_an_invalid_right_gives_View()
        {
            var app = await _fx.ApplicationClient();
            var secret = await Create(app, NewName());
            var (_, group) = await StubUserAndGroup();
            // A group instead of a user gets the permission; the unknown right "bogus" is answered
            // as View.
            var permission = await Read(await app.PostAsync(PermissionsUrl, Json(new JObject
            {
                ["privilegedData"] = new JObject { ["value"] = secret }, ["group"] = new JObject { ["value"] = group }, ["rights"] = new JArray("bogus")
            })), HttpStatusCode.Created);
            Assert.Equal(group, (string)permission["group"]["value"]);
            Assert.Equal("View", (string)permission["rights"].Single());
        }

        [Fact]
        public async Task GetPermission_by_id_and_list_by_privilegedData()
        {
            var (app, permission) = await CreatePermission();
            var id = (string)permission["id"];
            Assert.Equal("Edit", (string)(await Read(await app.GetAsync(PermissionsUrl + "/" + id), HttpStatusCode.OK))["rights"].Single());

            // Filtering on privilegedData lists the permissions of that one secret.
            var list = await Read(await app.GetAsync($"{PermissionsUrl}?filter=privilegedData eq \"{permission["privilegedData"]["value"]}\""), HttpStatusCode.OK);
            Assert.Contains(id, list["Resources"].Select(r => (string)r["id"]));
        }

        [Fact]
        public async Task PutPermission_replaces_the_rights()
        {
            var (app, permission) = await CreatePermission();
            ((JObject)permission)["rights"] = new JArray("View");
            // The whole permission is sent back with only its rights changed to View.
            var replaced = await Read(await app.PutAsync(PermissionsUrl + "/" + permission["id"], Json(permission)), HttpStatusCode.OK);
            Assert.Equal("View", (string)replaced["rights"].Single());
            // the id in the route is the one replaced; the body need not repeat it
            ((JObject)permission).Remove("id");
            ((JObject)permission)["rights"] = new JArray("Edit");
            // The second PUT uses the id from the first answer and a body without id, and the
            // rights become Edit.
            Assert.Equal("Edit", (string)(await Read(await app.PutAsync(PermissionsUrl + "/" + replaced["id"], Json(permission)), HttpStatusCode.OK))["rights"].Single());
        }

        [Fact]
        public async Task PatchPermission_replaces_the_rights()
        {
            var (app, permission) = await CreatePermission();
            var patch = new JObject { ["schemas"] = new JArray("urn:ietf:params:scim:api:messages:2.0:PatchOp"), ["Operations"] = new JArray(new JObject { ["op"] = "replace", ["path"] = "rights", ["value"] = "Owner" }) };
            // A single replace on rights sets it to Owner, confirmed by a fresh GET.
            await Read(await app.PatchAsync(PermissionsUrl + "/" + permission["id"], Json(patch)), HttpStatusCode.OK);
            Assert.Equal("Owner", (string)(await Read(await app.GetAsync(PermissionsUrl + "/" + permission["id"]), HttpStatusCode.OK))["rights"].Single());

            // every operation counts, the last one last; a field other than rights is not taken as done
            ((JArray)patch["Operations"]).Add(new JObject { ["op"] = "replace", ["path"] = "rights", ["value"] = "View" });
            // Owner then View are applied in order, so View wins.
            Assert.Equal("View", (string)(await Read(await app.PatchAsync(PermissionsUrl + "/" + permission["id"], Json(patch)), HttpStatusCode.OK))["rights"].Single());
            // Replacing user is refused with 400 and scimType "mutability".
            patch["Operations"] = new JArray(new JObject { ["op"] = "replace", ["path"] = "user", ["value"] = new JObject { ["value"] = UserUrn + "1" } });
            Assert.Equal("mutability", (string)(await Read(await app.PatchAsync(PermissionsUrl + "/" + permission["id"], Json(patch)), HttpStatusCode.BadRequest))["scimType"]);

            // an array that is not asked for is left out
            var list = await Read(await app.GetAsync($"{PermissionsUrl}?filter=privilegedData eq \"{permission["privilegedData"]["value"]}\"&attributes=user"), HttpStatusCode.OK);
            // Only user was asked for, so rights is absent.
            Assert.Null(list["Resources"].Single()["rights"]);
        }

        [Fact]
        public async Task DeletePermission_removes_it()
        {
            var (app, permission) = await CreatePermission();
            // Delete answers 204 and the id then reads as 404.
            await Read(await app.DeleteAsync(PermissionsUrl + "/" + permission["id"]), HttpStatusCode.NoContent);
            await Read(await app.GetAsync(PermissionsUrl + "/" + permission["id"]), HttpStatusCode.NotFound);
        }
    }
}
