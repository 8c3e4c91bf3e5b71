using System;
using Newtonsoft.Json;

namespace SCIM.Models.Users
{
    /// <summary>
    /// The manager of an enterprise User: the manager's id, reference and display name.
    /// </summary>
    public class Manager
    {
        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("$ref")]
        public Uri Ref { get; set; }

        /// <summary>
        /// Written as "displayName", unlike ResourceReference's "display".
        /// </summary>
        [JsonProperty("displayName")]
        public string Display { get; set; }
    }
}
