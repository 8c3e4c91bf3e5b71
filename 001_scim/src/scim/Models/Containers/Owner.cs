using System;
using Newtonsoft.Json;

namespace SCIM.Models.Containers
{
    /// <summary>
    /// The owner (user) of a Container: its SCIM id (URN), display name and reference.
    /// </summary>
    public class Owner
    {
        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("$ref")]
        public Uri Ref { get; set; }

        [JsonProperty("display")]
        public string Display { get; set; }
    }
}
