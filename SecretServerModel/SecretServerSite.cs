/*
 * Site entry with id, name and active flag. SiteId reads as 0 when the property is absent.
 */
using Newtonsoft.Json;

namespace SecretServer.Model
{
    public class SecretServerSite
    {
        [JsonProperty("siteId")]
        public int SiteId { get; set; }

        [JsonProperty("siteName")]
        public string SiteName { get; set; }

        [JsonProperty("active")]
        public bool Active { get; set; }
    }
}
