using Newtonsoft.Json;

namespace SecretServer.Model
{
    /// <summary>
    /// A report parameter (name and value) sent with a report execution.
    /// </summary>
    public class ReportParameter<TName, TValue>
    {
        /// <summary>
        /// Serialized as {"name": ..., "value": ...}; the caller chooses both types.
        /// </summary>
        public ReportParameter(TName name, TValue value)
        {
            Name = name;
            Value = value;
        }

        [JsonProperty("name")]
        public TName Name { get; set; }

        [JsonProperty("value")]
        public TValue Value { get; set; }
    }
}
