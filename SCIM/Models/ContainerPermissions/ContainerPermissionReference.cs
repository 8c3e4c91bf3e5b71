using Newtonsoft.Json;

namespace SCIM.Models.ContainerPermissions
{
    /// <summary>
    /// The container, user or group of a ContainerPermission: its SCIM id (URN), display name, name and reference.
    /// </summary>
    public class ContainerPermissionReference : ResourceReference
    {
        /// <summary>
        /// Adds the name alongside the inherited value, $ref and display.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
