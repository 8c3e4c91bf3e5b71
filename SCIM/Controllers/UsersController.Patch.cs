/*
 * Applies a SCIM PATCH request to one Secret Server user and answers with the resulting SCIM user.
 * The request is validated, the user record is fetched by ID, and each operation is then handled
 * in order. Attribute edits change the fetched record in memory and set a flag. Group and role
 * changes go by user ID to the add/remove helpers instead. After the loop the record is saved only
 * if the flag is set, then converted to a SCIM user, and its groups (and roles, if configured) are
 * fetched again for the response. Any error result returned mid-loop ends the request before the
 * save, so earlier in-memory attribute edits are dropped.
 */
#pragma warning disable CA1416
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCIM.Controllers;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models.Users;
using SCIM.Querying;
using SCIMConnector.Models.Patch;
using SecretServer.Model;
using static OpenIddict.Abstractions.OpenIddictConstants;
namespace SCIM.Controllers
{
    /// <summary>
    /// This class represents a UserController and implements the IUserController of the SCIMCore, which addresses
    /// Azure and TSS Users. Ideally this should be placed in the implementation project, but as we are separating the SCIMCore
    /// from all implementation this class will not compile without alteration.
    /// </summary>
    public partial class UsersController : BaseController
    {
        /// <summary>
        /// You can patch a User's values, but this operation is limited to certain fields of a User.
        /// </summary>
        /// <param name="userId">The ID of the User you wish to patch.</param>
        /// <returns>The updated User.</returns>
        [NonAction]
        [Produces("application/scim+json", "application/json")]
        public async Task<IActionResult> UpdateUserAsync([FromRoute] string userId, [FromBody] PatchRequest patchRequest)
        {
            // A non-null result from CheckPatchError is the validation error response, returned
            // unchanged before any server call is made.
            IActionResult validationResult = await CheckPatchError(patchRequest);
            if (validationResult != null)
                return validationResult;

            // Fetches the current user record by appending userId to the users-by-ID URL; this
            // record is the base that every attribute operation edits.
            var response = await _httpClientHelper.GetURI(new Uri((await SSBaseUrl()) + string.Format(ScimConstants.SS_URL.SS_UsersByIDUrl + userId)), await SSBaseUrl(), await PlatformBaseUrl());

            SecretServerUserRecord userSummary;
            // Stays null unless the fetch succeeds and CreateSCIMUser returns an OkObjectResult;
            // every path that reaches the group lookup below has assigned it.
            User User = null;

            if (response.IsSuccessStatusCode)
            {
                userSummary = JsonConvert.DeserializeObject<SecretServerUserRecord>(await response.Content.ReadAsStringAsync());
                // Fragments checked against an emails path after FormatStringSQLite has rendered
                // it and double quotes are removed; containing any one of them means the path
                // selects the primary email.
                var Paths = new[] { ".primary = true", ".primary like true", ".primary like %true", ".primary like true%" };
                // Set whenever an operation edits the fetched record itself; it decides whether
                // the record is written back after the loop, so group- or role-only patches skip
                // that save.
                bool currentuser = false;
                foreach (Operation operation in patchRequest.Operations)
                {
                    var stringValue = String.Empty;
                    dynamic status;

                    // FindField reduces the operation path to an attribute name, which is
                    // lowercased unless null or empty; an empty name means no path, so for add and
                    // replace the value is an object of attribute/value pairs.
                    stringValue = await FindField(operation.Path);
                    stringValue = string.IsNullOrEmpty(stringValue) ? stringValue : stringValue.ToLower();
                    var operationType = operation.OperationType.ToLower();

                    // Attributes reported by IgnoreFields are skipped silently, without an error,
                    // and the next operation is processed.
                    var CheckIgnoreUserFields = await IgnoreFields(stringValue);

                    if (CheckIgnoreUserFields)
                    {
                        continue;
                    }

                    // The id check comes before the operation type, so add, remove or replace on
                    // id all reject the whole request with a mutability error.
                    if (stringValue == "id")
                    {
                        return await Mutability("id");
                    }
                    else if (operationType == "add")
                    {
                        try
                        {
                            switch (stringValue)
                            {
                                case "groups":
                                    // The value is turned back into JSON text and deserialized as
                                    // a list; a non-null status is an error response and ends the
                                    // request at once.
                                    status = await AddUserGroups(JsonConvert.DeserializeObject<List<UserGroup>>((string)Convert.ToString(operation.Value)), userId);
                                    if (status != null) return status;
                                    break;

                                case "roles":
                                    status = await AddUserRoles(JsonConvert.DeserializeObject<List<Role>>((string)Convert.ToString(operation.Value)), userId);
                                    if (status != null) return status;
                                    break;

                                default:
                                    // Every other add target edits the record, so the save flag is
                                    // set here even before the value is applied.
                                    currentuser = true;

                                    if (!string.IsNullOrEmpty(stringValue))
                                    {
                                        // FindPathSetValue yields either an error response or the
                                        // updated record; the dynamic result is tested for
                                        // IActionResult before it replaces userSummary.
                                        var result = await FindPathSetValue(userSummary, stringValue, operation.Value);
                                        if (result is IActionResult)
                                        {
                                            return result;
                                        }
                                        userSummary = result;
                                    }
                                    else
                                    {
                                        // With no path, each property of the value object is
                                        // applied in turn: a roles property is sent to
                                        // AddUserRoles, and any other name is lowercased and set
                                        // on the record.
                                        foreach (JProperty jToken in operation.Value.Children())
                                        {

                                            if (jToken.Name.ToLowerInvariant() == "roles")
                                            {
                                                var Roles = JsonConvert.DeserializeObject<List<Role>>(Convert.ToString(jToken.Value));
                                                object Result = await AddUserRoles(Roles, userId);
                                                if (Result != null)
                                                {
                                                    return (IActionResult)Result;
                                                }
                                            }
                                            else
                                            {
                                                object result = await FindPathSetValue(userSummary, jToken.Name.ToLower(), jToken.Value);
                                                if (result is IActionResult)
                                                {
                                                    return (IActionResult)result;
                                                }
                                                userSummary = (SecretServerUserRecord)result;
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Parse or helper exceptions become an invalid-value response, using
                            // the inner exception message when there is one.
                            return await InvalidValue(ex.InnerException == null ? ex.Message : ex.InnerException.Message);
                        }
                        continue;
                    }
                    else if (operationType == "remove")
                    {
                        // Remove is only accepted for known user attributes; anything else answers
                        // with a no-target error.
                        if (!(await IsUserClassFields(stringValue)))
                        {
                            return await NoTarget(stringValue, "");
                        }

                        ScimFilter scimFilter = new ScimFilter();

                        // Removing active does not clear the attribute; it disables the user by
                        // setting Enabled to "false".
                        if (stringValue == "active")
                        {
                            currentuser = true;
                            userSummary.Enabled = "false";
                            continue;
                        }
                        else if (stringValue == "displayname")
                        {
                            // displayName cannot be removed, so the request is refused with a
                            // mutability error.
                            return await Mutability("displayName");
                        }
                        else if (stringValue == "emails")
                        {
                            // A remove whose filter selects the primary email is refused.
                            if (Paths.Any(scimFilter.FormatStringSQLite(operation.Path).ToString().Replace("\"", "").Contains))
                            {
                                return await Mutability("primary emails");
                            }
                        }
                        else if (stringValue == "groups")
                        {
                            // When a value is sent with the bare path "groups", the listed groups
                            // are turned into a filter path, so RemoveUserGroups always receives a
                            // path. For example, [{"value":"5"},{"value":"7"}] becomes
                            // groups[value ="5" or value ="7"]. A value sent with a filtered path
                            // is rejected as unsupported.
                            if (operation.Value != null)
                            {
                                if (operation.Path.ToLower() == "groups")
                                {
                                    try
                                    {
                                        string groupsvalues = "";

                                        var groups = JsonConvert.DeserializeObject<List<UserGroup>>((string)Convert.ToString(operation.Value));
                                        var groupIds = groups.Select(x => $"value =\"{x.Value}\"").ToArray();
                                        groupsvalues = string.Join(" or ", groupIds);

                                        operation.Path = $"groups[{groupsvalues}]";
                                    }
                                    catch (Exception ex)
                                    {
                                        return await NoTarget(stringValue, ex.InnerException == null ? ex.Message : ex.InnerException.Message);
                                    }
                                }
                                else
                                {
                                    return await UnSupportedValueAttribute("");
                                }
                            }
                            // Reached with the rebuilt path, or with the original path when no
                            // value was sent.
                            object removeGroupsResult = await RemoveUserGroups(operation.Path, userId);
                            if (removeGroupsResult != null)
                            {
                                return (IActionResult)removeGroupsResult;
                            }
                        }
                        else if (stringValue == "roles")
                        {
                            // Same conversion as for groups: a value list with the bare path
                            // "roles" becomes roles[value ="a" or value ="b"] before the removal
                            // call.
                            if (operation.Value != null)
                            {
                                if (operation.Path.ToLower() == "roles")
                                {
                                    try
                                    {
                                        string rolesvalues = "";
                                        var roles = JsonConvert.DeserializeObject<List<Role>>((string)Convert.ToString(operation.Value));
                                        var roleIds = roles.Select(x => $"value =\"{x.Value}\"").ToArray();
                                        rolesvalues = string.Join(" or ", roleIds);

                                        operation.Path = $"roles[{rolesvalues}]";
                                    }
                                    catch (Exception ex)
                                    {
                                        return await NoTarget(stringValue, ex.InnerException == null ? ex.Message : ex.InnerException.Message);
                                    }
                                }
                                else
                                {
                                    return await UnSupportedValueAttribute("");
                                }
                            }
                            object removeRolesResult = await RemoveUserRoles(operation.Path, userId);
                            if (removeRolesResult != null)
                            {
                                return (IActionResult)removeRolesResult;
                            }
                        }
                    }
                    else if (operationType == "replace")
                    {
                        // Replace rejects unknown attributes, but lets an empty name through
                        // because that case is the pathless object form handled at the end of this
                        // branch.
                        if (!(await IsUserClassFields(stringValue)) && !string.IsNullOrEmpty(stringValue))
                        {
                            return await NoTarget(stringValue, "");
                        }

                        ScimFilter scimFilter = new ScimFilter();

                        if (stringValue == "active")
                        {
                            currentuser = true;
                            // CheckActive interprets the incoming value, and its result is stored
                            // in Enabled as a string.
                            userSummary.Enabled = Convert.ToString(CheckActive(operation.Value));
                            continue;
                        }
                        else if (stringValue == "displayname")
                        {
                            currentuser = true;
                            // The value is cast straight to string, so the record takes whatever
                            // text the token holds.
                            userSummary.DisplayName = (string)operation.Value;
                            continue;
                        }
                        else if (stringValue == "emails")
                        {
                            try
                            {
                                currentuser = true;
                                //MS Sends emails.value with the replace. TSS Dones't accept this, so we need to work it out for ourselves
                                if (!(await scimFilter.ContainsAny(operation.Path, new[] { "[", ".", "(" })) || (Paths.Any(scimFilter.FormatStringSQLite(operation.Path).ToString().Replace("\"", "").Contains) && !operation.Path.Contains(".")))
                                {
                                    var result = await FindPathSetValue(userSummary, stringValue, operation.Value);
                                    if (result is IActionResult)
                                    {
                                        return result;
                                    }
                                    userSummary = result;
                                }
                                else
                                {
                                    // A primary-email filter followed by a .value sub-attribute
                                    // writes the string value straight into EmailAddress. Other
                                    // filtered email paths change nothing, though the save flag is
                                    // already set.
                                    if (Paths.Any(scimFilter.FormatStringSQLite(operation.Path).ToString().Replace("\"", "").Contains) && operation.Path.Contains(".") && operation.Path.Contains(".value"))
                                    {
                                        userSummary.EmailAddress = (string)operation.Value;
                                    }
                                }
                                continue;
                            }
                            catch (Exception ex)
                            {
                                return await InvalidOperationType("Operation", ex.InnerException == null ? ex.Message : ex.InnerException.Message);
                            }
                        }
                        else if (stringValue == "groups")
                        {
                            try
                            {
                                // Replace on groups runs as a removal by path followed by adding
                                // the value list; either step's error response ends the request.
                                object removeGroupsResult = await RemoveUserGroups(operation.Path, userId);
                                if (removeGroupsResult != null)
                                {
                                    return (IActionResult)removeGroupsResult;
                                }
                                status = await AddUserGroups(JsonConvert.DeserializeObject<List<UserGroup>>((string)Convert.ToString(operation.Value)), userId);
                                if (status != null) return status;
                            }
                            catch (Exception ex)
                            {
                                return await InvalidValue(ex.InnerException == null ? ex.Message : ex.InnerException.Message);
                            }
                        }
                        else if (stringValue == "roles")
                        {
                            // The roles value is parsed before any removal, so a malformed value
                            // throws before RemoveUserRoles runs. This call is not inside a try,
                            // so that exception is not converted here.
                            var roles = JsonConvert.DeserializeObject<List<Role>>((string)Convert.ToString(operation.Value));

                            object removeRolesResult = await RemoveUserRoles(operation.Path, userId);
                            if (removeRolesResult != null)
                            {
                                return (IActionResult)removeRolesResult;
                            }
                            object addRolesResult = await AddUserRoles(roles, userId);
                            if (addRolesResult != null)
                            {
                                return (IActionResult)addRolesResult;
                            }
                        }
                        else if (string.IsNullOrEmpty(stringValue))
                        {
                            try
                            {
                                currentuser = true;
                                // Pathless replace walks the value object's properties. Each roles
                                // property is replaced by removing along its JSON path and then
                                // adding the parsed list; every other property is set on the
                                // record under its lowercased name.
                                foreach (JProperty jToken in operation.Value.Children())
                                {
                                    if (jToken.Name.ToLowerInvariant() == "roles")
                                    {
                                        var Roles = JsonConvert.DeserializeObject<List<Role>>(Convert.ToString(jToken.Value));

                                        object removeRolesResult = await RemoveUserRoles(jToken.Path, userId);
                                        if (removeRolesResult != null)
                                        {
                                            return (IActionResult)removeRolesResult;
                                        }

                                        object addRolesResult = await AddUserRoles(Roles, userId);
                                        if (addRolesResult != null)
                                        {
                                            return (IActionResult)addRolesResult;
                                        }
                                    }
                                    else
                                    {
                                        object result = await FindPathSetValue(userSummary, jToken.Name.ToLower(), jToken.Value);
                                        if (result is IActionResult)
                                        {
                                            return (IActionResult)result;
                                        }
                                        userSummary = (SecretServerUserRecord)result;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Exceptions from parsing or the helpers in the pathless form
                                // become an invalid-value response, preferring the inner exception
                                // message.
                                return await InvalidValue(ex.InnerException == null ? ex.Message : ex.InnerException.Message);
                            }
                        }
                    }
                }

                // Writes the edited record back only when some operation changed it; a failed save
                // is mapped to an error response.
                if (currentuser)
                {
                    var createResponse = await CreateUserPatch(userSummary);

                    if (!createResponse.IsSuccessStatusCode)
                    {
                        return await SSErrorResponse(createResponse);
                    }
                }

                // Builds the SCIM form of the record held in memory. An OkObjectResult's value
                // text is parsed into User, and any other result is returned to the client
                // unchanged.
                var scimResponse = await CreateSCIMUser(userSummary, true);

                if ((scimResponse as OkObjectResult) is not null)
                {
                    User = JsonConvert.DeserializeObject<User>((scimResponse as OkObjectResult).Value.ToString());
                }
                else
                {
                    return scimResponse;
                }
            }
            else
            {
                // A failed user fetch is mapped to an error response before any operation is
                // applied.
                return await SSErrorResponse(response);
            }

            // Group membership is fetched again after all operations, so the response shows
            // membership as it stands after the group changes made above.
            var responseUserGroups = await _httpClientHelper.GetURI(new Uri((await SSBaseUrl()) + string.Format(ScimConstants.SS_URL.SS_UsersByIDGroupsUrl, userId)), await SSBaseUrl(), await PlatformBaseUrl());

            if (responseUserGroups.IsSuccessStatusCode)
            {
                // Groups is replaced rather than appended to, so whatever CreateSCIMUser put there
                // is discarded.
                User.Groups = new List<UserGroup>();
                var userGroupsSummary = JsonConvert.DeserializeObject<SecretServerUserGroupsSummaryRequestResponse>(await responseUserGroups.Content.ReadAsStringAsync());

                foreach (var item in userGroupsSummary.UserGroupList)
                {
                    // Both Value and Ref are built by prefixing the group ID with the core Group
                    // schema URN. For group 12, Value is
                    // urn:ietf:params:scim:schemas:core:2.0:Group:12 and Ref is SCIMBaseUrl
                    // followed by v2/groups/ and that same URN.
                    UserGroup groupResource = new UserGroup
                    {
                        Display = item.GroupName,
                        Value = "urn:ietf:params:scim:schemas:core:2.0:Group:" + item.GroupId,
                        Ref = new Uri(SCIMBaseUrl + $"v2/groups/" + "urn:ietf:params:scim:schemas:core:2.0:Group:" + item.GroupId)
                    };

                    ((List<UserGroup>)User.Groups).Add(groupResource);
                }

                // Roles are only looked up when the configuration enables it. GetUserRoles returns
                // either an error response, which is passed through, or the role list.
                if (_configManager.Fetch_User_Roles)
                {
                    var responsedata = await GetUserRoles(userSummary.ID);

                    if (responsedata is IActionResult)
                    {
                        return (IActionResult)responsedata;
                    }
                    else
                    {
                        User.Roles = (IEnumerable<Role>)responsedata;
                    }
                }
                // The user is serialized to a JToken and stripped of empty children by
                // RemoveEmptyChildren before it is returned.
                return new OkObjectResult(SCIM.Helpers.JsonHelper.RemoveEmptyChildren(JToken.FromObject(User)));
            }
            else
            {
                // A failed group lookup returns an error even though any record save and group or
                // role changes above have already been made.
                return await SSErrorResponse(responseUserGroups);
            }
        }
    }
}
