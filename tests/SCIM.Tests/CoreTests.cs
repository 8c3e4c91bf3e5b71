using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCIM.Tests
{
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
            var response = await _fx.Client.PostAsync("/PingSecretServer", new StringContent(new JObject { ["baseURI"] = "http://" + _fx.SSBase }.ToString(), System.Text.Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // the stand-in answers on its port, so the https probe reaches it (and fails its handshake, not its connect)
            Assert.Equal("\"UseHTTPS\"", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Schemas_list_and_lookup()
        {
            var list = JObject.Parse(await _fx.Client.GetStringAsync("/v2/schemas"));
            Assert.Contains(list["Resources"], s => (string)s["id"] == "urn:ietf:params:scim:schemas:core:2.0:User");
            Assert.Equal((int)list["totalResults"], list["Resources"].Count());

            var group = JObject.Parse(await _fx.Client.GetStringAsync("/v2/schemas/urn:ietf:params:scim:schemas:core:2.0:Group"));
            Assert.Equal("Group", (string)group["name"]);

            var unknown = await _fx.Client.GetAsync("/v2/schemas/NoSuchSchema");
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        }
    }
}
