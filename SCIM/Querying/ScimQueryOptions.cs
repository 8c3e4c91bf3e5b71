using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace SCIM.Querying
{
    /// <summary>
    /// SCIM query parameters (RFC 7644 3.4.2, 3.4.3, 3.9): from the query string of a GET, or from the
    /// SearchRequest body of a POST .../search (see <see cref="ScimQueryOptionsBinder"/>).
    /// </summary>
    [ModelBinder(typeof(ScimQueryOptionsBinder))]
    public class ScimQueryOptions
    {
        [JsonProperty("filter")]
        public string? Filter { get; set; }

        [JsonProperty("attributes")]
        public List<string> Attributes { get; set; } = new List<string>();

        [JsonProperty("excludedAttributes")]
        public List<string> ExcludedAttributes { get; set; } = new List<string>();

        [JsonProperty("sortBy")]
        public string? SortBy { get; set; }

        [JsonProperty("sortOrder")]
        public string? SortOrder { get; set; }

        /// <summary>
        /// startIndex is 1-based, so 1 is the first result.
        /// </summary>
        [JsonProperty("startIndex")]
        public int StartIndex { get; set; } = 1;

        /// <summary>
        /// Page size is 10 when count is absent. The binder raises negatives to 0, and attribute
        /// lists start empty rather than null.
        /// </summary>
        [JsonProperty("count")]
        public int Count { get; set; } = 10;
    }
}
