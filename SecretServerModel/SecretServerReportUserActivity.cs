using Newtonsoft.Json;
using System.Collections.Generic;

namespace SecretServer.Model
{
    /// <summary>
    /// Result of executing a report: one list of cell values per row, in column order.
    /// </summary>
    public class SecretServerReportUserActivity
    {
        /// <summary>
        /// Cells stay untyped objects, so callers convert each one by its column.
        /// </summary>
        [JsonProperty("rows")]
        public List<List<object>> rows { get; set; }
    }
}
