using Newtonsoft.Json;

namespace SCIMConnector.Models.Patch
{
    /// <summary>
    /// One PATCH operation: op (add, replace, remove), path, value. A JSON string, number or boolean value
    /// arrives as that .NET value, an object or array as a JObject / JArray.
    /// </summary>
    public class Operation
    {
        [JsonProperty("op")]
        public string OperationType { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        /// <summary>
        /// Check the runtime type before use, since a string value and a JObject need different
        /// handling.
        /// </summary>
        [JsonProperty("value")]
        public dynamic Value { get; set; }
    }
}
