#pragma warning disable CS8629 // Nullable value type may be null.
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models.Users;
using SCIM.Querying;
using SecretServer.Model;
using System.Reflection;




namespace SCIM.Controllers
{
    public partial class UsersController : BaseController
    {
        [NonAction]
        private async Task<object> GetUserGroups(string userId)
        {
            //fetch user group
            var reportGroupAllUserResponse = await CreateReoprt(ScimConstants.SS_URL.SS_Report_All_User_Groups, ScimConstants.SS_URL.SS_GroupCategoryID, System.IO.File.ReadAllText(Path.Combine(ScimConstants.ContentRootPath, "SqlQuery/SS_Rerport_All_User_Groups.sql")), ScimConstants.SS_URL.SS_Report_All_User);
            if (reportGroupAllUserResponse is IActionResult)
            {
                return reportGroupAllUserResponse;
            }
            HttpResponseMessage response = null;
            var bodyUserGroup = new Dictionary<string, object>();

            bodyUserGroup.Add("id", Convert.ToString(reportGroupAllUserResponse));
            bodyUserGroup.Add("parameters", new[] { new M<string, string>("USER", userId) });
 




            response = await _httpClientHelper.PostJSONURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_ReportUserAcivityUrl), JsonConvert.SerializeObject(bodyUserGroup), await SSBaseUrl(), await PlatformBaseUrl());
            if (response.IsSuccessStatusCode)
            {
                List<UserGroup> userGroups = new List<UserGroup>();
                var responseString = await response.Content.ReadAsStringAsync();
                SecretServerReportUserActivity userRecords = JsonConvert.DeserializeObject<SecretServerReportUserActivity>(responseString);

                if (userRecords.rows.Count() > 0)
                {
                    foreach (var row in userRecords.rows)
                    {
                        var userGroup = new UserGroup()
                        {
                            Display = Convert.ToString(row[1]).ToLower(),

                            Value = "urn:ietf:params:scim:schemas:core:2.0:Group:" + row[2],
                            Ref = new Uri(SCIMBaseUrl + "v2/groups/urn:ietf:params:scim:schemas:core:2.0:Group:" + row[2] )
                        };


                        userGroups.Add(userGroup);
                    }
                }

                return userGroups;
            }
            var errorResponse = await SSErrorResponse(response);
            return errorResponse;
        }

        [NonAction]
        private async Task<bool> IsUserClassFields(string field)        {            
            // supported user class fields in lowercase
            PropertyInfo[] properties = typeof(User).GetProperties();
            foreach (var property in properties)
            {
                if (property.Name.ToLower() == field)
                {
                    return await Task.FromResult(true);                
                }
            }
            return await Task.FromResult(false);
            
        }

        [NonAction]
        private async Task<object> GetDomain(string userid)
        {

            //fetch user domain from Ad domain
            var body = new Dictionary<string, string>();
            bool result = Int32.TryParse(userid, out int iStringToConvert);
            if (!result)
            {
               return InvalidValue("");
            }

                string sql = System.IO.File.ReadAllText(Path.Combine(ScimConstants.ContentRootPath, "SqlQuery/SS_Report_Domain.sql"));
                sql = String.Format(sql, userid);

                body.Add("previewSql", sql);

                var response = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_ReportUserAcivityUrl), body, await SSBaseUrl(), await PlatformBaseUrl());

                Link link = new Link();


            if (response.IsSuccessStatusCode)
            {

                    var responseString = await response.Content.ReadAsStringAsync();
                    SecretServerReportUserActivity userRecords = JsonConvert.DeserializeObject<SecretServerReportUserActivity>(responseString);

                    if (userRecords.rows.Count() > 0)
                    {
              

                        foreach (var row in userRecords.rows)
                        {

                      

                            link.source = Convert.ToString(row[0]);
                            link.nativeIdentifier = Convert.ToString(row[1]);

                    }
                    }
                

                return link;
            }
            
            var errorResponse = await SSErrorResponse(response);
            return errorResponse;
        }

        [NonAction]
        private async Task<object> GetUserRoles(string userId) {
        
        List<Role> userRoles = new List<Role>();
        //fetch user role
        var response = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_AddRolesInUser , userId)),  await SSBaseUrl(), await PlatformBaseUrl());

        if (response.IsSuccessStatusCode)
            {
                var responseString = await response.Content.ReadAsStringAsync();
                SecretServerUserRolesSummaryRequestResponse userRoleRespnose = JsonConvert.DeserializeObject<SecretServerUserRolesSummaryRequestResponse>(responseString);
                foreach (SecretServerUserRoleRecord userRole in userRoleRespnose.UserRolesList)
                {
                    var userGroup = new Role()
                    {
                        Display = userRole.Name,
                        Value = "urn:ietf:params:scim:schemas:2.0:Roles:" + userRole.RoleId,
                        Ref = new Uri(SCIMBaseUrl + "v2/roles/urn:ietf:params:scim:schemas:2.0:Roles:" + userRole.RoleId)
                    };


                    userRoles.Add(userGroup);
                }
                return userRoles;
        }
            var errorResponse = await SSErrorResponse(response);
            return errorResponse;
    
        }




    }
}
#pragma warning restore CS8629 // Nullable value type may be null.
