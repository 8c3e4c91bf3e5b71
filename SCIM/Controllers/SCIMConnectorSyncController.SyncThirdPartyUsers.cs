/*
 * Copies users from a third-party SCIM service into the local SCIM service at SCIMBaseUrl. It
 * lists users from both sides, fetches each third-party user's full record, adjusts its emails,
 * and then either updates the local user with the same userName or creates a new one. Every
 * outcome, including per-user failures, is appended to one StringBuilder. That text is returned in
 * a ScimError body with status OK, so a partly failed sync still answers 200.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SCIM.Helpers;
using SCIM.Models;
using SCIM.Models.Users;
using SCIM.Querying;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using SCIM.Extensions;
using SCIM.ErrorHandling;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SCIM.Controllers
{
    public partial class SCIMConnectorSyncController : BaseController
    {
        [HttpPost]
        [Route("SyncThirdPartyUsers")]
        public async Task<IActionResult> SyncThirdPartyUsers([FromBody]SCIMConnectorSync syncModel)
        {
            StringBuilder message = new();
            message.Append("\r\n Synchronization User started from Third Party to Secret Server.");
            #region Secret Server End
            // GetListResponse yields either an IActionResult or a ScimListResponse. An
            // IActionResult is returned at once, so a failed listing ends the action before
            // anything is changed. Each list request asks for at most 100 users from index 1, and
            // no further page is requested.
            dynamic response = await GetListResponse(new Uri(SCIMBaseUrl + "v2/Users?startIndex=1&count=100"), syncModel.SCIM_Token);
            if (response is IActionResult)
                return response;
            ScimListResponse scimUserList = response;
            #endregion

            #region Third Party End
            response = await GetListResponse(new Uri(syncModel.ThirdParty_Url + "v2/Users?startIndex=1&count=100"), syncModel.ThirdParty_Token);
            if (response is IActionResult)
                return response;
            ScimListResponse thirdPartyUserList = response;
            #endregion

            #region Syncing User List
            // Each iteration works on one user, and its failures are logged without stopping the
            // loop.
            foreach (dynamic user in thirdPartyUserList.Resources)
            {
                try
                {
                    User thirdPartyUser = new();
                    // The local list is turned into a JArray so entries can be read by the
                    // "userName" key. The match is an exact string comparison; no match leaves
                    // scimUser null and sends the user down the create branch.
                    var userJson = JArray.FromObject(scimUserList.Resources);
                    var scimUser = userJson?.FirstOrDefault(x => (string)x["userName"] == Convert.ToString(user["userName"]));
                    // The list entry supplies only the id used here; the full record comes from
                    // this call. A non-success status logs the user as not found and skips to the
                    // next one.
                    var thirdPartyUserResponse = await _httpClientHelper
                        .GetURIWithToken(new Uri(syncModel.ThirdParty_Url + "v2/Users/" + user["id"]), syncModel.ThirdParty_Token);
                    if (thirdPartyUserResponse.IsSuccessStatusCode)
                    {
                        thirdPartyUser = JsonConvert.DeserializeObject<User>(await thirdPartyUserResponse.Content.ReadAsStringAsync());
                    }
                    else
                    {
                        message.Append(string.Format("\r\n User not found into thirs party application : {0}", user["userName"]));
                        continue;
                    }

                    #region Check valid email address or not. If not found set username as Email
                    // With more than one email, entries that are both non-primary and not typed
                    // "work" are dropped. For example, from home/non-primary, work/non-primary and
                    // other/primary, only the home entry is removed. The loop walks a ToList copy,
                    // so removing from the original does not disturb the enumeration.
                    if (thirdPartyUser.Emails is not null && thirdPartyUser.Emails?.Count() > 1)
                    {
                        foreach (var emailItem in thirdPartyUser.Emails.ToList())
                        {
                            if (emailItem.Primary == false && emailItem.Type != "work")
                                ((List<Email>)thirdPartyUser.Emails).Remove(emailItem);
                        }
                    }
                    else if (IsValidEmail(thirdPartyUser.UserName))
                    {
                        // With at most one email and a username that passes IsValidEmail, the
                        // username becomes a primary work email. It is appended when one email
                        // already exists, giving two.
                        Email usrEmail = new()
                        {
                            Value = thirdPartyUser.UserName,
                            Type = "work",
                            Primary = true
                        };
                        if (thirdPartyUser.Emails is null)
                            thirdPartyUser.Emails = new List<Email> { usrEmail };
                        else
                            ((List<Email>)thirdPartyUser.Emails).Add(usrEmail);
                    }
                    #endregion
                    // Groups are cleared so the body sent to the local service carries no group
                    // membership.
                    thirdPartyUser.Groups = null;
                    if (scimUser != null)
                    {
                        // RemoveEmptyChildren strips empty values before serializing. The PUT
                        // targets the id of the matched local user, not the third-party id.
                        var syncResponse = await _httpClientHelper.PutJSONURI(
                        HTTPClientHelper.ConstructRequestUri(SCIMBaseUrl, "v2/Users/" + scimUser["id"]?.ToString()),
                        syncModel.SCIM_Token,
                        JsonConvert.SerializeObject(JsonHelper.RemoveEmptyChildren(JToken.FromObject(thirdPartyUser)))
                    );
                        if (syncResponse.IsSuccessStatusCode)
                        {
                            message.Append(string.Format("\r\n User : {0} updated successfully", user["userName"]));
                        }
                        else
                        {
                            message.Append(string.Format("\r\n User : {0} not updated", user["userName"]));
                            var result = JsonConvert.DeserializeObject<ScimError>(await syncResponse.Content.ReadAsStringAsync());
                            // An error body that deserializes to null leaves only the "not
                            // updated" line; continue here behaves like reaching the end of the
                            // loop.
                            if (result == null)
                                continue;
                            message.Append(" Error: " + result.ScimType + " " + result.Status + " " + result.Detail);
                        }
                    }
                    else
                    {
                        var syncResponse = await _httpClientHelper.PostJSONURI(
                        HTTPClientHelper.ConstructRequestUri(SCIMBaseUrl, "v2/Users"),
                        syncModel.SCIM_Token,
                        JsonConvert.SerializeObject(JsonHelper.RemoveEmptyChildren(JToken.FromObject(thirdPartyUser)))
                        );
                        if (syncResponse.IsSuccessStatusCode)
                        {
                            message.Append(string.Format("\r\n User : {0} created successfully", user["userName"]));
                        }
                        else
                        {
                            message.Append(string.Format("\r\n User : {0} not Created", user["userName"]));
                            var result = JsonConvert.DeserializeObject<ScimError>(await syncResponse.Content.ReadAsStringAsync());
                            if (result != null)
                                message.Append(" Error: " + result.ScimType + " " + result.Status + " " + result.Detail);
                        }
                    }
                }
                catch (Exception ex) when (ex is JsonException or ArgumentException or ArgumentNullException or NullReferenceException)
                {
                    // Only JSON, argument and null-reference exceptions are caught per user. Any
                    // other exception leaves the action and discards the collected message.
                    message.Append(string.Format("\r\n Failed to sync User : {0}", user["userName"]));
                }
            }
            #endregion
            // An empty third-party list skips the loop entirely and reports that no users were
            // available.
            if (thirdPartyUserList.Resources.Count() <= 0)
                message.Append("\r\n Users are not vailable to sync");
            else
                message.Append("\r\n Synchronization ended.");
            return Ok(JsonHelper.RemoveEmptyChildren(
                    JToken.FromObject(
                        new SCIM.ErrorHandling.ScimError(System.Net.HttpStatusCode.OK, null, message.ToString())
                    )
                )
            );
        }
    }
}
