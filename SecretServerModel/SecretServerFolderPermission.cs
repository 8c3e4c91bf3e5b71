/*
 * One permission entry on a folder, with folder and secret access role names. Its group and user
 * ids are nullable, so an entry may carry only one of them. The lowercase property names do not
 * matter on the wire, since JsonProperty sets the JSON names.
 */
using Newtonsoft.Json;

namespace SecretServer.Model
{
    public class SecretServerFolderPermission
    {
        [JsonProperty("id")]
        public int id { get; set; }

        [JsonProperty("folderId")]
        public int folderId { get; set; }

        [JsonProperty("groupId")]
        public int? groupId { get; set; }

        [JsonProperty("groupName")]
        public string groupName { get; set; }

        [JsonProperty("userId")]
        public int? userId { get; set; }

        [JsonProperty("userName")]
        public string userName { get; set; }

        [JsonProperty("folderAccessRoleName")]
        public string folderAccessRoleName { get; set; }

        [JsonProperty("secretAccessRoleName")]
        public string secretAccessRoleName { get; set; }
    }
}
