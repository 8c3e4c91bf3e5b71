/*
 * An access request on a secret, together with the page wrapper that lists such requests.
 * StartDate and ExpirationDate are nullable, so requests without dates still deserialize. Status
 * and RequestComment are kept as free text.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SecretServer.Model
{
    public class SecretServerSecretAccessRequest
    {
        [JsonProperty("secretId")]
        public int? SecretId { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("requestComment")]
        public string RequestComment { get; set; }

        [JsonProperty("startDate")]
        public DateTime? StartDate { get; set; }

        [JsonProperty("expirationDate")]
        public DateTime? ExpirationDate { get; set; }
    }

    public class SecretServerSecretAccessRequestSummaryRequestResponse
    {
        [JsonProperty("records")]
        public List<SecretServerSecretAccessRequest> Records { get; set; }
    }
}
