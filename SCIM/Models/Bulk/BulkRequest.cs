using Newtonsoft.Json;

namespace SCIM.Models
{
    /// <summary>
    /// A SCIM bulk request (RFC 7644 3.7): the operations to run in order, and after how many errors to stop.
    /// </summary>
    public class BulkRequest
    {
        /// <summary>
        /// Null when the client sent no failOnErrors.
        /// </summary>
        [JsonProperty("failOnErrors")]
        public int? FailOnErrors { get; set; }

        /// <summary>
        /// Capital "Operations" is the member name RFC 7644 uses in bulk messages.
        /// </summary>
        [JsonProperty("Operations")]
        public List<BulkRequestOperation> Operations { get; set; }
    }
}
