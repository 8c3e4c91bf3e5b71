/*
 * Lists the groups assigned to a role, read from the records array. GroupId is a plain int, so a
 * JSON null there makes deserialization throw. Enabled and Personal read as false when they are
 * absent.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SecretServer.Model
{
    public class SecretServerRoleGroupsSummaryRequestResponse
    {
        [JsonProperty("records")]
        public List<SecretServerRoleGroupRecord> RoleGroups { get; set; }
    }

    public class SecretServerRoleGroupRecord
    {
        [JsonProperty("groupId")]
        public int GroupId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("personal")]
        public bool Personal { get; set; }
    }
}
