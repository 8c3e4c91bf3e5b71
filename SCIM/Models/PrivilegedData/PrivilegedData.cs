/*
 * SCIM resource for one privileged data item with name, display name, description and type.
 */
using System;
using System.Web;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace SCIM.Models.PrivilegedData
{
    public class PrivilegedData : Resource
    {
        /// <summary>
        /// Getter-only, so every serialized item reports this single fixed schema URN.
        /// </summary>
        [JsonProperty("schemas")]
        public string[] Schemas
        {
            get
            {
                return new string[]
                {
                    "urn:ietf:params:scim:schemas:pam:1.0:PrivilegedData"
                };
            }
        }

        public PrivilegedData()
        {
            // Tags Meta with resource type "PrivilegedData".
            Meta = new ResourceMetadata("PrivilegedData");
        }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }
}
