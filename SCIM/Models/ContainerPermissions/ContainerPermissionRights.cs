using Newtonsoft.Json;

namespace SCIM.Models.ContainerPermissions
{
    /// <summary>
    /// One right of a ContainerPermission given as {"value": ...} in a PATCH.
    /// </summary>
    public class ContainerPermissionRights
    {
        /// <summary>
        /// Lowercase "value" is the key used in the PATCH body.
        /// </summary>
        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
