using Newtonsoft.Json;

namespace SecretServer.Model
{
    public class SecretServerRequestFilter
    {
        [JsonProperty("searchText")]
        public string SearchText { get; set; }

        [JsonProperty("includeInactive")]
        public bool IncludeInactive { get; set; }
    }

    public class SecretServerSortBy
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("direction")]
        public string Direction { get; set; }

        [JsonProperty("priority")]
        public long Priority { get; set; }
    }

    public class SortBy : SecretServerSortBy
    {
    }
}
