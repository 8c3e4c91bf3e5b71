/*
 * SCIM resource for a container, carrying its naming fields, parent, owner and attached privileged
 * data, serialized under lowercase JSON names.
 */
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace SCIM.Models.Containers
{
    public class Container : Resource
    {
        /// <summary>
        /// Built on every get and has no setter, so output always carries this one schema URN and
        /// incoming values are not bound.
        /// </summary>
        [JsonProperty("schemas")]
        public string[] Schemas
        {
            get
            {
                return new string[]
                {
                    "urn:ietf:params:scim:schemas:pam:1.0:Container"
                };
            }
        }

        /// <summary>
        /// Sets Meta to resource type "Container" and fills the nested objects and list so a new
        /// instance serializes them as empty values rather than null.
        /// </summary>
        public Container()
        {
            Meta = new ResourceMetadata("Container");
            Owner = new Owner();
            Parent = new Parent();
            PrivilegedData = new List<ContainerPrivilegedData>();
        }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("parent")]
        public Parent Parent { get; set; }

        [JsonProperty("owner")]
        public Owner Owner { get; set; }

        [JsonProperty("privilegedData")]
        public IEnumerable<ContainerPrivilegedData> PrivilegedData { get; set; }
    }
}
