using System.Collections.Generic;
using Newtonsoft.Json;

namespace SCIMConnector.Models.Patch
{
    /// <summary>
    /// SCIM PATCH request body (RFC 7644 3.5.2).
    /// </summary>
    public class PatchRequest
    {
        [JsonProperty("schemas")]
        public List<string> Schemas { get; set; } = new List<string>();

        /// <summary>
        /// Null when the body has no Operations member; there is no default list.
        /// </summary>
        [JsonProperty("Operations")]
        public List<Operation> Operations { get; set; }
    }
}
