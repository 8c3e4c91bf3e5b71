/*
 * Pairs a template's id and name with its field definitions, so one deserialized response gives
 * all the field metadata. Fields is null if the fields key is absent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SecretServer.Model
{
        public class SecretServerTemplateSummaryRequestResponse
        {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("fields")]
        public List<SecretServerTemplateField> Fields { get; set; }
    }
}
