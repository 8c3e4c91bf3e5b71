/*
 * Holds a resource's meta attribute; its only constructor takes the type name, so subclasses such
 * as Group supply it when they are built, while created, lastModified, location and version stay
 * null until set.
 */
using System;
using Newtonsoft.Json;

namespace SCIM.Models
{
    /// <summary>
    /// The "meta" attribute of a SCIM resource (RFC 7643 3.1).
    /// </summary>
    public class ResourceMetadata
    {
        public ResourceMetadata(string resourceType)
        {
            ResourceType = resourceType;
        }

        [JsonProperty("resourceType")]
        public string ResourceType { get; set; }

        [JsonProperty("created")]
        public DateTime? Created { get; set; }

        [JsonProperty("lastModified")]
        public DateTime? LastModified { get; set; }

        [JsonProperty("location")]
        public Uri Location { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
