using System;
using Newtonsoft.Json;

namespace SCIM.Models.ContainerPermissions
{
    /// <summary>
    /// The container, user or group of a ContainerPermission: its SCIM id (URN), display name, name and reference.
    /// </summary>
    public class ContainerPermissionReference
    {
        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("$ref")]
        public Uri Ref { get; set; }

        [JsonProperty("display")]
        public string Display { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
