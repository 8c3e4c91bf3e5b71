using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SCIM.Models
{
    /// <summary>
    /// The result of one bulk operation: location and version of the resource, its status, the error response on
    /// failure; Value is the id of the resource created under BulkId, which later operations refer to as "bulkId:...".
    /// </summary>
    public class BulkResponseOperation
    {
        [JsonProperty("location")]
        public Uri Location { get; set; }

        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("bulkId")]
        public string BulkId { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        /// <summary>
        /// Without a string enum converter this is written as a number, e.g. 201 for Created.
        /// </summary>
        [JsonProperty("status")]
        public HttpStatusCode Status { get; set; }

        [JsonProperty("response")]
        public JObject Response { get; set; }

        /// <summary>
        /// Not serialized; it only carries the created id for resolving "bulkId:..." references in
        /// later operations.
        /// </summary>
        [JsonIgnore]
        public string Value { get; set; }
    }
}
