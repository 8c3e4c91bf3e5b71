using Newtonsoft.Json;

namespace SCIM.Models
{
    /// <summary>
    /// A reference to another SCIM resource (a member, parent, owner, role, ...): its SCIM id (URN), display name and $ref.
    /// </summary>
    public abstract class ResourceReference
    {
        /// <summary>
        /// Holds the referenced resource's SCIM id in "schema:id" form.
        /// </summary>
        [JsonProperty("value")]
        public string Value { get; set; }

        /// <summary>
        /// Serialized under the SCIM name "$ref".
        /// </summary>
        [JsonProperty("$ref")]
        public Uri Ref { get; set; }

        [JsonProperty("display")]
        public string Display { get; set; }
    }
}
