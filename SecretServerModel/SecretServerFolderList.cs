/*
 * Wraps the records array of a folder list. An absent array leaves records null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SecretServer.Model
{
    public class SecretServerFolderList
    {
        [JsonProperty("records")]
        public List<SecretServerFolder> records { get; set; }
    }
}
