/*
 * Report id and name as listed by Secret Server. Other JSON properties are ignored.
 */
using Newtonsoft.Json;

namespace SecretServer.Model
{
    public class SecretServerReport
    {
        [JsonProperty("id")]
        public int ID { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
