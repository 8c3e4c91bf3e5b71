using Newtonsoft.Json;
using SCIM.Helpers;

namespace SCIM.Models.Role
{
    /// <summary>
    /// A Secret Server role as a SCIM resource: id, value and display (the role name), enabled, meta.
    /// </summary>
    public class RoleExtension : Users.Role
    {
        /// <summary>
        /// Meta gets "Role"; the base ResourceReference has no Id or Meta, so both are declared
        /// here.
        /// </summary>
        public RoleExtension()
        {
            Meta = new ResourceMetadata("Role");
        }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("schemas")]
        public string[] Schemas => new[] { ScimConstants.SCHEMAS.Role };

        /// <summary>
        /// Non-nullable, so an absent "enabled" reads as false.
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("meta")]
        public ResourceMetadata Meta { get; set; }
    }
}
