/*
 * Maps the JSON records array onto ReportList, so the C# name differs from the wire name.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SecretServer.Model
{
    public class SecretServerReportSummaryRequestResponse
    {
        [JsonProperty("records")]
        public List<SecretServerReport> ReportList { get; set; }
    }
}
