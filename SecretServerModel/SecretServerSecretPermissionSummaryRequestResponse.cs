/*
 * Wraps the records array of a secret permission listing. An absent array leaves Records null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SecretServer.Model
{
    public class SecretServerSecretPermissionSummaryRequestResponse
    {
        [JsonProperty("records")]
        public List<SecretServerSecretPermission> Records { get; set; }
    }
}
