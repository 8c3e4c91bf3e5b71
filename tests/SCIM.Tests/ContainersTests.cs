/*
 * Covers the SCIM container and container-permission routes with the application token. Ids come
 * back as a schema URN followed by the stub's own id. Helpers create the users, groups and secrets
 * directly on the stub server. Tests then post requests to the service and compare its answers
 * with what the stub stores, read back by the last part of the id. Rights are sent as one string:
 * a container right and a secret right joined by a bar. Only the container part is echoed in the
 * answer.
 */
using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCIM.Tests
{
    /// <summary>SCIM /v2/Containers and /v2/ContainerPermissions (and /v2/ContainersPermissions) jobs with the application token.</summary>
    [Collection("service")]
    public class ContainersTests
    {
        /// <summary>
        /// These are URN prefixes the service puts before stub ids. Joined with a raw id they form
        /// the SCIM ids the tests send, e.g. UserUrn + 999999 for a user that does not exist.
        /// </summary>
        private const string UserUrn = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:";
        private const string GroupUrn = "urn:ietf:params:scim:schemas:core:2.0:Group:";
        private const string ContainerUrn = "urn:ietf:params:scim:schemas:pam:1.0:Container:";
        private const string PrivilegedDataUrn = "urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData:";
        private readonly ServiceFixture _fx;
        public ContainersTests(ServiceFixture fx) => _fx = fx;

        private static StringContent Json(JToken body) => ServiceFixture.Json(body);

        /// <summary>
        /// Every answer checked here is a JSON object, so the shared reader's result is cast to
        /// JObject after it is given the expected status.
        /// </summary>
        private static async Task<JObject> Read(HttpResponseMessage response, HttpStatusCode expected) => (JObject)await ServiceFixture.Read(response, expected);

        private static string NewName() => "c" + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// The stub id is whatever follows the last colon, so an id ending in :17 gives 17.
        /// </summary>
        private static string SSId(JToken resource) => ((string)resource["id"]).Split(':').Last();

        private static JArray Refs(params string[] values) => new JArray(values.Select(v => new JObject { ["value"] = v }));

        /// <summary>
        /// A missing multi-valued attribute reads as an empty array, so Assert.Empty still works
        /// when the service omits it.
        /// </summary>
        private static string[] Values(JToken multi) => (multi ?? new JArray()).Select(x => (string)x["value"]).ToArray();

        private static JObject Patch(params JObject[] operations) => new JObject
        {
            ["schemas"] = new JArray("urn:ietf:params:scim:api:messages:2.0:PatchOp"), ["Operations"] = new JArray(operations)
        };

        private static JObject Op(string op, string path, JToken value) => new JObject { ["op"] = op, ["path"] = path, ["value"] = value };

        /// <summary>
        /// Without a parent, the body still carries a parent object with a null value, and the
        /// container lands under the parent displayed as Root Container.
        /// </summary>
        private static async Task<JObject> NewContainer(HttpClient app, string name, string parent = null) =>
            await Read(await app.PostAsync("/v2/Containers", Json(new JObject { ["name"] = name, ["parent"] = new JObject { ["value"] = parent } })), HttpStatusCode.Created);

        /// <summary>A secret the application account owns, created in the stand-in as that account; its SCIM id.</summary>
        private async Task<string> AppSecret()
        {
            // A separate client logs in to the stub with the password grant as the application
            // account, so the secret is created as that account rather than as the admin.
            var http = new HttpClient { BaseAddress = new Uri(_fx.StubUrl) };
            var token = await http.PostAsync("/SecretServer/oauth2/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password", ["username"] = ServiceFixture.AppUserName, ["password"] = _fx.AppPassword
            }));
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)JObject.Parse(await token.Content.ReadAsStringAsync())["access_token"]);
            var secret = JObject.Parse(await (await http.PostAsync("/SecretServer/api/v1/secrets", Json(new JObject { ["name"] = NewName(), ["secretTemplateId"] = 9, ["folderId"] = -1 }))).Content.ReadAsStringAsync());
            return PrivilegedDataUrn + secret["id"];
        }

        private async Task<string> StubUser(bool enabled = true)
        {
            var stub = await _fx.StubAdminClient();
            // The password is built from a fresh name so each user gets its own; passing enabled
            // false yields the disabled user that the rejection test needs.
            var user = JObject.Parse(await (await stub.PostAsync("/SecretServer/api/v1/users", Json(new JObject { ["userName"] = NewName(), ["password"] = "Pw#" + NewName(), ["enabled"] = enabled }))).Content.ReadAsStringAsync());
            return UserUrn + user["id"];
        }

        private async Task<string> StubGroup()
        {
            var stub = await _fx.StubAdminClient();
            var group = JObject.Parse(await (await stub.PostAsync("/SecretServer/api/v1/groups", Json(new JObject { ["name"] = NewName() }))).Content.ReadAsStringAsync());
            return GroupUrn + group["id"];
        }

        /// <summary>The folder permission as Secret Server holds it.</summary>
        private async Task<JObject> SSPermission(JToken permission) =>
            JObject.Parse(await (await _fx.StubAdminClient()).GetStringAsync("/SecretServer/api/v1/folder-permissions/" + SSId(permission)));

        private static JObject Permission(string container, string user, string group, string right)
        {
            // Rights go as a one-element array holding the bar-joined string. User and group are
            // left out when null, but container is always present, with a null value when none is
            // given.
            var permission = new JObject { ["container"] = new JObject { ["value"] = container }, ["rights"] = new JArray(right) };
            if (user != null) permission["user"] = new JObject { ["value"] = user };
            if (group != null) permission["group"] = new JObject { ["value"] = group };
            return permission;
        }

        /// <summary>A user's View permission on a new container; the request body (with the new id) and the answer.</summary>
        private async Task<(HttpClient app, JObject body, JObject permission)> NewPermission()
        {
            var app = await _fx.ApplicationClient();
            // The body holds the container's full URN id and a user made on the stub, so the
            // service must resolve both.
            var body = Permission((string)(await NewContainer(app, NewName()))["id"], await StubUser(), null, "View");
            var permission = await Read(await app.PostAsync("/v2/ContainerPermissions", Json(body)), HttpStatusCode.Created);
            // Copying the new id into the body lets callers send it back as a PUT body.
            body["id"] = permission["id"];
            return (app, body, permission);
        }

        [Fact]
        public async Task Post_creates_container_under_parent_with_privileged_data_unique_by_name_per_level()
        {
            var app = await _fx.ApplicationClient();
            var parent = await NewContainer(app, NewName());
            var secret = await AppSecret();
            var body = new JObject { ["name"] = NewName(), ["parent"] = new JObject { ["value"] = parent["id"] }, ["privilegedData"] = Refs(secret) };

            // The child's answer names its parent by both id and display name and lists the linked
            // secret under privilegedData.
            var child = await Read(await app.PostAsync("/v2/Containers", Json(body)), HttpStatusCode.Created);
            Assert.StartsWith(ContainerUrn, (string)child["id"]);
            Assert.Equal((string)parent["id"], (string)child["parent"]["value"]);
            Assert.Equal((string)parent["name"], (string)child["parent"]["display"]);
            Assert.Equal(new[] { secret }, Values(child["privilegedData"]));

            // The same name under the same parent is refused with 409 and scimType uniqueness. The
            // same name with no parent is then accepted, which shows uniqueness holds per level.
            var again = await Read(await app.PostAsync("/v2/Containers", Json(new JObject { ["name"] = body["name"], ["parent"] = body["parent"] })), HttpStatusCode.Conflict);
            Assert.Equal("uniqueness", (string)again["scimType"]);
            Assert.Equal("Root Container", (string)(await NewContainer(app, (string)body["name"]))["parent"]["display"]);
        }

        [Fact]
        public async Task Put_replaces_name_and_privileged_data()
        {
            var app = await _fx.ApplicationClient();
            string a = await AppSecret(), b = await AppSecret(), name = NewName();
            var container = await Read(await app.PostAsync("/v2/Containers", Json(new JObject { ["name"] = NewName(), ["privilegedData"] = Refs(a) })), HttpStatusCode.Created);

            // PUT keeps the id and replaces the whole privilegedData list, so a is dropped and
            // only b remains.
            var put = await Read(await app.PutAsync("/v2/Containers/" + container["id"], Json(new JObject { ["name"] = name, ["privilegedData"] = Refs(b) })), HttpStatusCode.OK);
            Assert.Equal((string)container["id"], (string)put["id"]);
            Assert.Equal(name, (string)put["name"]);
            Assert.Equal(new[] { b }, Values(put["privilegedData"]));

            // a name that is taken only under another parent is free at this level
            var other = NewName();
            await NewContainer(app, other, (string)(await NewContainer(app, NewName()))["id"]);
            // An empty privilegedData array clears the list.
            put = await Read(await app.PutAsync("/v2/Containers/" + container["id"], Json(new JObject { ["name"] = other, ["privilegedData"] = new JArray() })), HttpStatusCode.OK);
            Assert.Equal(other, (string)put["name"]);
            Assert.Empty(Values(put["privilegedData"]));
        }

        [Fact]
        public async Task Patch_changes_name_parent_and_privileged_data()
        {
            var app = await _fx.ApplicationClient();
            var parent = await NewContainer(app, NewName());
            var container = await NewContainer(app, NewName());
            string a = await AppSecret(), b = await AppSecret(), name = NewName();
            var url = "/v2/Containers/" + container["id"];

            // One PATCH request applies all three operations: name and parent are replaced, and
            // add links both secret references.
            var patched = await Read(await app.PatchAsync(url, Json(Patch(Op("replace", "name", name), Op("replace", "parent", parent["id"]), Op("add", "privilegedData", Refs(a, b))))), HttpStatusCode.OK);
            Assert.Equal(name, (string)patched["name"]);
            Assert.Equal((string)parent["id"], (string)patched["parent"]["value"]);
            Assert.Equal(new[] { a, b }, Values(patched["privilegedData"]));

            // Removing a privilegedData value drops only the listed reference and keeps b. After
            // parent is removed with a null value, the parent reads as the container URN followed
            // by -1.
            patched = await Read(await app.PatchAsync(url, Json(Patch(Op("remove", "privilegedData", Refs(a)), Op("remove", "parent", null)))), HttpStatusCode.OK);
            Assert.Equal(new[] { b }, Values(patched["privilegedData"]));
            Assert.Equal(ContainerUrn + "-1", (string)patched["parent"]["value"]);
        }

        [Fact]
        public async Task Patch_remove_privileged_data_leaves_the_secret_readable()
        {
            var app = await _fx.ApplicationClient();
            // The secret is created through the service's own /v2/PrivilegedData route, with
            // templateId 9 and one Password item, instead of on the stub.
            var secret = (string)(await Read(await app.PostAsync("/v2/PrivilegedData", Json(new JObject
            {
                ["name"] = NewName(), ["customPrivilegeddata"] = new JObject { ["templateId"] = "9", ["items"] = new JArray(new JObject { ["fieldName"] = "Password", ["itemValue"] = "S3cret!" }) }
            })), HttpStatusCode.Created))["id"];
            var container = await Read(await app.PostAsync("/v2/Containers", Json(new JObject { ["name"] = NewName(), ["privilegedData"] = Refs(secret) })), HttpStatusCode.Created);

            await Read(await app.PatchAsync("/v2/Containers/" + container["id"], Json(Patch(Op("remove", "privilegedData", Refs(secret))))), HttpStatusCode.OK);
            // The secret still reads with 200 after the removal, so unlinking it from a container
            // does not delete it.
            await Read(await app.GetAsync("/v2/PrivilegedData/" + secret), HttpStatusCode.OK);
        }

        [Fact]
        public async Task Delete_removes_container()
        {
            var app = await _fx.ApplicationClient();
            var container = await NewContainer(app, NewName());

            Assert.Equal(HttpStatusCode.NoContent, (await app.DeleteAsync("/v2/Containers/" + container["id"])).StatusCode);
            // the request log holds the status the action answered
            Assert.Contains(await SCIM.Helpers.LogManager.GetLogs(), l => l.Action == "DELETE" && l.RequestURI.AbsoluteUri.EndsWith((string)container["id"]) && l.ResponseStatus == HttpStatusCode.NoContent);
            // After deletion, a PATCH on the same id answers 400, not 404, with does not exist in
            // the detail.
            var gone = await Read(await app.PatchAsync("/v2/Containers/" + container["id"], Json(Patch(Op("replace", "name", NewName())))), HttpStatusCode.BadRequest);
            Assert.Contains("does not exist", (string)gone["detail"]);
        }

        [Fact]
        public async Task Permission_post_gives_user_or_group_rights_mapped_through_the_subscriber()
        {
            var app = await _fx.ApplicationClient();
            var admin = await _fx.AdminClient();
            // The fixture's subscriber is deep-cloned so the edits don't touch the shared object.
            // The advanced notes map third-party right names to stub role names: container
            // permission covers the folder part and privilegeddata permission covers the secret
            // part.
            var subscriber = (JObject)_fx.Subscriber.DeepClone();
            subscriber["notes"] = new JObject
            {
                ["advanced"] = new JArray(
                    new JObject { ["name"] = "container permission", ["thirdPartyValue"] = "Contributor", ["ssValue"] = "Edit" },
                    new JObject { ["name"] = "privilegeddata permission", ["thirdPartyValue"] = "ContainerReader", ["ssValue"] = "List" })
            };
            // Saving the subscriber answers 201, even though this is a PUT to an existing id.
            await Read(await admin.PutAsync("/Subscriber/" + subscriber["id"], Json(subscriber)), HttpStatusCode.Created);
            var container = (string)(await NewContainer(app, NewName()))["id"];
            string user = await StubUser(), group = await StubGroup();

            // For add secret|View, the container part comes back normalised to Add Secret and is
            // the only right echoed, while View becomes the stub permission's secret role.
            var forUser = await Read(await app.PostAsync("/v2/ContainerPermissions", Json(Permission(container, user, null, "add secret|View"))), HttpStatusCode.Created);
            Assert.Equal(user, (string)forUser["user"]["value"]);
            Assert.Equal("Add Secret", (string)forUser["rights"].Single());
            Assert.Equal("View", (string)(await SSPermission(forUser))["secretAccessRoleName"]);

            // Contributor|ContainerReader is translated through the subscriber notes, so the stub
            // stores Edit as the folder role and List as the secret role.
            var forGroup = await Read(await app.PostAsync("/v2/ContainerPermissions", Json(Permission(container, null, group, "Contributor|ContainerReader"))), HttpStatusCode.Created);
            Assert.Equal(group, (string)forGroup["group"]["value"]);
            var ss = await SSPermission(forGroup);
            Assert.Equal(("Edit", "List"), ((string)ss["folderAccessRoleName"], (string)ss["secretAccessRoleName"]));
        }

        [Fact]
        public async Task Permission_post_rejects_missing_container_unknown_or_disabled_user_and_takes_an_invalid_right_as_view()
        {
            var app = await _fx.ApplicationClient();
            var container = (string)(await NewContainer(app, NewName()))["id"];
            string user = await StubUser(), disabled = await StubUser(false);

            // A null container value is refused with 400 and a required message.
            var missing = await Read(await app.PostAsync("/v2/ContainerPermissions", Json(Permission(null, user, null, "View"))), HttpStatusCode.BadRequest);
            Assert.Contains("'container' is required", (string)missing["detail"]);
            // A user id with no stub user and a disabled user both answer 404; the disabled case
            // also says disabled in its detail.
            await Read(await app.PostAsync("/v2/ContainerPermissions", Json(Permission(container, UserUrn + "999999", null, "View"))), HttpStatusCode.NotFound);
            var off = await Read(await app.PostAsync("/v2/ContainerPermissions", Json(Permission(container, disabled, null, "View"))), HttpStatusCode.NotFound);
            Assert.Contains("disabled", (string)off["detail"]);

            // An unknown right is not refused; the permission is created with View.
            var invalid = await Read(await app.PostAsync("/v2/ContainerPermissions", Json(Permission(container, user, null, "Superuser"))), HttpStatusCode.Created);
            Assert.Equal("View", (string)invalid["rights"].Single());
        }

        [Fact]
        public async Task Permissions_get_lists_by_filter_and_paging_and_by_id()
        {
            var app = await _fx.ApplicationClient();
            var container = (string)(await NewContainer(app, NewName()))["id"];
            string group = await StubGroup();
            var forUser = await Read(await app.PostAsync("/v2/ContainerPermissions", Json(Permission(container, await StubUser(), null, "Edit"))), HttpStatusCode.Created);
            var forGroup = await Read(await app.PostAsync("/v2/ContainerPermissions", Json(Permission(container, null, group, "View"))), HttpStatusCode.Created);

            // The container URN sits in double quotes inside the SCIM filter string.
            var list = await Read(await app.GetAsync($"/v2/ContainerPermissions?filter=container eq \"{container}\""), HttpStatusCode.OK);
            Assert.Equal(3, (int)list["totalResults"]); // with the application account's Owner permission
            Assert.Subset(list["Resources"].Select(r => (string)r["id"]).ToHashSet(), new HashSet<string> { (string)forUser["id"], (string)forGroup["id"] });
            // Paging counts from 1. The filter matches 3 permissions, so startIndex 3 with count 2
            // asks for items 3 and 4. Only item 3 exists, so one resource comes back while
            // totalResults stays 3.
            var page = await Read(await app.GetAsync($"/v2/ContainerPermissions?filter=container eq \"{container}\"&startIndex=3&count=2"), HttpStatusCode.OK);
            Assert.Equal((3, 3, 1), ((int)page["totalResults"], (int)page["startIndex"], page["Resources"].Count()));

            // Filtering on group.value matches only the group permission, not the user or owner
            // ones on the same container.
            var byGroup = await Read(await app.GetAsync($"/v2/ContainerPermissions?filter=group.value eq \"{group}\""), HttpStatusCode.OK);
            Assert.Equal((string)forGroup["id"], (string)byGroup["Resources"].Single()["id"]);

            // Reading by id returns the stored user, the echoed Edit right and the container it
            // belongs to.
            var one = await Read(await app.GetAsync("/v2/ContainerPermissions/" + forUser["id"]), HttpStatusCode.OK);
            Assert.Equal(((string)forUser["user"]["value"], "Edit", container), ((string)one["user"]["value"], (string)one["rights"][0], (string)one["container"]["value"]));
        }

        [Fact]
        public async Task Permission_put_replaces_rights()
        {
            var (app, body, permission) = await NewPermission();
            // With Owner|Edit, Owner is echoed as the container right and Edit reaches the stub as
            // the secret role.
            body["rights"] = new JArray("Owner|Edit");

            var put = await Read(await app.PutAsync("/v2/ContainerPermissions/" + permission["id"], Json(body)), HttpStatusCode.OK);
            Assert.Equal((string)permission["id"], (string)put["id"]);
            Assert.Equal("Owner", (string)put["rights"].Single());
            Assert.Equal("Edit", (string)(await SSPermission(put))["secretAccessRoleName"]);

            // the id in the route is the one replaced; the body need not repeat it
            body.Remove("id");
            body["rights"] = new JArray("Edit");
            Assert.Equal("Edit", (string)(await Read(await app.PutAsync("/v2/ContainerPermissions/" + permission["id"], Json(body)), HttpStatusCode.OK))["rights"].Single());
        }

        [Fact]
        public async Task Patch_replaces_rights_and_keeps_them_required()
        {
            var (app, _, permission) = await NewPermission();
            var url = "/v2/ContainerPermissions/" + permission["id"];

            // The PATCH value may be a list of value objects. Edit|List splits as it does on POST:
            // Edit is echoed and List is stored as the secret role.
            var patched = await Read(await app.PatchAsync(url, Json(Patch(Op("replace", "rights", Refs("Edit|List"))))), HttpStatusCode.OK);
            Assert.Equal("Edit", (string)patched["rights"].Single());
            Assert.Equal("List", (string)(await SSPermission(patched))["secretAccessRoleName"]);
            // Removing rights is refused with 400, so a permission always keeps them.
            await Read(await app.PatchAsync(url, Json(Patch(Op("remove", "rights", null)))), HttpStatusCode.BadRequest);

            // every operation counts, the last one last; a field other than rights is not taken as done
            Assert.Equal("View", (string)(await Read(await app.PatchAsync(url, Json(Patch(Op("replace", "rights", "Owner"), Op("replace", "rights", "View")))), HttpStatusCode.OK))["rights"].Single());
            // Replacing user is refused with 400 and scimType mutability.
            Assert.Equal("mutability", (string)(await Read(await app.PatchAsync(url, Json(Patch(Op("replace", "user", new JObject { ["value"] = UserUrn + "1" })))), HttpStatusCode.BadRequest))["scimType"]);
        }

        [Fact]
        public async Task Permission_delete_removes_it()
        {
            var (app, _, permission) = await NewPermission();

            Assert.Equal(HttpStatusCode.NoContent, (await app.DeleteAsync("/v2/ContainerPermissions/" + permission["id"])).StatusCode);
            // Once deleted, the permission reads as 404.
            await Read(await app.GetAsync("/v2/ContainerPermissions/" + permission["id"]), HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task ContainersPermissions_route_serves_the_same_jobs()
        {
            var app = await _fx.ApplicationClient();
            var container = (string)(await NewContainer(app, NewName()))["id"];
            var group = await StubGroup();

            var body = Permission(container, null, group, "View");
            // The ContainersPermissions route runs the same create, read, filter, replace, patch
            // and delete cycle.
            var created = await Read(await app.PostAsync("/v2/ContainersPermissions", Json(body)), HttpStatusCode.Created);
            var url = "/v2/ContainersPermissions/" + created["id"];
            Assert.Equal(group, (string)(await Read(await app.GetAsync(url), HttpStatusCode.OK))["group"]["value"]);
            var list = await Read(await app.GetAsync($"/v2/ContainersPermissions?filter=group.value eq \"{group}\""), HttpStatusCode.OK);
            Assert.Equal((string)created["id"], (string)list["Resources"].Single()["id"]);

            body["id"] = created["id"];
            body["rights"] = new JArray("Edit");
            Assert.Equal("Edit", (string)(await Read(await app.PutAsync(url, Json(body)), HttpStatusCode.OK))["rights"].Single());
            // Here the PATCH value is a plain string instead of a list of value objects, and Owner
            // alone, with no secret part, is accepted.
            Assert.Equal("Owner", (string)(await Read(await app.PatchAsync(url, Json(Patch(Op("replace", "rights", "Owner")))), HttpStatusCode.OK))["rights"].Single());
            Assert.Equal(HttpStatusCode.NoContent, (await app.DeleteAsync(url)).StatusCode);
        }
    }
}
