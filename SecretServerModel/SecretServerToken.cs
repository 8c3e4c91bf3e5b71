/*
 * Holds an OAuth 2.0 style token response plus two values that such a response does not carry.
 */
using System;
using Newtonsoft.Json;

namespace SecretServer.Model
{
    public class SecretServerToken
    {
        [JsonProperty("access_token")]
        public string TokenValue { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        /// <summary>
        /// Kept as a string count of seconds. To get an expiry time it must be parsed: "1200" means
        /// now plus 1200 seconds.
        /// </summary>
        [JsonProperty("expires_in")]
        public string ExpiresIn { get; set; }

        /// <summary>
        /// ExpiresTime and OwnerType have no attribute, so they bind only to keys matching their
        /// own names. Unless assigned, they stay at DateTime.MinValue and null.
        /// </summary>
        public DateTime ExpiresTime { get; set; }
        public string OwnerType { get; set; }
    }
}
