/*
 * Holds one group as the server's JSON describes it. Each camel-case JSON key is mapped to a
 * property through Newtonsoft attributes, and the class has no behavior of its own.
 */
using Newtonsoft.Json;
using System;

namespace SecretServer.Model
{
    public class SecretServerGroupRecord
    {


        /// <summary>
        /// Kept as text, so a numeric JSON id arrives converted to its string form.
        /// </summary>
        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("isEditable")]
        public bool IsEditable { get; set; }

        /// <summary>
        /// Nullable, so a JSON null here deserializes to null instead of failing.
        /// </summary>
        [JsonProperty("created")]
        public DateTime? Created { get; set; }

        /// <summary>
        /// Non-nullable int: a JSON null for this key makes Newtonsoft throw, while a missing key
        /// leaves 0.
        /// </summary>
        [JsonProperty("domainId")]
        public int DomainId { get; set; }

        [JsonProperty("synchronized")]
        public bool Synchronized { get; set; }

        [JsonProperty("synchronizeNow")]
        public bool SynchronizeNow { get; set; }

        [JsonProperty("domainName")]
        public string DomainName { get; set; }

        [JsonProperty("systemGroup")]
        public bool SystemGroup { get; set; }

        [JsonProperty("adGuid")]
        public string AdGuid { get; set; }

        [JsonProperty("hasGroupOwners")]
        public bool HasGroupOwners { get; set; }
    }
}
