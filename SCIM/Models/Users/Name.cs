/*
 * Holds a User's name parts under their SCIM JSON names; each is a plain string and is null when
 * the request leaves it out.
 */
using Newtonsoft.Json;

namespace SCIM.Models.Users
{
    /// <summary>
    /// The components of a User's name (RFC 7643 4.1.1).
    /// </summary>
    public class Name
    {
        /// <summary>
        /// Kept as sent, not built from the other parts, so it can disagree with them.
        /// </summary>
        [JsonProperty("formatted")]
        public string Formatted { get; set; }

        [JsonProperty("familyName")]
        public string FamilyName { get; set; }

        [JsonProperty("givenName")]
        public string GivenName { get; set; }

        [JsonProperty("middleName")]
        public string MiddleName { get; set; }

        [JsonProperty("honorificPrefix")]
        public string HonorificPrefix { get; set; }

        [JsonProperty("honorificSuffix")]
        public string HonorificSuffix { get; set; }
    }
}
