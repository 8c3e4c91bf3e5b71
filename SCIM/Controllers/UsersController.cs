/*
 * Serves the SCIM v2 user endpoints by turning each request into calls against the SS REST backend
 * and mapping the SS user record back into SCIM user JSON. Reads by id fetch the SS user, hide
 * application accounts, build the SCIM body through the base class's CreateSCIMUser and attach
 * domain link data from GetDomain. Filtered GET and POST search both go to the shared Query. Post
 * and Put first create or update the user through CreateUpdateUserInSS, then add each distinct
 * requested group and role with one SS call apiece, stopping at the first failure. Patch checks
 * the schema, applies UpdateUserAsync, and then re-reads the user to build its response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCIM.Extensions;
using SCIM.Helpers;
using SCIM.Models;
using SCIM.Models.Users;
using SCIM.Querying;
using SecretServer.Model;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using SCIMConnector.Models.Patch;
using System;
using System.Linq;
using static Newtonsoft.Json.Converters.IsoDateTimeConverter;
using System.Net;

namespace SCIM.Controllers
{
    [Route("v2/users")]
    [Authorize(Roles = "Application")]
    [ServiceFilter(typeof(SSTokenFilter))]
    [Log]
    [ServiceFilter(typeof(UniqueResourceFilter))]
    public partial class UsersController : BaseController
    {
        /// <summary>
        /// Every SS call made through this helper also receives SSBaseUrl() and PlatformBaseUrl().
        /// </summary>
        private readonly HTTPClientHelper _httpClientHelper;
        private readonly ConfigManager _configManager;
        /// <summary>
        /// Both dependencies go to the base class and are also kept here for direct use by the
        /// actions.
        /// </summary>
        public UsersController(ConfigManager configManager, HTTPClientHelper httpClientHelper, SecretServerManager ssManager) : base(configManager, httpClientHelper, ssManager)
        {
            _httpClientHelper = httpClientHelper;
            _configManager = configManager;
        }

        // Get User record by ID
        [Route("{userId}")]
        [HttpGet]
        public async Task<IActionResult> Get(string userId)
        {
            // The request URI is SSBaseUrl() + SS_UsersByIDUrl + userId, joined as plain strings,
            // so the caller's id becomes the last path segment as given.
            HttpResponseMessage ssResponse = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_UsersByIDUrl + userId), await SSBaseUrl(), await PlatformBaseUrl());
            if (ssResponse.IsSuccessStatusCode)
            {
                // The domain lookup runs before the application-account check. An application
                // account therefore still costs this call, even though it ends in a not-found
                // result.
                dynamic domainResponse = await GetDomain(userId);
                SecretServerUserRecord ssUserRecord = JsonConvert.DeserializeObject<SecretServerUserRecord>(await ssResponse.Content.ReadAsStringAsync());

                // Application accounts are never exposed through SCIM. They get the same not-found
                // result as a missing id.
                if (!ssUserRecord.IsApplicationAccount)
                {
                    // CreateSCIMUser hands back an IActionResult. When it is OK, its Value is
                    // turned back into a LinkedObjectUser through ToString and deserialization, so
                    // that value must print as the user's JSON.
                    IActionResult response = await CreateSCIMUser(ssUserRecord, _configManager.Fetch_User_Groups);
                    if (response is OkObjectResult)
                    {
                        LinkedObjectUser scimUser = JsonConvert.DeserializeObject<LinkedObjectUser>((response as OkObjectResult).Value.ToString());
                        // GetDomain returns either a Link, whose source and nativeIdentifier are
                        // copied in, or any other result. That other result is returned as the
                        // response and the built user is dropped.
                        if (domainResponse is Link)
                        {
                            scimUser.Link.source = domainResponse.source;
                            scimUser.Link.nativeIdentifier = domainResponse.nativeIdentifier;
                        }
                        else
                        {
                            return domainResponse;
                        }

                       // Empty properties are stripped from the serialized user before it is sent.
                       return new OkObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(scimUser)));
                    }

                    return response;
                } // not an applcation account
                return await ResourceNotFound(userId);
            } // successful web response

            // Any non-success status from the SS read is turned into a SCIM error by
            // SSErrorResponse.
            return await SSErrorResponse(ssResponse);
        }
        // Get User record by filter
        [HttpGet]
        [AcceptVerbs("GET")]
        public async Task<IActionResult> Get([FromQuery] ScimQueryOptions options)
        {

            // A GET with no id segment binds its filter and paging from the query string and
            // shares Query with the search endpoint.
            return await Query(options);
        }
        // Search for user(s) using filter
        [AcceptVerbs("POST")]
        [Route("search")]
        public async Task<IActionResult> Search(ScimQueryOptions options)
        {
            // POST .../search binds the same options type and gives the same results as the
            // filtered GET.
            return await Query(options);
        }

        /// <summary>
        /// Create a new user in SecretServer
        /// </summary>
        /// <param name="user">user object with new values</param>
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] EnterpriseUserExtension user)
        {        
            // A body that does not bind to EnterpriseUserExtension arrives as null and is answered
            // as an invalid schema.
            if (user == null)
            {
                return await InvalidSchema();
            }
            // An empty id with mode "Post" asks for creation. On success the OkObjectResult
            // carries the raw SS HttpResponseMessage, which is read next.
            IActionResult result = await CreateUpdateUserInSS(string.Empty, user, "Post");
            if (result is not OkObjectResult)
            {
                return await Task.FromResult(result);
            }
            HttpResponseMessage response = (HttpResponseMessage)(result as OkObjectResult).Value;

            SecretServerUserRecord secretServerUser = JsonConvert.DeserializeObject<SecretServerUserRecord>(await response.Content.ReadAsStringAsync());

            EnterpriseUserExtension objUser = new EnterpriseUserExtension();
            // The SCIM id is the enterprise-extension URN plus the SS ID. SS ID "42" gives
            // "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:42".
            objUser.Id = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:" + secretServerUser.ID;
            objUser.UserName = secretServerUser.UserName;
            // Convert.ToBoolean parses the SS Enabled value into the SCIM active flag.
            objUser.Active = Convert.ToBoolean(secretServerUser.Enabled);
            objUser.DisplayName = secretServerUser.DisplayName;
            // ProfileUrl is built from UserName, while Meta.Location is built from the URN id.
            // Both append "v2/users/" directly, so SCIMBaseUrl needs a trailing slash.
            objUser.ProfileUrl = new Uri(SCIMBaseUrl + "v2/users/" + secretServerUser.UserName);
            // Created goes through DateTimeUtils.RemoveSeconds at TicksPerSecond granularity and
            // is then converted with ToUniversalTime.
            objUser.Meta.Created = DateTimeUtils.RemoveSeconds(Convert.ToDateTime(secretServerUser.Created), TimeSpan.TicksPerSecond).ToUniversalTime();
            // An empty PasswordLastChanged, or the DateTime.MinValue text, counts as never
            // changed, and LastModified falls back to Created.
            if (String.IsNullOrEmpty(secretServerUser.PasswordLastChanged) || "0001-01-01T00:00:00" == secretServerUser.PasswordLastChanged)
            {
                objUser.Meta.LastModified = DateTimeUtils.RemoveSeconds(Convert.ToDateTime(secretServerUser.Created), TimeSpan.TicksPerSecond).ToUniversalTime();
            }
            else
            {
                // SpecifyKind only marks the parsed value as UTC. It does not shift the clock
                // time.
                objUser.Meta.LastModified = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(Convert.ToDateTime(secretServerUser.PasswordLastChanged), TimeSpan.TicksPerSecond), DateTimeKind.Utc);
            }
            objUser.Meta.Location = new Uri(SCIMBaseUrl + "v2/users/" + objUser.Id);
            // Version is always "1", whatever state the user is in.
            objUser.Meta.Version = "1";
            objUser.Meta.ResourceType = "User";

            // At most one email is reported, typed "work" and marked primary, and only when SS has
            // a non-empty address.
            if (!String.IsNullOrEmpty(secretServerUser.EmailAddress))
            {
                objUser.Emails = new List<Email>
                {
                    new Email { Value = secretServerUser.EmailAddress, Type = "work", Primary = true}
                };
            }

            // Groups are deduplicated by Value, and the first entry of each value wins. For
            // example, [g1, g1, g2] leads to two SS membership calls.
            if (user.Groups != null)
            {
                objUser.Groups = new List<UserGroup>();
                foreach (UserGroup scimgroup in user.Groups.GroupBy(a => a.Value).Select(g => g.First()).ToList())
                {
                    Dictionary<string, string> bodyUserGroup = new Dictionary<string, string>();
                    bodyUserGroup.Add("userId", secretServerUser.ID);
                    // UniqueResource.GetInstance must recognise the value as a "groups" resource.
                    // Otherwise the request ends here, and the user created above plus any groups
                    // added earlier in the loop stay in SS.
                    var uniqueResourceGroup = UniqueResource.GetInstance(scimgroup.Value);
                    // If the resource doesnt match type return
                    if (uniqueResourceGroup == null || uniqueResourceGroup?.ResourceType != "groups")
                    {
                        return await ResourceNotFound(scimgroup.Value, $"The resource type does not match.");
                    }
                    // SS_CreateUserInGroupsUrl is formatted with the group id, and the body is
                    // {"userId": <SS user ID>}.
                    HttpResponseMessage ssResponse = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_CreateUserInGroupsUrl, uniqueResourceGroup.Id)), bodyUserGroup, await SSBaseUrl(), await PlatformBaseUrl());
                    if (!ssResponse.IsSuccessStatusCode)
                    {
                        return await SSErrorResponse(ssResponse);
                    }
                    // The SS membership record supplies GroupId and GroupName, which are used to
                    // build the SCIM group value, display name and $ref.
                    SecretServerUserGroupRecord ssGroupRecord = JsonConvert.DeserializeObject<SecretServerUserGroupRecord>(await ssResponse.Content.ReadAsStringAsync());
                    objUser.Groups.Add(new UserGroup()
                    {
                        Value = $"urn:ietf:params:scim:schemas:core:2.0:Group:{ssGroupRecord.GroupId}",
                        Display = ssGroupRecord.GroupName,
                        Ref = new System.Uri($"{SCIMBaseUrl}v2/groups/urn:ietf:params:scim:schemas:core:2.0:Group:{ssGroupRecord.GroupId}")
                    });
                }
            }

            // Roles follow the same rules: first entry per Value, a type check on "roles", and one
            // SS call per role.
            if (user.Roles != null)
            {
                objUser.Roles = new List<Role>();
                foreach (Role scimroles in user.Roles.GroupBy(a => a.Value).Select(g => g.First()).ToList())
                {
                    Dictionary<string, string> bodyUserRole = new Dictionary<string, string>();
                    var uniqueResource = UniqueResource.GetInstance(scimroles.Value);
                    // If the resource doesnt match type return
                    if (uniqueResource == null || uniqueResource?.ResourceType != "roles")
                    {
                        return await ResourceNotFound(scimroles.Value, $"The resource type does not match.");
                    }
                    // The "roleIds" key carries a single role id per call. The URL is formatted
                    // with the user's SS ID rather than the role's.
                    bodyUserRole.Add("roleIds", uniqueResource.Id);
                    HttpResponseMessage ssResponse = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_AddRolesInUser, secretServerUser.ID)), bodyUserRole, await SSBaseUrl(), await PlatformBaseUrl());
                    if (!ssResponse.IsSuccessStatusCode)
                    {
                        return await SSErrorResponse(ssResponse);
                    }

                    // Get the User Roles
                    if (_configManager.Fetch_User_Roles)
                    {
                        // GetUserRoles returns either an IActionResult on failure, which is
                        // returned as is, or the role list itself.
                        dynamic responseRole = await GetUserRoles(secretServerUser.ID);
                        if (responseRole is IActionResult)
                        {
                            return responseRole;
                        }
                        else
                        {
                            objUser.Roles = responseRole;
                        }
                    }
                }
            }
            // A successful creation answers 201 Created with the cleaned user JSON.
            return await Task.FromResult( new ObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(objUser))) { StatusCode = (int)HttpStatusCode.Created});
        }

        /// <summary>
        /// PUT and OPTIONS both route to this replace action for the given id.
        /// </summary>
        [AcceptVerbs("PUT", "OPTIONS")]
        [Route("{userId}")]
        public async Task<IActionResult> Put(string userId, [FromBody] EnterpriseUserExtension user)
        {
            if (user == null)
            {
                return await InvalidSchema();
            }

            // Mode "Put" with the route id asks CreateUpdateUserInSS to update that user. As in
            // Post, success carries the SS HttpResponseMessage.
            IActionResult result = await CreateUpdateUserInSS(userId, user, "Put");
            if (result is not OkObjectResult)
            {
                return await Task.FromResult(result);
            }
            HttpResponseMessage response = (HttpResponseMessage)(result as OkObjectResult).Value;

            SecretServerUserRecord secretServerUser = JsonConvert.DeserializeObject<SecretServerUserRecord>(await response.Content.ReadAsStringAsync());

            EnterpriseUserExtension objUser = new EnterpriseUserExtension();
            objUser.Id = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User:" + secretServerUser.ID;
            objUser.UserName = secretServerUser.UserName;
            objUser.Active = Convert.ToBoolean(secretServerUser.Enabled);
            objUser.DisplayName = secretServerUser.DisplayName;
            // Here Created is only marked as UTC through SpecifyKind. It is not converted with
            // ToUniversalTime.
            objUser.Meta.Created = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(Convert.ToDateTime(secretServerUser.Created), TimeSpan.TicksPerSecond), DateTimeKind.Utc);
            if (String.IsNullOrEmpty(secretServerUser.PasswordLastChanged) || "0001-01-01T00:00:00" == secretServerUser.PasswordLastChanged)
            {
                objUser.Meta.LastModified = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(Convert.ToDateTime(secretServerUser.Created), TimeSpan.TicksPerSecond), DateTimeKind.Utc);
            }
            else
            {
                objUser.Meta.LastModified = DateTime.SpecifyKind(DateTimeUtils.RemoveSeconds(Convert.ToDateTime(secretServerUser.PasswordLastChanged), TimeSpan.TicksPerSecond), DateTimeKind.Utc);
            }
            objUser.Meta.Location = new Uri(SCIMBaseUrl + "v2/users/" + objUser.Id);
            objUser.Meta.Version = "1";
            objUser.Meta.ResourceType = "User";

            if (!String.IsNullOrEmpty(secretServerUser.EmailAddress))
            {
                objUser.Emails = new List<Email>
                {
                    new Email { Value = secretServerUser.EmailAddress, Type = "work", Primary = true}
                };
            }

            // This loop only adds the listed memberships. It returns on the first group whose type
            // check or SS call fails, and earlier adds stay in place.
            if (user.Groups != null)
            {
                objUser.Groups = new List<UserGroup>();
                foreach (UserGroup scimgroup in user.Groups.GroupBy(a => a.Value).Select(g => g.First()).ToList())
                {
                    Dictionary<string, string> bodyUserGroup = new Dictionary<string, string>();
                    var uniqueResourceGroup = UniqueResource.GetInstance(scimgroup.Value);
                    // If the resource doesnt match type return
                    if (uniqueResourceGroup == null || uniqueResourceGroup?.ResourceType != "groups")
                    {
                        return await ResourceNotFound(scimgroup.Value, $"The resource type does not match.");
                    }
                    bodyUserGroup.Add("userId", secretServerUser.ID);
                    HttpResponseMessage ssResponse = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_CreateUserInGroupsUrl, uniqueResourceGroup.Id)), bodyUserGroup, await SSBaseUrl(), await PlatformBaseUrl());
                    if (!ssResponse.IsSuccessStatusCode)
                    {
                        return await SSErrorResponse(ssResponse);
                    }
                    SecretServerUserGroupRecord ssGroupRecord = JsonConvert.DeserializeObject<SecretServerUserGroupRecord>(await ssResponse.Content.ReadAsStringAsync());
                    objUser.Groups.Add(new UserGroup()
                    {
                        Value = $"urn:ietf:params:scim:schemas:core:2.0:Group:{ssGroupRecord.GroupId}",
                        Display = ssGroupRecord.GroupName,
                        Ref = new System.Uri($"{SCIMBaseUrl}v2/groups/urn:ietf:params:scim:schemas:core:2.0:Group:{ssGroupRecord.GroupId}")
                    });
                }
            }

            if (user.Roles != null)
            {
                objUser.Roles = new List<Role>();
                // Role handling matches Post: deduplicated by Value, type-checked as "roles", and
                // posted one id at a time to SS_AddRolesInUser.
                foreach (Role scimroles in user.Roles.GroupBy(a => a.Value).Select(g => g.First()).ToList())
                {
                    Dictionary<string, string> bodyUserRole = new Dictionary<string, string>();
                    var uniqueResource = UniqueResource.GetInstance(scimroles.Value);
                    // If the resource doesnt match type return
                    if (uniqueResource == null || uniqueResource?.ResourceType != "roles")
                    {
                        return await ResourceNotFound(scimroles.Value, $"The resource type does not match.");
                    }
                    bodyUserRole.Add("roleIds", uniqueResource.Id);
                    HttpResponseMessage ssResponse = await _httpClientHelper.PostURI(new Uri(await SSBaseUrl() + string.Format(ScimConstants.SS_URL.SS_AddRolesInUser, secretServerUser.ID)), bodyUserRole, await SSBaseUrl(), await PlatformBaseUrl());
                    if (!ssResponse.IsSuccessStatusCode)
                    {
                        return await SSErrorResponse(ssResponse);
                    }

                    // Get the User Roles
                    if (_configManager.Fetch_User_Roles)
                    {
                        dynamic responseRole = await GetUserRoles(secretServerUser.ID);
                        if (responseRole is IActionResult)
                        {
                            return responseRole;
                        }
                        else
                        {
                            objUser.Roles = responseRole;
                        }
                    }
                }
            }

            // A successful replace answers 200 OK rather than 201.
            return await Task.FromResult(new OkObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(objUser))));
        }

        [Route("{userId}")]
        [HttpPatch]
        public async Task<IActionResult> Patch(string userId, [FromBody] PatchRequest patchRequest)
        {
            // Schemas must be non-empty, and its first entry must equal UrnKey +
            // PatchOpSupportedSchemaURI. Later entries are not checked.
            if (patchRequest.Schemas.Count() > 0)
            {
                if (patchRequest.Schemas.First() != $"{ScimConstants.UrnKey}{ScimConstants.PatchOpSupportedSchemaURI}")
                {
                    return await InvalidSchema();
                }
            }
            else
            {
                return await InvalidSchema();
            }

            try
            {
                // UpdateUserAsync returns a dynamic result. A null result becomes InvalidPath("").
                // Any type other than LinkedObjectUser is an error result and is returned as it
                // is. A LinkedObjectUser means the patch succeeded, but the response is built from
                // a fresh SS read rather than from that object.
                dynamic userResult = await UpdateUserAsync(userId, patchRequest);
                if (userResult == null)
                {
                    return InvalidPath("");
                }
                else if (userResult.GetType() != typeof(LinkedObjectUser))
                {
                    return userResult;
                }

                // GET THE USER
                HttpResponseMessage finUserResponse = await _httpClientHelper.GetURI(new Uri(await SSBaseUrl() + ScimConstants.SS_URL.SS_UsersByIDUrl + userId), await SSBaseUrl(), await PlatformBaseUrl());
                // The re-read by id goes through CreateSCIMUser with the Fetch_User_Groups
                // setting, just like the single-user GET. Domain link data is not added here.
                if (finUserResponse.IsSuccessStatusCode)
                {
                    SecretServerUserRecord ssUserRecord = JsonConvert.DeserializeObject<SecretServerUserRecord>(await finUserResponse.Content.ReadAsStringAsync());
                    IActionResult response = await CreateSCIMUser(ssUserRecord, _configManager.Fetch_User_Groups);
                    if (response is OkObjectResult)
                    {
                        LinkedObjectUser scimUser = JsonConvert.DeserializeObject<LinkedObjectUser>((response as OkObjectResult).Value.ToString());
                        return new OkObjectResult(JsonHelper.RemoveEmptyChildren(JToken.FromObject(scimUser)));
                    }
                    return response;
                }
                return await SSErrorResponse(userResult.model);
            }
            catch (Exception e)
            {
                // Any exception thrown during the patch or the re-read becomes a 400 whose body is
                // the exception message.
                return new BadRequestObjectResult(e.Message);
            }
        }
    }
}
