using Newtonsoft.Json;
using System;

namespace SecretServer.Model
{
    /// <summary>
    /// A report parameter (name and value) sent with a report execution.
    /// </summary>
    public class M<TName, TValue>
    {
        public M(TName name, TValue value)
        {
            Name = name;
            Value = value;
        }

        [JsonProperty("name")]
        public TName Name { get; set; }

        [JsonProperty("value")]
        public TValue Value { get; set; }
    }

    [Obsolete("Use M<TName, TValue>.")]
    public class m<TName, TValue> : M<TName, TValue>
    {
        public m(TName name, TValue value) : base(name, value)
        {
        }
    }
}
