/*
 * Serves a fixed list of third-party applications and helps sync groups and list data between the
 * SCIM service and a third-party SCIM endpoint. The applications endpoint reads a JSON file under
 * the content root and wraps it in a SCIM list response. Group sync reads the SCIM groups and the
 * third-party groups, then creates on the third party each SCIM group whose display name it lacks.
 * It returns an id and name entry for each SCIM group. A paging helper joins pages of 100 into one
 * response, and an email check uses a loose pattern.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SCIM.Controllers;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models;
using SCIM.Models.Users;
using SCIM.Querying;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Group = SCIM.Models.Group;
using System.Text.RegularExpressions;
namespace SCIM.Controllers;

public partial class SCIMConnectorSyncController : BaseController
{

    [Route("applications")]
    [HttpGet]
    public async Task<IActionResult> Get()
    {
        ScimListResponse responseData = new ScimListResponse();
        // The file is read again on every request, so edits to it show up without a restart; if it
        // is missing, File.ReadAllText throws.
        string filepath = System.IO.Path.Combine(ScimConstants.ContentRootPath, "Responses/thirdpartyapps.json");
        string json = System.IO.File.ReadAllText(filepath);
        var thirdApp = JsonConvert.DeserializeObject<List<JObject>>(json);
        responseData.TotalResults = thirdApp.Count();
        responseData.StartIndex = 1;
        // ItemsPerPage is fixed at 10 while Resources holds every entry from the file, so it need
        // not match TotalResults.
        responseData.ItemsPerPage = 10;
        responseData.Resources = JToken.FromObject(thirdApp);

        // The work is synchronous; Task.FromResult only fits the result to the async signature.
        return await Task.FromResult(new OkObjectResult(responseData));
    }
    [NonAction]
    private async Task<Object> CreateGroupWithoutuser(string scimToken, string thirdPartyUrl, string thirdPartyToken)
    {
        //get group from scim
        var grouplist = new List<Group>();
        // Only one request is made with count=100, so at most the first 100 SCIM groups take part
        // in the sync.
        var responseMessage = await _httpClientHelper.GetURIWithToken(new Uri(SCIMBaseUrl + "v2/Groups?startIndex=1&count=100"), scimToken);
        ScimListResponse scimGroupList;
        if (responseMessage.IsSuccessStatusCode)
        {
            scimGroupList = JsonConvert.DeserializeObject<ScimListResponse>(await responseMessage.Content.ReadAsStringAsync());
        }
        else
        {
            // The method returns an error object here instead of a list, which is why its return
            // type is Object; callers must check which one they got.
            return await SyncErrorResponse(responseMessage, "");
        }
        //get group from third party
        responseMessage = await _httpClientHelper.GetURIWithToken(new Uri(thirdPartyUrl), thirdPartyToken);
        ScimListResponse thirdPartyGroupList;

        if (responseMessage.IsSuccessStatusCode)
        {
            thirdPartyGroupList = JsonConvert.DeserializeObject<ScimListResponse>(await responseMessage.Content.ReadAsStringAsync());
        }
        else
        {
            return await SyncErrorResponse(responseMessage, "");
        }

        foreach (dynamic group in scimGroupList.Resources)
        {
            //Create new group on third party.
            //add only those Group which are not present in third party application. check on basis of Display name.

            var objGroup = new Group();

            string groupJson = string.Empty; ;
            if (thirdPartyGroupList != null && thirdPartyGroupList.Resources != null)
            {
                // Names match by exact string equality, so case matters, and with duplicate
                // third-party names the first one wins.
                var grp = JArray.FromObject(thirdPartyGroupList.Resources)?.FirstOrDefault(x => (string)x["displayName"] == Convert.ToString(group["displayName"]));
                // Count() on a JToken counts its children, so an empty object is handled like no
                // match and the group is created.
                if (grp != null && grp.Count() > 0)
                {
                    objGroup.Id = Convert.ToString(grp["id"]);
                    objGroup.DisplayName = Convert.ToString(grp["displayName"]);
                }
                else
                {
                    groupJson = JsonConvert.SerializeObject(new { displayName = (string)Convert.ToString(group["displayName"]) });
                }
            }
            else
            {
                groupJson = JsonConvert.SerializeObject(new { displayName = (string)Convert.ToString(group["displayName"]) });
            }

            if (!string.IsNullOrEmpty(groupJson))
            {
                var addResponseMessage = await _httpClientHelper.PostJSONURI(SCIM.Helpers.HTTPClientHelper.ConstructRequestUri(thirdPartyUrl, ""), thirdPartyToken, groupJson);
                // On a failed POST, objGroup keeps a null Id and DisplayName but is still added to
                // the list below.
                if (addResponseMessage.IsSuccessStatusCode)
                {
                    var tempGroup = JsonConvert.DeserializeObject<Group>(await addResponseMessage.Content.ReadAsStringAsync());
                    objGroup.DisplayName = tempGroup.DisplayName;
                    objGroup.Id = tempGroup.Id;
                }
            }

            grouplist.Add(objGroup);
        }

        return grouplist;
    }
    [NonAction]
    private async Task<Object> GetListResponse(Uri uri, string token)
    {
        var responseMessage = await _httpClientHelper.GetURIWithToken(uri, token);
        if (responseMessage.IsSuccessStatusCode)
        {
            var slResponse = JsonConvert.DeserializeObject<ScimListResponse>(await responseMessage.Content.ReadAsStringAsync());
            // count is how many items have been read so far, and the next page starts at count +
            // 1. With TotalResults 250, pages start at 101 and 201, and the loop stops once count
            // reaches 300.
            int count = 100;

            //Get user from Third party application. If object contains more than 100 user, send another request with start index.
            while (slResponse.TotalResults > count) //if there are more than 100 users.
            {
                // GetLeftPart(UriPartial.Path) drops the caller's original query string, so only
                // startIndex and count are sent.
                responseMessage = await _httpClientHelper.GetURIWithToken(new Uri(uri.GetLeftPart(UriPartial.Path) + string.Format("?startIndex={0}&count=100", count + 1)), token);
                if (responseMessage.IsSuccessStatusCode)
                {
                    var resp = JsonConvert.DeserializeObject<ScimListResponse>(await responseMessage.Content.ReadAsStringAsync());
                    List<object> objList = new List<object>(); ;
                    objList.AddRange(slResponse.Resources.ToList());
                    objList.AddRange(resp.Resources.ToList());
                    slResponse.Resources = objList;
                    count += 100;
                }
                else
                {
                    // A failed later page discards the pages already gathered and returns only the
                    // error.
                    return await SyncErrorResponse(responseMessage, uri.AbsoluteUri + "API not working");
                };
            }
            return slResponse;
        }
        return await SyncErrorResponse(responseMessage, uri.AbsoluteUri + "API not working");
    }
    [NonAction]
    static bool IsValidEmail(string email)
    {
        try
        {
            return Regex.IsMatch(email,
                  @"^.+\@.+\..+$");
        }
        catch
        {
            return false;
        }
    }
}
