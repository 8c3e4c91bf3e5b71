/*
 * Reads only the permission names from the current-user response. Newtonsoft ignores the other
 * JSON properties by default.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SecretServer.Model
{
    public class SecretServerCurrentUserRequestResponse
    {
        [JsonProperty("permissions")]
        public List<SecretServerPermission> Permissions { get; set; }
    }

    public class SecretServerPermission
    {
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
