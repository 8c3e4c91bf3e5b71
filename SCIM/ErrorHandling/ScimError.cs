/*
 * Holds one SCIM error response body, written by Json.NET with the lower-case names below. The
 * public constructor builds it from a status and texts, and the private one lets Json.NET read
 * such a body back.
 */
using System.Net;
using Newtonsoft.Json;

namespace SCIM.ErrorHandling
{
    /// <summary>
    /// SCIM error response body (RFC 7644 section 3.12).
    /// </summary>
    public class ScimError
    {
        [JsonConstructor]
        private ScimError()
        {
        }

        public ScimError(HttpStatusCode status, string scimType, string detail)
        {
            // The numeric code is stored as text; for example, HttpStatusCode.Conflict gives
            // "409".
            Status = ((int)status).ToString();
            ScimType = scimType;
            Detail = detail;
        }

        [JsonProperty("schemas")]
        public string[] Schemas { get; private set; } = new[] { "urn:ietf:params:scim:api:messages:2.0:Error" };

        [JsonProperty("status")]
        public string Status { get; private set; }

        /// <summary>
        /// A null scimType or detail is left out of the JSON rather than written as null.
        /// </summary>
        [JsonProperty("scimType", NullValueHandling = NullValueHandling.Ignore)]
        public string ScimType { get; private set; }

        [JsonProperty("detail", NullValueHandling = NullValueHandling.Ignore)]
        public string Detail { get; private set; }
    }
}
