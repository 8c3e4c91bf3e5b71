using System;
using Newtonsoft.Json;

namespace SCIM.Models.Containers
{
    /// <summary>
    /// A privileged data (secret) held by a Container: its SCIM id (URN), display name and reference.
    /// </summary>
    public class ContainerPrivilegedData
    {
        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("$ref")]
        public Uri Ref { get; set; }

        [JsonProperty("display")]
        public string Display { get; set; }
    }
}
