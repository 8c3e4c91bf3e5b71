/*
 * Copies users from the SCIM service at SCIMBaseUrl into the third-party SCIM endpoint given in
 * the SyncModel. It reads one page of users from each side, then checks the third party's
 * ResourceTypes for a "Group" entry; when one exists, it calls CreateGroupWithoutuser to get the
 * third-party groups used to translate group memberships. Each source user is matched to a
 * third-party user by userName. A matched user is fetched, merged and PUT back; an unmatched user
 * is stripped of server fields and POSTed. Every per-user outcome is written to a text log that is
 * returned in a ScimError body with status 200 OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCIM.ErrorHandling;
using SCIM.Helpers;
using SCIM.Models;
using SCIM.Querying;
using SCIM.Extensions;

namespace SCIM.Controllers
{
    //this controller is used for Third Party Synchronization, It Will be called by Task for Sync Users
    public partial class SCIMConnectorSyncController : BaseController
    {
        /// <summary>
        /// Sync users from Secret Server to Third party using the sync model. 
        /// Need to send the sync details for sync users from Secret Server to Third Party
        /// </summary>
        /// <param name="syncModel"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("SyncUser")]
        public async Task<IActionResult> SyncUser([FromBody] SyncModel syncModel)
        {
            // Both lists come from a single request for startIndex=1 and count=100, so users
            // beyond that first page are neither synced nor matched.
            ScimListResponse scimUsers = null, thirdPartyUsers = null;
            dynamic resourceTypes = null;
            // This flag decides three things: whether groups are fetched, whether updates carry
            // mapped groups, and whether created users keep their groups.
            var groupFound = false;
            // This log is the only report of what happened to each user; failures inside the loop
            // are appended here and never change the HTTP status.
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("\r\n Synchronization User started from Secret Server To Third Party");
            // Holds the most recently parsed third-party error body and is overwritten for each
            // user whose update or create fails.
            ScimError error = null;

            // get secret server users
            var scimUsersResponse = await GetListResponse(new Uri(SCIMBaseUrl + "v2/" + $"Users?startIndex=1&count=100"), syncModel.SCIM_Token); 
            // GetListResponse hands back either a finished IActionResult or a ScimListResponse, so
            // this type check ends the whole sync on the first failed read.
            if (scimUsersResponse is IActionResult)
                return (IActionResult)scimUsersResponse;
            scimUsers = (ScimListResponse)scimUsersResponse;
            // get third party users
            var getTPUsersResponse = await GetListResponse(new Uri(syncModel.ThirdParty_Url + "v2/" + $"Users?startIndex=1&count=100"), syncModel.ThirdParty_Token);
            // The third-party list is used only to look up users by userName and to take the id of
            // a match.
            if (getTPUsersResponse is IActionResult)
                return (IActionResult)getTPUsersResponse;
            thirdPartyUsers = (ScimListResponse)getTPUsersResponse;
            //1.Check if Included group is present in third party if present then we need to pass included groupId instead null 
            var resourceTypesResponse = await _httpClientHelper.GetResourceTypes(HTTPClientHelper.ConstructRequestUri(syncModel.ThirdParty_Url, "v2/ResourceTypes"));
            // A failed ResourceTypes request aborts the sync before any user is written.
            if (resourceTypesResponse.IsSuccessStatusCode)
            {
                resourceTypes = JsonConvert.DeserializeObject<ScimListResponse>(await resourceTypesResponse.Content.ReadAsStringAsync()).Resources;
            }
            else
            {
                return await SyncErrorResponse(resourceTypesResponse, "Resource types not found in third-party application");
            }
            List<Group> includeGroup = new List<Group>();
            // Check the group resource type exists in response
            // If it exists then include the groupid in user json
            // If doesn't exists then don't include groupid in user json
            if (resourceTypes != null)
            {
                // The cast assumes Resources converts to a JSON array.
                Newtonsoft.Json.Linq.JArray resourceTypeValues = (Newtonsoft.Json.Linq.JArray)JToken.FromObject(resourceTypes);
                // Matches a resource type whose name is exactly "Group" (case-sensitive), and the
                // ?.Count() > 0 also requires that entry to have at least one property; with no
                // match the expression is null and the comparison is false.
                if (resourceTypeValues?.FirstOrDefault(x => (string)x["name"] == "Group")?.Count() > 0)
                {
                    groupFound = true;
                }
            }
            if (groupFound)
            {
                // The result is either an IActionResult, which is returned at once, or a list of
                // Group whose DisplayName and Id translate source group references below.
                var groupCreateRes = await CreateGroupWithoutuser(syncModel.SCIM_Token, syncModel.ThirdParty_Url + "v2/" + $"Groups?startIndex=1&count=100", syncModel.ThirdParty_Token);
                if(groupCreateRes is IActionResult)
                    return (IActionResult)groupCreateRes;
                includeGroup = (List<Group>)groupCreateRes;
            }
            //get all secret server users and add user to 3 party

            foreach (dynamic user in scimUsers.Resources)
            {
                // Each user is handled in its own try, so a JSON, argument or null-reference
                // failure only logs that user and the loop moves on; any other exception type ends
                // the request.
                try
                {
                    //email should be valid for create user in 3 party
                    if (!IsValidEmail(Convert.ToString(user["userName"])) && syncModel.IsUsernameAsEmailId)
                    {
                        stringBuilder.Append(
                                            $"\r\n Username should be a valid email address for user : {user["userName"]}");
                        continue;
                    }

                    Newtonsoft.Json.Linq.JArray returnValues = (Newtonsoft.Json.Linq.JArray)Newtonsoft.Json.Linq.JToken.FromObject(thirdPartyUsers.Resources);
                    JToken includedUser = returnValues?.FirstOrDefault(x => (string)x["userName"] == (string)user["userName"]);
                    //User exist in third party
                    if (includedUser != null)
                    {

                        string emailID;
                        SCIM.Models.Users.User includeUser = new SCIM.Models.Users.User();
                        // The full third-party record is fetched so the later PUT sends back its
                        // existing fields; the list entry supplies only the id.
                        var tpUserResponse = await _httpClientHelper.GetURIWithToken(new Uri(syncModel.ThirdParty_Url + "v2/" + $"Users/{includedUser["id"]}"), syncModel.ThirdParty_Token);
                        if (tpUserResponse.IsSuccessStatusCode)
                        {
                            var result = await tpUserResponse.Content.ReadAsStringAsync();
                            includeUser = JsonConvert.DeserializeObject<SCIM.Models.Users.User>(result);
                        }
                        else
                        {
                            // Any non-success status is logged as "not found" and the user is
                            // skipped without an update.
                            stringBuilder.Append(
                                                $"\r\n User not found {user["userName"]}");
                            continue;
                        }
                        emailID = "";

                            // Only the first entry in the source emails array is used; an empty
                            // array leaves emailID as the empty string.
                            foreach(var item in user["emails"])
                            {
                                emailID = Convert.ToString(item["value"]);
                                break;
                            }
                            //This will merge the SecretServer user properties to 3rdParty user properties
                            if (includeUser.Emails == null || includeUser.Emails.Count() == 0 || includeUser.Emails.All(x => x.Primary != true))
                            {
                                // When the third-party user has no primary email, a new primary
                                // work email is added; for example, a record holding only a
                                // non-primary a@x with source email b@x becomes [a@x, b@x
                                // primary].
                                var mail = new SCIM.Models.Users.Email { Value = emailID, Type = "work", Primary = true };
                                if (includeUser.Emails == null)
                                {
                                    includeUser.Emails = new List<SCIM.Models.Users.Email>() { mail };
                                }
                                else
                                    ((List<SCIM.Models.Users.Email>)includeUser.Emails).Add(mail);

                            }
                            else
                            {
                                // Otherwise every email marked primary gets the source's first
                                // email value, and non-primary entries stay as they were.
                                includeUser.Emails.Where(x => x.Primary == true).ToList().ForEach(x => x.Value = emailID);
                            }
                        // Only active, displayName, emails and groups come from the source user;
                        // every other field keeps its third-party value.
                        includeUser.Active = Convert.ToBoolean(user["active"]);
                        includeUser.DisplayName = Convert.ToString(user["displayName"]);
                        // it should sync groups only when the third party supports groups
                        if(groupFound)
                        {
                            // Source groups are matched to third-party groups by display name; a
                            // source group named "Ops" with no "Ops" in includeGroup is dropped,
                            // so the user's membership list only keeps groups that exist on both
                            // sides.
                            if(user["groups"] != null)
                            {
                                var groupsList = new List<SCIM.Models.Users.UserGroup>();
                                foreach (var objgroup in user["groups"])
                                {
                                    var group = includeGroup.Where(x => x.DisplayName == (string)objgroup["display"]).Select(x => new SCIM.Models.Users.UserGroup()
                                    {
                                        Value = x.Id,
                                        Display = x.DisplayName
                                    }).FirstOrDefault();

                                    if(group != null)
                                        groupsList.Add(group);
                                }
                                includeUser.Groups = groupsList;
                            }
                            else
                            {
                                // Setting Groups to null here and below means the object sent
                                // carries no group list when the source user has none or groups
                                // are unsupported.
                                includeUser.Groups = null;
                            }
                            
                        }
                        else
                        {
                            includeUser.Groups = null;
                        }
                        // The merged user is turned into a token and passed through
                        // JsonHelper.RemoveEmptyChildren before serialization, so the PUT body is
                        // the cleaned JSON.
                        var updateUser = await _httpClientHelper.PutJSONURI(HTTPClientHelper.ConstructRequestUri(syncModel.ThirdParty_Url, "v2/" + $"Users/{includedUser["id"]}"),
                                                                 syncModel.ThirdParty_Token, JsonConvert.SerializeObject(
                                                                    JsonHelper.RemoveEmptyChildren(JToken.FromObject(includeUser))));

                        if (updateUser.IsSuccessStatusCode)
                        {
                            stringBuilder.Append(
                                                $"\r\n User : {user["userName"]} updated successfully");
                        }
                        else
                        {
                           // The failure body is parsed as a ScimError; a body that is not valid
                           // JSON throws JsonException, which the catch below logs as a failed
                           // sync.
                           stringBuilder.Append(
                                                $"\r\n User : {user["userName"]} not updated");
                           var result = await updateUser.Content.ReadAsStringAsync();
                            error = JsonConvert.DeserializeObject<ScimError>(result);
                            if (error != null)
                                stringBuilder.Append(" Error: " + error.ScimType + " " + error.Status + " " + error.Detail);
                        }
                    }
                    else
                    {
                        // The source user object is edited in place: for "Slack" its schemas
                        // become the SCIM 1.0 core urn, and for any other third party the schemas
                        // property is removed.
                        if (syncModel.ThirdParty_Name == "Slack"){
                            user["schemas"] = Newtonsoft.Json.Linq.JArray.Parse("[\"urn:scim:schemas:core:1.0\"]");
                        }else
                            ((JObject)user).Property("schemas").Remove();
                        // third party users are not containing id and meta their will be no issue so we removed id and meta which is in SS
                        // we can remove directly id,meta
                        ((JObject)user).Property("id").Remove();
                        ((JObject)user).Property("meta").Remove(); 
                        // if include group is not found the we need to remove the scim group information from secret server user json
                        if(!groupFound)
                        {
                            ((JObject)user).Property("groups")?.Remove();
                        }
                        else
                        {
                            // Each group's value is replaced with the third-party group Id whose
                            // DisplayName equals the group's display.
                            if(user["groups"] != null)
                            {
                                int i = 0;
                                while (user["groups"].Count > i)
                                {
                                    // A group with no matching display name makes FirstOrDefault
                                    // return null, the .Id access throws, and the catch logs the
                                    // user as failed without posting it.
                                    user["groups"][i]["value"] = includeGroup.FirstOrDefault(x => x.DisplayName == Convert.ToString(user["groups"][i]["display"])).Id;
                                    i++;
                                }
                            }
                        }
                        //User not exists in 3rd party so create new user
                        HttpResponseMessage createuser = await _httpClientHelper.PostJSONURI(HTTPClientHelper.ConstructRequestUri(syncModel.ThirdParty_Url, "v2/" + $"Users"),
                                                            syncModel.ThirdParty_Token, Convert.ToString(user));
                        // The POST body is the edited source JSON, so only the fields removed or
                        // rewritten above differ from what the source returned.
                        if (createuser.IsSuccessStatusCode)
                        {
                            stringBuilder.Append(
                                                    $"\r\n User : {user["userName"]} created successfully");
                        }
                        else
                        {
                            stringBuilder.Append(
                                                   $"\r\n User : {user["userName"]} not Created." );
                            // As in the update branch, a non-JSON error body falls through to the
                            // catch and adds a "Failed to sync" line.
                            var result = await createuser.Content.ReadAsStringAsync();
                            error = JsonConvert.DeserializeObject<ScimError>(result);
                            if (error != null)
                                stringBuilder.Append(" Error: " + error.ScimType + " " + error.Status + " " + error.Detail);
                        }
                    }
                }
                catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is ArgumentNullException || ex is NullReferenceException)
                {
                    // userName is never removed from the object, so it can still be read here
                    // after the edits above.
                    stringBuilder.Append(
                                        $"\r\n Failed to sync User : {user["userName"]}");
                }
            }
            // An empty source list means the loop did nothing, and the log ends with this message
            // instead of "Synchronization ended."
            if (scimUsers.Resources.Count() <= 0)
                stringBuilder.Append("\r\n Users are not vailable to sync");
            else
                stringBuilder.Append("\r\n Synchronization ended.");
            // The log travels in the Detail of a ScimError built with HttpStatusCode.OK, and empty
            // fields are stripped before it is returned.
            return Ok(JsonHelper.RemoveEmptyChildren(JToken.FromObject(new ScimError(HttpStatusCode.OK, null, stringBuilder.ToString()))));
        }
    }
}
