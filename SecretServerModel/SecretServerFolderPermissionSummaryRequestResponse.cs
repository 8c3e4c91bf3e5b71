/*
 * Folder permission list reduced to user ids. An entry without a userId yields a null UserId, so
 * readers must allow for nulls.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SecretServer.Model
{
    public class SecretServerFolderPermissionSummaryRequestResponse
    {
        [JsonProperty("records")]
        public List<SecretServerFolderPermissionRecord> Records { get; set; }
    }

    public class SecretServerFolderPermissionRecord
    {
        [JsonProperty("userId")]
        public int? UserId { get; set; }
    }
}
