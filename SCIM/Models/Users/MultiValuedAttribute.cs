using Newtonsoft.Json;

namespace SCIM.Models.Users
{
    /// <summary>
    /// The sub-attributes of a multi-valued SCIM attribute (RFC 7643 2.4): value, display, type, primary.
    /// </summary>
    public abstract class MultiValuedAttribute
    {
        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("display")]
        public string Display { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// False when absent; RFC 7643 allows true on at most one value of an attribute.
        /// </summary>
        [JsonProperty("primary")]
        public bool Primary { get; set; }
    }
}
