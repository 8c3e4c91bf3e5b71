/*
 * SCIM Group model whose constructor sets Meta with resource type "Group" and an empty Members
 * list, so a new group serializes with both; Member is a bare ResourceReference carrying value,
 * $ref and display.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SCIM.Models
{
    /// <summary>
    /// SCIM core Group (RFC 7643 4.2), a Secret Server group.
    /// </summary>
    public class Group : Resource
    {
        public Group()
        {
            Meta = new ResourceMetadata("Group");
            Members = new List<Member>();
        }

        [JsonProperty("schemas")]
        public string[] Schemas => new[] { "urn:ietf:params:scim:schemas:core:2.0:Group" };

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("members")]
        public List<Member> Members { get; set; }
    }

    public class Member : ResourceReference
    {
    }
}
