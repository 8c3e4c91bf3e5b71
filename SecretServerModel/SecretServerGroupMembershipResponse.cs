/*
 * Wraps the records array of a group membership listing as SecretServerUserGroupRecord items.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SecretServer.Model
{
    public class SecretServerGroupMembershipResponse
    {
        [JsonProperty("records")]
        public List<SecretServerUserGroupRecord> Records { get; set; }
    }
}
