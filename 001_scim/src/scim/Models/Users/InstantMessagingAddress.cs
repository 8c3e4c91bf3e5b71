using Newtonsoft.Json;

namespace SCIM.Models.Users
{
    /// <summary>
    /// An instant messaging address of a User.
    /// </summary>
    public class InstantMessagingAddress
    {
        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("display")]
        public string Display { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("primary")]
        public bool Primary { get; set; }
    }
}
