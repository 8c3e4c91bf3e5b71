/*
 * Request body that grants a secret access role on a secret to a user or a group. Unset ids
 * serialize as JSON null under Newtonsoft defaults.
 */
using Newtonsoft.Json;

namespace SecretServer.Model
{
    public class SecretServerCreateSecretPermission
    {
        [JsonProperty("secretId")]
        public int? SecretId { get; set; }

        [JsonProperty("userId")]
        public int? UserId { get; set; }

        [JsonProperty("groupId")]
        public int? GroupId { get; set; }

        [JsonProperty("secretAccessRoleName")]
        public string SecretAccessRoleName { get; set; }
    }
}
