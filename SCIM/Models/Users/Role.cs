using Newtonsoft.Json;

namespace SCIM.Models.Users
{
    /// <summary>
    /// A Secret Server role of the User: its SCIM id (URN), display name and reference.
    /// </summary>
    public class Role : ResourceReference
    {
        /// <summary>
        /// Adds type to the inherited value, $ref and display.
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }
    }
}
