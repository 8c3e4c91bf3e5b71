using System;
using Newtonsoft.Json;

namespace SCIM.Models.Users
{
    /// <summary>
    /// A group the User belongs to: its SCIM id (URN), display name and reference.
    /// </summary>
    public class UserGroup
    {
        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("$ref")]
        public Uri Ref { get; set; }

        [JsonProperty("display")]
        public string Display { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }
}
