/*
 * A folder as returned by Secret Server. The ids are plain ints, so a JSON null in them makes
 * Newtonsoft throw. An absent id reads as 0, and an absent flag reads as false.
 */
using Newtonsoft.Json;

namespace SecretServer.Model
{
    public class SecretServerFolder
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("folderName")]
        public string FolderName { get; set; }

        [JsonProperty("folderPath")]
        public string FolderPath { get; set; }

        [JsonProperty("parentFolderId")]
        public int ParentFolderId { get; set; }

        [JsonProperty("folderTypeId")]
        public int FolderTypeId { get; set; }

        [JsonProperty("inheritPermissions")]
        public bool InheritPermissions { get; set; }

        [JsonProperty("inheritSecretPolicy")]
        public bool InheritSecretPolicy { get; set; }
    }
}
