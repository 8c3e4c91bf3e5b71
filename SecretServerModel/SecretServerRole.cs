/*
 * Role summary from Secret Server. Created is kept as text, not as a date. A JSON null in Id makes
 * deserialization throw.
 */
using Newtonsoft.Json;

namespace SecretServer.Model
{
    public class SecretServerRole
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("isSystem")]
        public bool IsSystem { get; set; }

        [JsonProperty("created")]
        public string Created { get; set; }
    }
}
