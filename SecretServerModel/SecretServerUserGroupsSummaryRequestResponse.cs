/*
 * Holds one page of user-group membership results: the paging counters, the filter and sort lists,
 * the membership records and the status fields. Nothing is computed here, so paging arithmetic is
 * left to the caller.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SecretServer.Model
{
    public class SecretServerUserGroupsSummaryRequestResponse
    {

        /// <summary>
        /// Filter and sort come back with the page and are kept as their own types. Both are null
        /// when their keys are absent.
        /// </summary>
        [JsonProperty("filter")]
        public SecretServerRequestFilter RequestFilter { get; set; }

        /// <summary>
        /// All paging counters and flags here, including success, are strings, so a caller must
        /// parse them before doing arithmetic or tests. The roles page type declares the same keys
        /// as long and bool.
        /// </summary>
        [JsonProperty("skip")]
        public string Skip { get; set; }

        [JsonProperty("take")]
        public string Take { get; set; }

        [JsonProperty("total")]
        public string Total { get; set; }

        [JsonProperty("pageCount")]
        public string PageCount { get; set; }

        [JsonProperty("currentPage")]
        public string CurrentPage { get; set; }

        [JsonProperty("batchCount")]
        public string BatchCount { get; set; }

        [JsonProperty("prevSkip")]
        public string PreviousSkip { get; set; }

        [JsonProperty("nextSkip")]
        public string NextSkip { get; set; }

        /// <summary>
        /// Both flags are text, so checking for more pages means parsing the string rather than
        /// testing a bool.
        /// </summary>
        [JsonProperty("hasPrev")]
        public string HasPrevious { get; set; }

        [JsonProperty("hasNext")]
        public string HasNext { get; set; }

        /// <summary>
        /// Null when records is absent; an empty array gives an empty list.
        /// </summary>
        [JsonProperty("records")]
        public List<SecretServerUserGroupRecord> UserGroupList { get; set; }

        [JsonProperty("sortBy")]
        public List<SortBy> SortByList { get; set; }

        [JsonProperty("success")]
        public string Success { get; set; }

        [JsonProperty("severity")]
        public string Severity { get; set; }
    }

}
