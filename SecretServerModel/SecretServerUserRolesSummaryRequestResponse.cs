/*
 * Holds one page of role results. Its counters are typed as long and its flags as bool, unlike the
 * users and user-groups page types, which keep the same keys as strings. No paging logic lives
 * here.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SecretServer.Model
{
    public class SecretServerUserRolesSummaryRequestResponse
    {

        /// <summary>
        /// The long counters throw during deserialization on a JSON null, and a missing key leaves
        /// 0.
        /// </summary>
        [JsonProperty("batchCount")]
        public long BatchCount { get; set; }

        [JsonProperty("currentPage")]
        public long CurrentPage { get; set; }

        /// <summary>
        /// Typed flags can drive a paging loop directly. Both are false when absent, so a caller
        /// would stop after this page.
        /// </summary>
        [JsonProperty("hasNext")]
        public bool HasNext { get; set; }

        [JsonProperty("hasPrev")]
        public bool HasPrev { get; set; }

        [JsonProperty("nextSkip")]
        public long NextSkip { get; set; }

        [JsonProperty("pageCount")]
        public long PageCount { get; set; }

        [JsonProperty("prevSkip")]
        public long PrevSkip { get; set; }

        /// <summary>
        /// Null when records is absent; an empty array gives an empty list.
        /// </summary>
        [JsonProperty("records")]
        public List<SecretServerUserRoleRecord> UserRolesList { get; set; }

        [JsonProperty("severity")]
        public string Severity { get; set; }

        [JsonProperty("skip")]
        public long Skip { get; set; }

        [JsonProperty("sortBy")]
        public List<SortBy> SortBy { get; set; }

        /// <summary>
        /// A typed bool here, whereas the users and user-groups responses keep success as a string.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("take")]
        public long Take { get; set; }

        [JsonProperty("total")]
        public long Total { get; set; }
    }
}
