/*
 * Holds one page of results in the SCIM ListResponse shape, under its Newtonsoft.Json names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SCIM.Querying
{
    /// <summary>
    /// SCIM ListResponse (RFC 7644 3.4.2): one page of query results.
    /// </summary>
    public class ScimListResponse
    {
        [JsonProperty("schemas")]
        public string[] Schemas { get; set; } = new[] { "urn:ietf:params:scim:api:messages:2.0:ListResponse" };

        [JsonProperty("totalResults")]
        public int TotalResults { get; set; }

        [JsonProperty("itemsPerPage")]
        public int ItemsPerPage { get; set; }

        [JsonProperty("startIndex")]
        public int StartIndex { get; set; }

        /// <summary>
        /// Capitalized as the RFC names it; typed as object, so each resource serializes with the
        /// properties of its own runtime type.
        /// </summary>
        [JsonProperty("Resources")]
        public IEnumerable<object> Resources { get; set; }
    }
}
