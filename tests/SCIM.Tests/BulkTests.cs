/*
 * Drives the SCIM bulk endpoint with the application token. Each test sends one request of ordered
 * operations and reads the per-operation results from the Operations array of the answer. Helpers
 * build the user and operation bodies. Later steps check the effects through the ordinary /v2 GET
 * routes.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCIM.Tests
{
    /// <summary>POST /v2/bulk with the application token of the real login chain: operations run in-process, in order.</summary>
    [Collection("service")]
    public class BulkTests
    {
        private readonly ServiceFixture _fx;
        public BulkTests(ServiceFixture fx) => _fx = fx;

        /// <summary>
        /// Names are b plus ten hex digits of a new GUID, so repeated runs don't clash on userName
        /// or displayName.
        /// </summary>
        private static string NewName() => "b" + Guid.NewGuid().ToString("N").Substring(0, 10);

        private static JObject User(string userName) => new JObject
        {
            ["userName"] = userName, ["name"] = new JObject { ["givenName"] = "G", ["familyName"] = "F" },
            ["emails"] = new JArray(new JObject { ["value"] = userName + "@example.com", ["primary"] = true }), ["active"] = true
        };

        private static JObject Op(string method, string path, string bulkId = null, JObject data = null) =>
            new JObject { ["method"] = method, ["path"] = path, ["bulkId"] = bulkId, ["data"] = data };

        /// <summary>
        /// With failOnErrors 1, the batch stops at the first failed operation. Read is given 200,
        /// and the returned array holds one entry for each operation that ran.
        /// </summary>
        private async Task<JArray> Bulk(HttpClient app, params JObject[] operations) =>
            (JArray)(await ServiceFixture.Read(await app.PostAsync("/v2/bulk", ServiceFixture.Json(new JObject { ["failOnErrors"] = 1, ["Operations"] = new JArray(operations) })), HttpStatusCode.OK))["Operations"];

        [Fact]
        public async Task Bulk_runs_post_put_patch_delete_with_bulkId_references()
        {
            var app = await _fx.ApplicationClient();
            string userName = NewName(), group = NewName();
            // The member value bulkId:u refers to the user posted with bulkId u earlier in the
            // same request. Reading the group back shows it was resolved to that user's new id.
            var created = await Bulk(app, Op("POST", "/Users", "u", User(userName)),
                Op("POST", "/Groups", "g", new JObject { ["displayName"] = group, ["members"] = new JArray(new JObject { ["value"] = "bulkId:u" }) }));
            Assert.Equal(new[] { 201, 201 }, created.Select(o => (int)o["status"]));
            // The new id is the last path segment of each result's location.
            var userId = ((string)created[0]["location"]).Split('/').Last();
            var groupId = ((string)created[1]["location"]).Split('/').Last();
            var members = (await ServiceFixture.Read(await app.GetAsync("/v2/groups/" + groupId), HttpStatusCode.OK))["members"];
            Assert.Equal(userId, (string)members.Single()["value"]);

            var patch = new JObject
            {
                ["schemas"] = new JArray("urn:ietf:params:scim:api:messages:2.0:PatchOp"),
                ["Operations"] = new JArray(new JObject { ["op"] = "replace", ["path"] = "displayName", ["value"] = "Renamed" })
            };
            // PUT and PATCH answer 200, DELETE answers 204, and the PATCH result's location still
            // ends with the user id.
            var changed = await Bulk(app, Op("PUT", "/Groups/" + groupId, null, new JObject { ["displayName"] = group + "x", ["members"] = new JArray() }),
                Op("PATCH", "/Users/" + userId, null, patch), Op("DELETE", "/Groups/" + groupId));
            Assert.Equal(new[] { 200, 200, 204 }, changed.Select(o => (int)o["status"]));
            Assert.EndsWith(userId, (string)changed[1]["location"]);
            Assert.Equal("Renamed", (string)(await ServiceFixture.Read(await app.GetAsync("/v2/users/" + userId), HttpStatusCode.OK))["displayName"]);
        }

        [Fact]
        public async Task Bulk_stops_at_failOnErrors_and_refuses_too_many_operations()
        {
            var app = await _fx.ApplicationClient();
            // The first user carries only a userName and fails with 400. The second, valid
            // operation then never runs, so only one result comes back.
            var ran = await Bulk(app, Op("POST", "/Users", "bad", new JObject { ["userName"] = NewName() }), Op("POST", "/Users", "good", User(NewName())));
            Assert.Equal(400, (int)ran.Single()["status"]);

            // A body of 1001 operations is refused as a whole with 413; this request sets no
            // failOnErrors.
            var tooMany = Enumerable.Range(0, 1001).Select(_ => Op("DELETE", "/Users/x")).ToArray();
            await ServiceFixture.Read(await app.PostAsync("/v2/bulk", ServiceFixture.Json(new JObject { ["Operations"] = new JArray(tooMany) })), HttpStatusCode.RequestEntityTooLarge);
        }
    }
}
