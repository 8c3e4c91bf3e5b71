using Newtonsoft.Json;

namespace SCIM.Models.Users
{
    /// <summary>
    /// A group the User belongs to: its SCIM id (URN), display name and reference.
    /// </summary>
    public class UserGroup : ResourceReference
    {
        /// <summary>
        /// SCIM's membership type of this group, such as "direct" or "indirect".
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }
    }
}
