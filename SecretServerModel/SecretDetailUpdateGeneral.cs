using Newtonsoft.Json;

namespace SecretServer.Model
{
    /// <summary>
    /// Update of a secret's folder: PATCH secrets/{id}/general.
    /// </summary>
    public class SecretDetailUpdateGeneral
    {
        [JsonProperty("dirty")]
        public bool Dirty { get; set; }

        /// <summary>
        /// The target folder id; null is sent as JSON null.
        /// </summary>
        [JsonProperty("value")]
        public int? Value { get; set; }
    }
}
