using Newtonsoft.Json;

namespace SCIM.Models
{
    /// <summary>
    /// A SCIM bulk response (RFC 7644 3.7): the result of each operation that ran.
    /// </summary>
    public class BulkResponse
    {
        /// <summary>
        /// Defaults to the BulkResponse message URN, so every new response carries it without
        /// setting it.
        /// </summary>
        [JsonProperty("schemas")]
        public string[] Schemas { get; set; } = new[] { "urn:ietf:params:scim:api:messages:2.0:BulkResponse" };

        [JsonProperty("Operations")]
        public List<BulkResponseOperation> Operations { get; set; }
    }
}
