using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SCIM.Models
{
    /// <summary>
    /// One operation of a bulk request: method, path (e.g. /Users/{id}), the client's bulkId and the resource data.
    /// </summary>
    public class BulkRequestOperation
    {
        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("bulkId")]
        public string BulkId { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        /// <summary>
        /// Kept as a raw JToken because the shape of the data depends on the resource type in Path.
        /// </summary>
        [JsonProperty("data")]
        public JToken Data { get; set; }
    }
}
