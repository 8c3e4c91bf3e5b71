using Newtonsoft.Json;

namespace SCIM.Models.Users
{
    /// <summary>
    /// The directory a Secret Server user comes from: source (domain name) and its identifier there.
    /// </summary>
    public class Link
    {
        /// <summary>
        /// Lowercase property names kept as they stand; source is the domain name.
        /// </summary>
        [JsonProperty("source")]
        public string source { get; set; }

        [JsonProperty("nativeIdentifier")]
        public string nativeIdentifier { get; set; }
    }
}
