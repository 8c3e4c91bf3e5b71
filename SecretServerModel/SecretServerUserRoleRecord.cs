/*
 * Pairs one role's name with its id, read from the name and roleId keys.
 */
using Newtonsoft.Json;

namespace SecretServer.Model
{
    public class SecretServerUserRoleRecord
    {

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("roleId")]
        public string RoleId { get; set; }
    }
}
