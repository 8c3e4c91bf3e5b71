/*
 * Implements the SCIM user delete, create/update and list-query paths of a partial controller,
 * each forwarding to the SS back end over HTTP through _httpClientHelper, with base URLs from
 * SSBaseUrl and PlatformBaseUrl. CreateUpdateUserInSS runs its checks in a fixed order before
 * anything is written: required fields, then username and email uniqueness, then whether the
 * referenced groups and roles exist and are usable, and only then the PUT or POST. Query loads
 * user records into a SQLite table through the shared sqlite_conn, turns the SCIM filter into SQL,
 * filters and pages the rows, and builds a ScimListResponse.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using SCIM.ErrorHandling;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models;
using SCIM.Models.Users;
using SCIM.Querying;
using SecretServer.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;


namespace SCIM.Controllers
{
    public partial class UsersController : BaseController
    {
        [Route("{userId}")]
        [HttpDelete]
        public async Task<IActionResult> Delete(string userId)
        {
            // The user ID is appended unescaped to the by-ID URL; the same base URL is fetched for
            // both the URI and the helper's own base argument.
            var response = await _httpClientHelper.DeleteURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_UsersByIDUrl + userId), await SSBaseUrl(), await PlatformBaseUrl());

            if (response.IsSuccessStatusCode)
            {
                // On success the body from the back end is dropped and a SCIM-style 204 is
                // returned.
                return new NoContentResult();
            }
            // Any non-success status is mapped to a SCIM error by SSErrorResponse.
            return await SSErrorResponse(response);
        }

        /// <summary>
        /// requestType is compared case-sensitively to "Put" and "Post", so any other spelling
        /// follows the create branch at the end.
        /// </summary>
        [NonAction]
        private async Task<IActionResult> CreateUpdateUserInSS(string userId, EnterpriseUserExtension user, string requestType)
        {
            
            HttpResponseMessage? response = null;

            // An ID is only required for Put, because Post has the back end assign one.
            if (string.IsNullOrEmpty(userId) && requestType == "Put")
            {
                return await AttributeRequired(nameof(userId));
            }
            if (string.IsNullOrEmpty(user.UserName))
            {
                return await AttributeRequired(nameof(user.UserName));
            }
            // Email is enforced only when configuration does not mark it optional; the first entry
            // in Emails counts as primary.
            if (string.IsNullOrEmpty(user.Emails?.FirstOrDefault()?.Value) && !_configManager.Is_Emailid_Optional)
            {
                return await AttributeRequired("EmailId");
            }

            // The conditional binds as optional ? first : (first ?? fallback), so in optional mode
            // the email may be null, and the later uniqueness check and request body then carry no
            // address.
            var userEmailId = _configManager.Is_Emailid_Optional ? user.Emails?.FirstOrDefault()?.Value : user.Emails?.FirstOrDefault()?.Value ?? user.UserName + "@YOUR_DOMAIN_HERE.com"; 

            // checking whether username exist
            var userGetResponse = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl()+string.Format(ScimConstants.SS_URL.SS_UsersFilterUrl, Uri.EscapeDataString(user.UserName))), await SSBaseUrl(), await PlatformBaseUrl());

            if (userGetResponse.IsSuccessStatusCode)
            {
                SecretServerUsersSummaryRequestResponse? secretserverUserByUserName = JsonConvert.DeserializeObject<SecretServerUsersSummaryRequestResponse>(userGetResponse.Content.ReadAsStringAsync().Result);

                // Only Post rejects an existing exact username match with 409; on Put the same
                // username is expected to belong to the user being updated.
                if (requestType == "Post" && secretserverUserByUserName.UserList.Any(x => x.UserName == user.UserName))
                {
                    await LogManager.Add(ScimErrorDetail.AttributeUnique("userName"), HttpStatusCode.BadRequest);

                    return await Task.FromResult(new ConflictObjectResult(new ScimError(HttpStatusCode.Conflict, ScimErrorType.Uniqueness.Type, ScimErrorDetail.AttributeUnique("userName"))));

                    
                }

                // The email lookup reuses the same filter URL as the username lookup. If that
                // lookup fails, the code goes on without an email conflict check rather than
                // returning an error.
                if (!string.IsNullOrEmpty(userEmailId))
                {
                    var userGetbyEmailResponse = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_UsersFilterUrl, Uri.EscapeDataString(userEmailId))), await SSBaseUrl(), await PlatformBaseUrl());

                    if (userGetbyEmailResponse.IsSuccessStatusCode)
                    {
                     
                        SecretServerUsersSummaryRequestResponse? SSUserByEmail = JsonConvert.DeserializeObject<SecretServerUsersSummaryRequestResponse>(userGetbyEmailResponse.Content.ReadAsStringAsync().Result);

                        // On Put, a match on the user's own ID is not a conflict, so someone
                        // keeping their email passes; on Post, any user with that address
                        // conflicts.
                        if (
                            SSUserByEmail.UserList.Where(x => (requestType == "Put" ? (x.EmailAddress == userEmailId && x.ID != userId) : (x.EmailAddress == userEmailId))).Count() > 0
                            )
                        {
                            if (requestType == "Post" && user.UserName == userEmailId)
                            {
                                var r = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_UsersByIDUrl + SSUserByEmail.UserList.FirstOrDefault(x => x.EmailAddress == userEmailId).ID), await SSBaseUrl(), await PlatformBaseUrl());

                                if (!r.IsSuccessStatusCode)
                                {

                                    return await SSErrorResponse(r);

                                }

                                // Ok wraps the HttpResponseMessage object itself, not its
                                // deserialized body.
                                return Ok(r);

                            }
                            else
                            {

                                await LogManager.Add(ScimErrorDetail.AttributeUnique("primary email"), HttpStatusCode.BadRequest);

                                return await Task.FromResult(new ConflictObjectResult(new ScimError(HttpStatusCode.Conflict, ScimErrorType.Uniqueness.Type, ScimErrorDetail.AttributeUnique("primary email"))));

                            }
                           
                        }


                    }
                }
            }
            else
            {

                // A failed username lookup aborts before any group, role or write call.
                return await SSErrorResponse(userGetResponse);
            }

            // Check if group IDs or Role IDs exist in Secret Server

            if (user.Groups!=null) {
                // Duplicate group values are collapsed, keeping the first of each, so the same
                // group is fetched only once.
                foreach (var value in user.Groups.GroupBy(a => a.Value).Select(g => g.First()).ToList())
                {
                    UniqueResource? uniqueResourceGroup = UniqueResource.GetInstance(value.Value);
                    // Each value must parse through UniqueResource.GetInstance into a resource of
                    // type "groups"; role IDs or unparsable values are rejected with not-found.
                    if (uniqueResourceGroup== null || uniqueResourceGroup?.ResourceType != "groups")

                    {
                        return await ResourceNotFound(value.Value, "The resource type does not match.");
                    }


                    var groupGetResponse = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_GroupsByIDUrl + uniqueResourceGroup.Id), await SSBaseUrl(), await PlatformBaseUrl());

                    if (groupGetResponse.IsSuccessStatusCode)
                    {
                        SecretServerGroupRecord? secretserverGroupById = JsonConvert.DeserializeObject<SecretServerGroupRecord>(await groupGetResponse.Content.ReadAsStringAsync());

                        // A group is accepted only when it is enabled and not a system group; the
                        // first failing group ends the whole request.
                        if (Convert.ToBoolean(secretserverGroupById.Enabled) && !secretserverGroupById.SystemGroup)
                        {
                            continue;
                        }
                        else
                        { 
                            return await ResourceNotFound(value.Value, "Group is disabled or system group.");

                        }


                    }
                    else
                    {
                        return await SSErrorResponse(groupGetResponse);

                    }
                   
                }
            }
          

            if (user.Roles != null)
            {
                // Roles go through the same dedupe, parse, fetch and enabled/non-system checks as
                // groups, using resource type "roles" and the role-by-ID URL.
                foreach (var roles in user.Roles.GroupBy(a => a.Value).Select(g => g.First()).ToList())
                {
                    UniqueResource? uniqueResourceRole = UniqueResource.GetInstance(roles.Value);
                    if (uniqueResourceRole == null || uniqueResourceRole?.ResourceType != "roles")
                    {
                        return await ResourceNotFound(roles.Value, "The resource type does not match.");
                    }
                    var rolesGetResponse = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl()+ScimConstants.SS_URL.SS_GetRoleById + uniqueResourceRole.Id), await SSBaseUrl(), await PlatformBaseUrl());

                    if (rolesGetResponse.IsSuccessStatusCode)
                    {
                        SecretServerRole? secretserverRoles = JsonConvert.DeserializeObject<SecretServerRole>(await rolesGetResponse.Content.ReadAsStringAsync());

                        if (Convert.ToBoolean(secretserverRoles.Enabled) && !secretserverRoles.IsSystem)
                        {
                            continue;
                        }
                        else
                        {
                            return await ResourceNotFound(roles.Value, "Role is disabled or system role.");

                        }


                    }
                    else
                    {
                        return await SSErrorResponse(rolesGetResponse);

                    }

                }
            }

            // The body is built only after every check has passed, so a rejected request never
            // writes to the back end.
            Dictionary<string, string> body = new Dictionary<string, string>();
            body.Add("username", user.UserName);
            // displayName falls back to the username when none is supplied.
            body.Add("displayName", user.DisplayName??user.UserName);
            body.Add("emailAddress", userEmailId);
            if (requestType == "Put")
            {
                // On update, the password is sent only when one is given, so the stored password
                // stays unchanged otherwise.
                if(!string.IsNullOrEmpty(user.Password))
                    body.Add("password", user.Password);
                // Enabled carries the SCIM Active flag as text, for example "True" or "False".
                body.Add("Enabled", Convert.ToString(user.Active));
                body.Add("id", userId);
                // userId is parsed as an integer for the URL, so "0042" becomes "42", and a
                // non-numeric ID throws FormatException instead of returning a SCIM error.
                response = await _httpClientHelper.PutURI(new Uri(await SSBaseUrl()+ ScimConstants.SS_URL.SS_CreateUpdateUsersUrl + Convert.ToInt32(userId).ToString()), body, await SSBaseUrl(), await PlatformBaseUrl());
            }
            else
            {
                body.Add("password", !string.IsNullOrEmpty(user.Password) ? user.Password : Convert.ToString(Guid.NewGuid()) + "sCIM@123"); // Generate random password on every request
                // New users are always created enabled, whatever Active says.
                body.Add("Enabled", "true");
                response = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_CreateUpdateUsersUrl), body, await SSBaseUrl(), await PlatformBaseUrl());
            }

            if (!response.IsSuccessStatusCode)
            {

                return await SSErrorResponse(response);
            }
            // As with the early return, the raw back-end HttpResponseMessage is wrapped in the 200
            // result.
            return Ok(response);
        }

        #region SCIM_QUERY_OPTIONS
        [NonAction]
        public async Task<IActionResult> Query(ScimQueryOptions options)
        {
            // With no options given, this defaults to the first page of ten with no filter.
            if(options == null) options = new ScimQueryOptions() { StartIndex = 1, Count = 10, Filter = string.Empty };

            // The raw filter is kept so that error messages show what the client sent, not the SQL
            // form.
            string? filter = options.Filter;

            DataSet? ds;
            dynamic? resources;

            try
            {
               
                // The table is created and loaded on every query, so results reflect the back-end
                // data at call time.
                CreateSQLiteTable();
                var jsonToDataTable = await AddJSONToDataTable();

                // AddJSONToDataTable returns either the loaded DataSet or a ready error result,
                // which is passed through unchanged.
                if (jsonToDataTable is DataSet)
                {
                    InsertDataIntoSqliteTable(jsonToDataTable);
                }
                else
                {

                    return jsonToDataTable;

                }
                try
                {
                    ScimFilter filterQuery = new ScimFilter();
                    // The filter is lowercased before translation, so filter values become
                    // case-insensitive text such as "username = ".
                    options.Filter = filterQuery.FormatStringSQLite(options.Filter?.ToLower()).ToString();
                    if (options.Filter.Contains("username = ") && !options.Filter.Contains("emails.value = ")) 
                    {
                        string filterString = options.Filter.Substring(options.Filter.IndexOf("username = ") + ("username = ").Length);
                        bool isValidEmail = await ConfigManager.IsValidEmail(filterString);

                        if (isValidEmail)
                        {
                            string username = filterString.Split(" ")[0];
                            options.Filter = options.Filter.Replace("username = " + username, "(username = " + username + " OR emails.value = " + username + ")");
                        }
                    }
                    // The sort column is lowercased and passed through ChangeDateColumn before SQL
                    // is built.
                    options.SortBy = filterQuery.ChangeDateColumn(options.SortBy?.ToLower());
                    ds = FilterDataFromSQLite(options);
                  
                    resources = IncludeAndExcludeFields(JsonConvert.SerializeObject(ConvertDataSetTOListObject(ds.Tables["Records"])), options);
                    
                  
                }
                catch (Exception ex)
                {
                    
                    // Any failure while translating, filtering or projecting is reported as a
                    // malformed filter, with the inner exception's message preferred when there is
                    // one.
                    return await FilterNotInProperFormat(filter, ex.InnerException == null ? ex.Message : ex.InnerException.Message);

                }
                 
                
            }
            catch (InvalidOperationException ex)
            {
                
                
                // An InvalidOperationException from table setup or loading is reported as a SQLite
                // error. Other exceptions from that stage become an unknown-error response below.
                return await SQLiteErrorResponse(ex.InnerException == null ? ex.Message : ex.InnerException.Message);
                                 

            }
            catch (Exception ex)
            {
               

                return await SSUnKnownReportError(ex.InnerException == null ? ex.Message : ex.InnerException.Message);

            }
            finally
            {
                // The connection shared through sqlite_conn is closed on every exit path,
                // including the early returns above.
                if (sqlite_conn != null && sqlite_conn.State == System.Data.ConnectionState.Open)
                {
                    sqlite_conn.Close();
                }
                
            }

            // TotalResults is read from the first row's Total column in the TotalRecords table.
            // StartIndex is clamped to at least 1, and ItemsPerPage echoes the requested Count,
            // not the number of rows returned.
            ScimListResponse response = new ScimListResponse()
            {
                TotalResults = Convert.ToInt32(ds.Tables["TotalRecords"].Select().FirstOrDefault()["Total"]),
                StartIndex = options.StartIndex > 0 ? options.StartIndex : 1,
                ItemsPerPage = options.Count,
                Resources = resources
            };
            return new OkObjectResult(response);
        }
        #endregion
    }
}
