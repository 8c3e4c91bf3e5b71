/*
 * Checks a Users request against Secret Server before the action runs and answers it itself only
 * for a disabled account. A DELETE is looked up by id; a POST is looked up by userName, re-enabled
 * with a PUT and returned as 201 Created. A failed call, an unmatched id or an enabled user gives
 * null, and the action runs as usual.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SCIM.Helpers;
using SCIM.Models;
using SCIM.Models.Users;
using SecretServer.Model;

namespace SCIM.SailPoint
{
    /// <summary>
    /// Users requests as SailPoint replays them. Secret Server cannot delete a user, only disable it, so an
    /// account SailPoint deleted is still there: deleting it again succeeds with no content, and creating it
    /// again enables the disabled user instead of failing on its taken userName.
    /// </summary>
    public static class SailPointUser
    {
        /// <summary>
        /// The answer for the request, or null to let the action handle it.
        /// </summary>
        public static async Task<SailPointResponse> GetUsersAsync(IDictionary<string, object> actionArguments, HttpMethod httpMethod, string ssBaseUrl, string platformUrl, HTTPClientHelper httpClientHelper)
        {
            if (httpMethod == HttpMethod.Delete && actionArguments.TryGetValue("userId", out object userId))
            {
                UniqueResource resource = UniqueResource.GetInstance(Convert.ToString(userId));
                // An id that resolves to nothing, or to something other than a Users resource,
                // leaves the request to the action.
                if (resource?.ResourceType != ScimConstants.Users)
                    return null;

                var response = await httpClientHelper.GetURI(new Uri(ssBaseUrl + ScimConstants.SS_URL.SS_UsersByIDUrl + resource.Id), ssBaseUrl, platformUrl);
                if (!response.IsSuccessStatusCode)
                    return null;
                var ssUser = JsonConvert.DeserializeObject<SecretServerUserRecord>(await response.Content.ReadAsStringAsync());
                // A disabled user is answered with 204; an enabled one falls through to the
                // action's own delete.
                return IsDisabled(ssUser) ? new SailPointResponse { StatusCode = (int)HttpStatusCode.NoContent } : null;
            }

            if (httpMethod == HttpMethod.Post && actionArguments.TryGetValue("user", out object body)
                && body is EnterpriseUserExtension user && !string.IsNullOrEmpty(user.UserName))
            {
                // The name is escaped before it goes into the filter URL, so spaces or & stay part
                // of the value.
                var response = await httpClientHelper.GetURI(new Uri(ssBaseUrl + string.Format(ScimConstants.SS_URL.SS_UsersFilterUrl, Uri.EscapeDataString(user.UserName))), ssBaseUrl, platformUrl);
                if (!response.IsSuccessStatusCode)
                    return null;
                var users = JsonConvert.DeserializeObject<SecretServerUsersSummaryRequestResponse>(await response.Content.ReadAsStringAsync());
                // Only a record whose UserName equals the requested one, ignoring case, counts,
                // whatever else the search returns.
                SecretServerUserRecord ssUser = users?.UserList?.FirstOrDefault(x => string.Equals(x.UserName, user.UserName, StringComparison.OrdinalIgnoreCase));
                if (ssUser == null || !IsDisabled(ssUser))
                    return null;

                // The PUT keeps the Secret Server display name and email unless the request has
                // its own; the email sent is the request's first, so emails [a@x, b@x] sends a@x.
                var update = new Dictionary<string, string>
                {
                    { "id", ssUser.ID },
                    { "username", ssUser.UserName },
                    { "displayName", string.IsNullOrEmpty(user.DisplayName) ? ssUser.DisplayName : user.DisplayName },
                    { "emailAddress", user.Emails?.FirstOrDefault()?.Value ?? ssUser.EmailAddress },
                    { "Enabled", "true" }
                };
                response = await httpClientHelper.PutURI(new Uri(ssBaseUrl + ScimConstants.SS_URL.SS_CreateUpdateUsersUrl + ssUser.ID), update, ssBaseUrl, platformUrl);
                // When the PUT fails, null is returned and the action handles the request.
                if (!response.IsSuccessStatusCode)
                    return null;

                // The returned user gets the enterprise schema URN joined to the Secret Server id,
                // and is marked active because it was just enabled.
                user.Id = ScimConstants.SCHEMAS.EnterpriseUser + ":" + ssUser.ID;
                user.Active = true;
                return new SailPointResponse { StatusCode = (int)HttpStatusCode.Created, Content = user };
            }

            return null;
        }

        private static bool IsDisabled(SecretServerUserRecord ssUser)
        {
            // Compares against the text "false" ignoring case, so "False" counts as disabled,
            // while "true", a null record or a null Enabled do not.
            return string.Equals(ssUser?.Enabled, "false", StringComparison.OrdinalIgnoreCase);
        }
    }
}
