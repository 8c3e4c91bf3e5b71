/*
 * Translates between Secret Server user records and SCIM user resources, and pushes group and role
 * membership changes back to Secret Server over HTTP. FindPathSetValue applies one PATCH path and
 * value to a record. CreateSCIMUser builds the outgoing SCIM user and, when asked, fills in groups
 * and roles from GetUserGroups and GetUserRoles. The remove helpers fetch the current memberships,
 * narrow them with any filter in the path, then send one delete per match; the add helpers send
 * one POST per entry. Each membership helper returns null on success or an error result the caller
 * must pass on, and stops at the first failure, so earlier calls stay applied.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models;
using SCIM.Models.Users;
using SCIM.Querying;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Dynamic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using SecretServer.Model;
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;

namespace SCIM.Controllers
{
    public partial class UsersController : BaseController
    {
        #region Helpers

        /// <summary>
        /// Writes one attribute onto the record in place and returns that same record, or returns
        /// an InvalidValue result when IsUserClassFields rejects the path. Paths accepted there but
        /// not matched by the switch leave the record unchanged. Cases are matched literally in
        /// lower case.
        /// </summary>
        [NonAction]
        private async Task<object> FindPathSetValue(SecretServerUserRecord secretServerUser, string path, dynamic value)
        {
            if (!await IsUserClassFields(path))
                return await InvalidValue("");

            switch (path)
            {
                case "displayname":
                    secretServerUser.DisplayName = value;
                    break;
                case "active":
                    // Enabled is a string, so the CheckActive result is stored as text;
                    // CreateSCIMUser reads it back with Convert.ToBoolean.
                    var formatedValue = CheckActive(value);
                    secretServerUser.Enabled = Convert.ToString(formatedValue);

                    break;
                case "emails":
                    // Emails may arrive as an array or a single object. Only entries whose primary
                    // flag is true change EmailAddress, so with no primary the address is kept,
                    // and with several primaries in an array the last one wins.
                    if (value is JArray)
                    {
                        foreach (var email in value)
                        {
                            var currentEmail = (JObject)email;

                            if (Convert.ToBoolean(currentEmail["primary"]))
                            {
                                secretServerUser.EmailAddress = Convert.ToString(currentEmail["value"]);
                            }
                        }
                    }
                    else
                    {
                        if (Convert.ToBoolean(value["primary"]))
                        {
                            secretServerUser.EmailAddress = Convert.ToString(value["value"]);
                        }
                    }
                    break;
            }

            return await Task.FromResult(secretServerUser);
        }

        /// <summary>
        /// Builds the SCIM user and returns it as an OkObjectResult with empty children removed, or
        /// returns the first error result from the group or role lookup instead of a partial user.
        /// </summary>
        [NonAction]
        private async Task<IActionResult> CreateSCIMUser(SecretServerUserRecord secretServerUser, bool fetchGroups = true)
        {
            var user = new LinkedObjectUser();

            // The Id is the enterprise extension URN followed by the numeric ID, and Location
            // reuses that full Id; for ID 42 the Location is SCIMBaseUrl +
            // "v2/users/urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:42".
            user.Id = $"urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:{secretServerUser.ID}";
            user.DisplayName = secretServerUser.DisplayName;
            user.Active = Convert.ToBoolean(secretServerUser.Enabled);
            user.Meta.ResourceType = "User";
            // SpecifyKind only labels the parsed time as UTC without converting it, and
            // RemoveSeconds is applied first.
            user.Meta.Created = DateTime.SpecifyKind(Convert.ToDateTime(secretServerUser.Created).RemoveSeconds(), DateTimeKind.Utc);

            // When the password was never changed (empty or the default DateTime text),
            // LastModified falls back to Created.
            if (string.IsNullOrEmpty(secretServerUser.PasswordLastChanged) || "0001-01-01T00:00:00" == secretServerUser.PasswordLastChanged)
                user.Meta.LastModified = DateTime.SpecifyKind(Convert.ToDateTime(secretServerUser.Created).RemoveSeconds(), DateTimeKind.Utc);
            else
                user.Meta.LastModified = DateTime.SpecifyKind(Convert.ToDateTime(secretServerUser.PasswordLastChanged).RemoveSeconds(), DateTimeKind.Utc);

            user.Meta.Location = new Uri(SCIMBaseUrl + $"v2/users/{user.Id}");
            user.Meta.Version = "1";
            user.UserName = secretServerUser.UserName;
            // The output always carries exactly one email, marked primary and work, taken from
            // EmailAddress.
            user.Emails = new List<Email>()
            {
                new Email()
                {
                    Primary = true,
                    Value = secretServerUser.EmailAddress,
                    Type = "work"
                }
            };


            // Groups can be skipped by the caller, while roles are governed only by the
            // Fetch_User_Roles setting.
            if (fetchGroups)
            {
                var groups = await GetUserGroups(secretServerUser.ID);

                // The lookup returns either the list or an IActionResult, so the type check
                // decides between success and error.
                if (groups is IActionResult)
                {
                    return groups;
                }

                user.Groups = groups;
            }
            if (_configManager.Fetch_User_Roles)
            {
                var roles = await GetUserRoles(secretServerUser.ID);

                if (roles is IActionResult)
                {
                    return roles;
                }

                user.Roles = roles;
            }
            
            return await Task.FromResult(new OkObjectResult(JToken.FromObject(user).RemoveEmptyChildren()));
        }

        [NonAction]
        private async Task<object> RemoveUserGroups(string path, string userId)
        {
            try
            {
                var scimFilter = new ScimFilter();
                // The filter is turned into a SQLite-style string and its "groups." prefix
                // stripped so the predicate names UserGroup properties directly.
                var filterstring = scimFilter.FormatStringSQLite(path).ToString().Replace("groups.", "");
                var getUserGroupsResult = await GetUserGroups(userId);

                if (getUserGroupsResult is IActionResult)
                {
                    return getUserGroupsResult;
                }

                var userGroups = (getUserGroupsResult as List<UserGroup>).ToList();

                // A user with no groups yields null, meaning success, with nothing deleted.
                if (userGroups.Count() > 0)
                {
                    // Only paths containing a bracket, dot or parenthesis are filtered; a bare
                    // path removes every group the user belongs to.
                    var hasIndexs = await scimFilter.ContainsAny(path, "[", ".", "(");

                    if (hasIndexs)
                    {
                        // A string result is a Dynamic LINQ predicate; any other result is an
                        // error returned as is. A filter matching nothing returns NoTarget.
                        var query = await CreateMultivaluedObjQuery(filterstring, path);
                        if (query is string)
                        {
                            userGroups = userGroups.AsQueryable().Where(query as string).ToList();

                            if (userGroups.Count() == 0)
                            {
                                return await NoTarget(path, "");
                            }
                        }
                        else
                        {
                            return query;
                        }
                    }

                    foreach (var group in userGroups)
                    {
                        // Each group Value must parse to a UniqueResource of type "groups"; its Id
                        // and the userId fill the delete URL.
                        var uniqueResourceGroup = UniqueResource.GetInstance(group.Value);

                        if (uniqueResourceGroup == null || uniqueResourceGroup?.ResourceType != "groups")
                            return await ResourceNotFound(group.Value, "The resource type does not match.");

                        var deleteUrl = new Uri(await SSBaseUrl() + String.Format(ScimConstants.SS_URL.SS_DeleteUserFromGroupUrl, uniqueResourceGroup.Id, userId));

                        // Deletes are sent one at a time, and a failure returns the Secret Server
                        // error while earlier deletions stay applied.
                        var deleteResult = await _httpClientHelper.DeleteURI(deleteUrl, await SSBaseUrl(), await PlatformBaseUrl());

                        if (!deleteResult.IsSuccessStatusCode)
                            return await SSErrorResponse(deleteResult);
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                // Any exception, such as a bad filter expression, is reported as NoTarget with the
                // inner message when one exists.
                return await NoTarget(path, ex.InnerException == null ? ex.Message : ex.InnerException.Message);
            }
        }

        /// <summary>
        /// Sends one POST per group to that group's membership URL with a body holding only userId;
        /// returns null when all succeed or the list is empty.
        /// </summary>
        [NonAction]
        private async Task<object> AddUserGroups(List<UserGroup> userGroups, string userId)
        {
            foreach (var group in userGroups)
            {
                var uniqueResourceGroup = UniqueResource.GetInstance(group.Value);

                if (uniqueResourceGroup == null || uniqueResourceGroup?.ResourceType != "groups")
                    return await ResourceNotFound(group.Value, "The resource type does not match.");

                var bodyUserGroup = new Dictionary<string, string>();
                bodyUserGroup.Add("userId", userId);

                var addResult = await _httpClientHelper.PostURI(
                    new Uri(await SSBaseUrl() + String.Format(ScimConstants.SS_URL.SS_CreateUserInGroupsUrl, uniqueResourceGroup.Id)),
                    bodyUserGroup, await SSBaseUrl(), await PlatformBaseUrl());

                if (!addResult.IsSuccessStatusCode)
                    return await SSErrorResponse(addResult);
            }

            return null;
        }

        /// <summary>
        /// Sends one POST per role to the user's role URL with "roleIds" set to that single role Id
        /// as text; returns null when all succeed or the list is empty.
        /// </summary>
        [NonAction]
        private async Task<object> AddUserRoles(List<Role> userRoles, string userId)
        {
            foreach (var role in userRoles)
            {
                var bodyUserRole = new Dictionary<string, string>();
                var uniqueResourceRole = UniqueResource.GetInstance(role.Value);

                if (uniqueResourceRole == null || uniqueResourceRole?.ResourceType != "roles")
                    return await ResourceNotFound(role.Value, "The resource type does not match.");

                bodyUserRole.Add("roleIds", uniqueResourceRole.Id);

                var addResult = await _httpClientHelper.PostURI(
                    new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_AddRolesInUser, userId)),
                    bodyUserRole, await SSBaseUrl(), await PlatformBaseUrl());

                if (!addResult.IsSuccessStatusCode)
                    return await SSErrorResponse(addResult);
            }

            return null;
        }

        [NonAction]
        private async Task<object> RemoveUserRoles(string path, string userId)
        {
            try
            {
                var scimFilter = new ScimFilter();
                // Strips the "roles." prefix so the predicate names Role properties directly,
                // mirroring the group path.
                var filterstring = scimFilter.FormatStringSQLite(path).ToString().Replace("roles.", "");
                var getUserRolesResult = await GetUserRoles(userId);

                if (getUserRolesResult is IActionResult)
                {
                    return getUserRolesResult;
                }

                List<Role> userRoles = getUserRolesResult;

                if (userRoles.Count > 0)
                {
                    // Without a bracket, dot or parenthesis in the path, every role the user has
                    // is removed.
                    var hasIndexs = await scimFilter.ContainsAny(path, "[", ".", "(");

                    if (hasIndexs)
                    {
                        var query = await CreateMultivaluedObjQuery(filterstring, path);
                        if (query is string)
                        {
                            userRoles = userRoles.AsQueryable().Where(query as string).ToList();

                            if (userRoles.Count() == 0)
                            {
                                return await NoTarget(path, "");
                            }
                        }
                        else
                        {
                            return query;
                        }
                    }

                    foreach (var role in userRoles)
                    {
                        // Each request carries a one-element list, so every role is removed by its
                        // own DELETE; for Id "7" the body is {"roleIds":[7]}. A non-numeric Id
                        // makes Convert.ToInt32 throw, which the catch turns into NoTarget.
                        List<int> roleIdList = new List<int>();
                        var uniqueResourceRole = UniqueResource.GetInstance(role.Value);

                        if (uniqueResourceRole == null || uniqueResourceRole?.ResourceType != "roles")
                            return await ResourceNotFound(role.Value, "The resource type does not match.");

                        roleIdList.Add(Convert.ToInt32(uniqueResourceRole.Id));
                        string roleIds = JsonConvert.SerializeObject(new { roleIds = roleIdList.ToArray() });

                        var deleteUrl = new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_AddRolesInUser, userId));

                        // The DELETE needs a JSON body, so it is built by hand and sent on the
                        // helper's Client; the base URL arguments passed to DeleteURI and PostURI
                        // elsewhere are not supplied here.
                        var request = new HttpRequestMessage
                        {
                            Content = new StringContent(roleIds, Encoding.UTF8, "application/json"),
                            Method = HttpMethod.Delete,
                            RequestUri = deleteUrl
                        };
                        var deleteResult = await _httpClientHelper.Client.SendAsync(request);

                        if (!deleteResult.IsSuccessStatusCode)
                            return await SSErrorResponse(deleteResult);
                    }
                }

                // Null tells the caller every matching role was removed or there were none.
                return null;
            }
            catch (Exception ex)
            {
                return await NoTarget(path, ex.InnerException == null ? ex.Message : ex.InnerException.Message);
            }
        }
        #endregion
    }
}
