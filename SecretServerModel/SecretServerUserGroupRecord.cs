/*
 * Links one user to one group, carrying the id, name and domain id of each side as the server
 * reports them.
 */
using Newtonsoft.Json;

namespace SecretServer.Model
{
    public class SecretServerUserGroupRecord
    {

        /// <summary>
        /// UserId and GroupId are strings, so numeric JSON ids arrive as text. The two domain ids
        /// are ints and throw on a JSON null.
        /// </summary>
        [JsonProperty("userId")]
        public string UserId { get; set; }

        [JsonProperty("userName")]
        public string UserName { get; set; }

        [JsonProperty("userDomainId")]
        public int UserDomainId { get; set; }

        [JsonProperty("groupId")]
        public string GroupId { get; set; }

        [JsonProperty("groupName")]
        public string GroupName { get; set; }

        [JsonProperty("groupDomainId")]
        public int GroupDomainId { get; set; }
    }
}
