/*
 * Search result that keeps only each secret's id, name and site. Each SecretList entry is one
 * secret, despite the class name.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SecretServer.Model
{
    public class SecretServerSecretsSummaryRequestResponse
    {
        [JsonProperty("records")]
        public List<SecretList> Records { get; set; }
    }

    public class SecretList
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("siteId")]
        public int SiteId { get; set; }
    }
}
