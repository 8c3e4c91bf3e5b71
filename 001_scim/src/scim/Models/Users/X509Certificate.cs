using Newtonsoft.Json;

namespace SCIM.Models.Users
{
    /// <summary>
    /// An X.509 certificate (base64) of a User.
    /// </summary>
    public class X509Certificate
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
