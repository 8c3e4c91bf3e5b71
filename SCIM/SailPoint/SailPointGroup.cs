using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SCIM.Helpers;
using SCIM.Models;
using SecretServer.Model;

namespace SCIM.SailPoint
{
    /// <summary>
    /// Groups requests as SailPoint replays them: a group Secret Server already disabled (its delete) is
    /// deleted again with no content.
    /// </summary>
    public static class SailPointGroup
    {
        /// <summary>
        /// The answer for the request, or null to let the action handle it.
        /// </summary>
        public static async Task<SailPointResponse> GetGroupsAsync(IDictionary<string, object> actionArguments, HttpMethod httpMethod, string ssBaseUrl, string platformUrl, HTTPClientHelper httpClientHelper)
        {
            // Only a DELETE carrying a groupId argument is considered. Every other request goes to
            // the action.
            if (httpMethod != HttpMethod.Delete || !actionArguments.TryGetValue("groupId", out object groupId))
                return null;

            UniqueResource resource = UniqueResource.GetInstance(Convert.ToString(groupId));
            // A groupId that GetInstance can't resolve, or one naming another resource type,
            // passes through to the action.
            if (resource?.ResourceType != ScimConstants.Groups)
                return null;

            var response = await httpClientHelper.GetURI(new Uri(ssBaseUrl + ScimConstants.SS_URL.SS_GroupsByIDUrl + resource.Id), ssBaseUrl, platformUrl);
            // A failed lookup also leaves the request to the action.
            if (!response.IsSuccessStatusCode)
                return null;
            var ssGroup = JsonConvert.DeserializeObject<SecretServerGroupRecord>(await response.Content.ReadAsStringAsync());
            // A group that is already disabled answers 204 No Content, so a replayed delete
            // succeeds without the action running again.
            return ssGroup != null && !ssGroup.Enabled ? new SailPointResponse { StatusCode = (int)HttpStatusCode.NoContent } : null;
        }
    }
}
