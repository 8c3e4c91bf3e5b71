/*
 * One permission entry on a secret, with the secret access role it grants. Group and user ids are
 * nullable, so one entry may carry either. SecretId is a plain int, and a JSON null there throws.
 */
using Newtonsoft.Json;

namespace SecretServer.Model
{
    public class SecretServerSecretPermission
    {
        [JsonProperty("id")]
        public int id { get; set; }

        [JsonProperty("secretId")]
        public int SecretId { get; set; }

        [JsonProperty("groupId")]
        public int? groupId { get; set; }

        [JsonProperty("groupName")]
        public string groupName { get; set; }

        [JsonProperty("userId")]
        public int? userId { get; set; }

        [JsonProperty("userName")]
        public string userName { get; set; }

        [JsonProperty("secretAccessRoleName")]
        public string secretAccessRoleName { get; set; }
    }
}
