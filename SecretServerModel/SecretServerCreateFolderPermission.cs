/*
 * Request body that grants a user folder and secret access roles on a folder. Unset ids serialize
 * as JSON null, because Newtonsoft includes nulls by default.
 */
using Newtonsoft.Json;

namespace SecretServer.Model
{
    public class SecretServerCreateFolderPermission
    {
        [JsonProperty("folderId")]
        public int? FolderId { get; set; }

        [JsonProperty("userId")]
        public int? UserId { get; set; }

        [JsonProperty("folderAccessRoleName")]
        public string FolderAccessRoleName { get; set; }

        [JsonProperty("secretAccessRoleName")]
        public string SecretAccessRoleName { get; set; }
    }
}
