using Newtonsoft.Json;
using SCIM.Helpers;
using SCIM.Models.ContainerPermissions;

namespace SCIM.Models.PrivilegedData
{
    /// <summary>
    /// A privileged data (secret) permission: the privileged data, the user or the group it is given to, and its rights.
    /// </summary>
    public class PrivilegedDataPermission : Resource
    {
        /// <summary>
        /// All three references start empty, so callers can set Value on them without a null check;
        /// Meta gets "PrivilegedDataPermission".
        /// </summary>
        public PrivilegedDataPermission()
        {
            Meta = new ResourceMetadata("PrivilegedDataPermission");
            PrivilegedData = new ContainerPermissionReference();
            User = new ContainerPermissionReference();
            Group = new ContainerPermissionReference();
        }

        /// <summary>
        /// The URN comes from ScimConstants, unlike the sibling models, which inline theirs.
        /// </summary>
        [JsonProperty("schemas")]
        public string[] Schemas => new[] { ScimConstants.SCHEMAS.PrivilegedDataPermission };

        [JsonProperty("privilegedData")]
        public ContainerPermissionReference PrivilegedData { get; set; }

        [JsonProperty("user")]
        public ContainerPermissionReference User { get; set; }

        [JsonProperty("group")]
        public ContainerPermissionReference Group { get; set; }

        [JsonProperty("rights")]
        public string[] Rights { get; set; }
    }
}
