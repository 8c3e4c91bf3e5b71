using Newtonsoft.Json;

namespace SCIM.Models.ContainerPermissions
{
    /// <summary>
    /// A container (folder) permission: the container, the user or the group it is given to, and its rights
    /// ("container right" or "container right|privileged data right").
    /// </summary>
    public class ContainerPermission : Resource
    {
        /// <summary>
        /// Getter-only and builds a new array on each read, so it is written out but never taken
        /// from incoming JSON.
        /// </summary>
        [JsonProperty("schemas")]
        public string[] Schemas
        {
            get
            {
                return new string[]
                {
                    "urn:ietf:params:scim:schemas:pam:1.0:ContainerPermission"
                };
            }
        }

        /// <summary>
        /// Container, User and Group start as empty references, so they are null only if incoming
        /// JSON sets them to null.
        /// </summary>
        public ContainerPermission()
        {
            Meta = new ResourceMetadata("ContainerPermission");
            Container = new ContainerPermissionReference();
            User = new ContainerPermissionReference();
            Group = new ContainerPermissionReference();
        }

        [JsonProperty("container")]
        public ContainerPermissionReference Container { get; set; }

        [JsonProperty("user")]
        public ContainerPermissionReference User { get; set; }

        [JsonProperty("group")]
        public ContainerPermissionReference Group { get; set; }

        [JsonProperty("rights")]
        public string[] Rights { get; set; }
    }
}
