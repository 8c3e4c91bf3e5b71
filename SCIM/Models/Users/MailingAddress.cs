/*
 * One entry of a User's addresses list, mapped by Newtonsoft.Json attributes to the lower-camel
 * SCIM names; every field is optional and is kept as it was written.
 */
using Newtonsoft.Json;

namespace SCIM.Models.Users
{
    /// <summary>
    /// A physical mailing address of a User (RFC 7643 4.1.2, addresses).
    /// </summary>
    public class MailingAddress
    {
        [JsonProperty("formatted")]
        public string Formatted { get; set; }

        [JsonProperty("streetAddress")]
        public string StreetAddress { get; set; }

        [JsonProperty("locality")]
        public string Locality { get; set; }

        [JsonProperty("region")]
        public string Region { get; set; }

        [JsonProperty("postalCode")]
        public string PostalCode { get; set; }

        [JsonProperty("country")]
        public string Country { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// A bool, so an address sent without primary reads as false.
        /// </summary>
        [JsonProperty("primary")]
        public bool Primary { get; set; }
    }
}
