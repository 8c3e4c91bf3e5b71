using System;
using Newtonsoft.Json;

namespace SCIM.Models
{
    /// <summary>
    /// Attributes common to every SCIM resource (RFC 7643 3.1): id, externalId, meta.
    /// </summary>
    public abstract class Resource
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("externalId")]
        public string ExternalId { get; set; }

        /// <summary>
        /// Set by each subclass constructor to its own resource type.
        /// </summary>
        [JsonProperty("meta")]
        public ResourceMetadata Meta { get; set; }
    }
}
