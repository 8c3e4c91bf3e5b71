using System;
using System.Linq;
using System.Text.RegularExpressions;
using SCIM.Helpers;

namespace SCIM.Models
{
    /// <summary>
    /// A SCIM resource id of the form "schema:ssId" (e.g. "urn:ietf:params:scim:schemas:core:2.0:Group:7"),
    /// split into the schema, the Secret Server id and the resource type (users, groups, roles, containers,
    /// privilegeddata, containerpermissions, privilegeddatapermissions).
    /// </summary>
    public class UniqueResource
    {
        /// <summary>
        /// Matches a known schema followed by ":" and a digit, case-insensitively like GetInstance;
        /// a schema with no id after it is left alone.
        /// </summary>
        private static readonly Regex ResourceIdPrefix = new Regex(
            "(?:" + string.Join("|", ScimConstants.ResourcesKeys.Values.Select(Regex.Escape)) + "):(?=[0-9])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private UniqueResource(string schema, string id, string resourceType)
        {
            Schema = schema;
            Id = id;
            ResourceType = resourceType;
        }

        public string Schema { get; }

        public string Id { get; }

        public string ResourceType { get; }

        /// <summary>
        /// Parses a SCIM resource id; null when it is not "known schema:id".
        /// </summary>
        public static UniqueResource GetInstance(string uniqueId)
        {
            if (string.IsNullOrWhiteSpace(uniqueId))
                return null;

            // The last colon splits off the id, since the schema URN contains colons itself.
            int separator = uniqueId.LastIndexOf(':');
            // No colon, a leading colon, or a trailing colon with an empty id all give null.
            if (separator <= 0 || separator == uniqueId.Length - 1)
                return null;

            string schema = uniqueId.Substring(0, separator);
            string id = uniqueId.Substring(separator + 1);
            foreach (var resource in ScimConstants.ResourcesKeys)
            {
                if (string.Equals(resource.Value, schema, StringComparison.OrdinalIgnoreCase))
                    return new UniqueResource(resource.Value, id, resource.Key);
            }
            return null;
        }

        /// <summary>
        /// Replaces the SCIM resource ids in a filter by the Secret Server ids the data is queried with.
        /// </summary>
        public static string GetUniqueResourceFilter(string filter)
        {
            // Null or empty filters come back unchanged; otherwise "schema:7" becomes "7" wherever
            // it occurs in the filter.
            return string.IsNullOrEmpty(filter) ? filter : ResourceIdPrefix.Replace(filter, string.Empty);
        }
    }
}
